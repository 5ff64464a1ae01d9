/*
 * Rebuilds the list of attached DirectInput game controllers and keeps each one's ids and events
 * in step with the previous list. _CheckDeviceChanges turns a pending change into a request on
 * deviceInfoCache. When a cached result is consumed, _RefreshDevices rebuilds only if the set of
 * instance GUIDs differs from the held joysticks. _UpdateConnectedJoysticks then builds the new
 * list, and _UpdateControllerPlatformId assigns ids by carrying them over, then restoring
 * remembered ones, then issuing new ones. It then raises info, disconnect and connect events and
 * swaps the list. The joysticks list is shared with _UpdateDevices and read and replaced only
 * under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;

using Rewired.Libraries.SharpDX.DirectInput;
using Rewired;
using Rewired.Utils;
using Rewired.Interfaces;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputManager {

    #region Controller creation

    /// <summary>
    /// Entries that are null, invalid or throw during Initialize3 are left out of the new list.
    /// connectedCount ends as the number of kept entries whose IsBluetooth is set.
    /// </summary>
    private void _UpdateConnectedJoysticks(List<DeviceInfo> deviceInfos) {
        List<DeviceIdentity> newJoysticks = new List<DeviceIdentity>();
        // Reset here because the count describes only this pass, not a running total.
        connectedCount = 0;

        int devicesCount = deviceInfos != null ? deviceInfos.Count : 0;
        for(int i = 0; i < devicesCount; i++) {
            if(deviceInfos[i] == null || !deviceInfos[i].IsValid) continue;
            try {
                DeviceIdentity joystick = deviceInfos[i].Joystick;
                joystick.Initialize3();
                if(joystick.IsBluetooth) connectedCount++;
                newJoysticks.Add(joystick);
            } catch(Exception) { }
        }

        // rescanGate is reset only when this pass found no Bluetooth device. counter records the
        // count in every case.
        if(connectedCount == 0) rescanGate.Reset();
        counter.SetLastState(connectedCount);

        // The id work, the events and the swap share one lock with _UpdateDevices and
        // ShouldUpdateDevice. Those methods therefore see either the whole old list or the whole
        // new one.
        lock(syncLock) {
            List<DeviceIdentity> oldJoysticks = joysticks;
            int oldCount = joystickCount;
            int newCount = newJoysticks.Count;
            // Runs before the info events so their arguments carry the final ids. It also re-sorts
            // newJoysticks in place.
            _UpdateControllerPlatformId(oldCount, newCount, oldJoysticks, newJoysticks);
            for(int i = 0; i < newCount; i++) {
                if(_UpdateControllerInfoEvent != null) {
                    _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)newJoysticks[i]));
                }
            }
            // The first call reports old entries whose GUID is absent from the new list as
            // disconnected, and the second reports new entries absent from the old list as
            // connected. Example: old {A,B} and new {B,C} give one disconnect for A and one
            // connect for C, while B raises neither.
            _NotifyDeviceChanges(oldJoysticks, newJoysticks, false);
            _NotifyDeviceChanges(newJoysticks, oldJoysticks, true);
            ReleaseRemovedJoysticks(newJoysticks, oldJoysticks);
            joysticks = newJoysticks;
            // Kept in step with the list because _UpdateDevices loops up to joystickCount rather
            // than Count.
            joystickCount = newJoysticks.Count;
        }
    }

    /// <summary>
    /// debugDeviceName stays empty on a null argument, an empty file name, no database or an
    /// exception. Otherwise the device gets its Bluetooth flag and name from the record, which is
    /// opened by the lowercased file name of the device path.
    /// </summary>
    private void _HandleDeviceFailure(DeviceIdentity device, ControllerInfoSource source, out string debugDeviceName) {
        debugDeviceName = String.Empty;
        if(device == null || source == null) return;
        string fileName = PathHelpers.GetFileName(source.DevicePath);
        if(String.IsNullOrEmpty(fileName)) return;

        try {
            HardwareDB db = DeviceHandleFactory.Open(fileName.ToLower(CultureInfo.InvariantCulture));
            if(db == null) return;
            device.IsBluetooth = db.IsBluetooth;
            device.BluetoothName = db.BluetoothName;

            // Get the debug name
            debugDeviceName = ControllerInfoBuilder.BuildName(db, device.PidVidKey, device.ProductName, device.BluetoothName);

            db.Dispose();
        } catch(Exception) {}
    }

    /// <summary>
    /// Each held device is polled under the lock. A device is skipped when it is null or fails
    /// TryActivate, and XInput devices are skipped in secondary mode. Exceptions are swallowed per
    /// device, so one failing device does not stop the rest.
    /// </summary>
    private void _UpdateDevices() {
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                try {
                    var device = joysticks[i];
                    if(device == null) continue;
                    if(!device.TryActivate()) continue;
                    if(useSecondaryMode && device.IsXInputDevice) continue;
                    device.Update();
                } catch { }
            }
        }
    }

    /// <summary>
    /// foundDeviceCount follows the latest query. On an exception it is set to 0 and a shared empty
    /// read-only list is returned instead of null.
    /// </summary>
    private IList<DeviceEntry> _GetDevices() {
        try {
            var lastFoundDevices = directInput.GetDevices(DeviceTypeFilter.GameController, DeviceScope.AttachedOnly);
            this.foundDeviceCount = lastFoundDevices == null ? 0 : lastFoundDevices.Count;
            return lastFoundDevices;
        }
        catch {
            Logger.LogError("Error getting devices from Direct Input!");
            this.foundDeviceCount = 0;
            return EmptyObjects<DeviceEntry>.EmptyReadOnlyIListT;
        }
    }

    private void _GetDevices_NULL() {
        directInput.GetDevices();
    }

    /// <summary>
    /// The list is first sorted by sort key, so the matching passes visit devices in that order.
    /// Carried-over ids take precedence over remembered ones, and remembered ones take precedence
    /// over new ones, because each later pass skips entries that already hold an id.
    /// </summary>
    private void _UpdateControllerPlatformId(int oldCount, int newCount, List<DeviceIdentity> oldJoysticks, List<DeviceIdentity> newJoysticks) {
        DeviceIdentity joystick;

        if(newCount > 0) {
            newJoysticks.Sort(new System.Comparison<DeviceIdentity>(DeviceIdentity.CompareBySortKey));
        }

        // Carry over ids from the previous joysticks
        if(oldCount > 0 && newCount > 0) {
            MatchPreviousJoysticks(newCount, newJoysticks, oldCount, oldJoysticks, DeviceClassFilter.DeviceClass.ByInstanceGuid);
            MatchPreviousJoysticks(newCount, newJoysticks, oldCount, oldJoysticks, DeviceClassFilter.DeviceClass.ByHardware);
        }

        // Restore remembered ids
        AssignRememberedIds(newCount, newJoysticks, DeviceClassFilter.DeviceClass.ByInstanceGuid);
        AssignRememberedIds(newCount, newJoysticks, DeviceClassFilter.DeviceClass.ByHardware);

        // Assign new ids to any device left
        for(int i = 0; i < newCount; i++) {
            joystick = newJoysticks[i];
            // An inputManagerId below zero marks a device still waiting for an id.
            // ClearInputManagerId resets ids to -1 for the same reason.
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            // Gives the lowest id not held in the new list. Example: if ids 0 and 2 are taken,
            // this device gets 1.
            joystick.inputManagerId = GetNextAvailableInputManagerId(newJoysticks);
            joystick.rewiredId = idGenerator();
            // Registering lets a later pass restore these ids through AssignRememberedIds.
            pollingState.RegisterDevice(joystick);
        }

        // The final order is by sort order, which can differ from the key order used for matching.
        newJoysticks.Sort(new System.Comparison<DeviceIdentity>(DeviceIdentity.CompareBySortOrder));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Works in two steps. A pending change only requests data, and the refresh runs on a later
    /// call once the cache has a value and TryConsume returns true.
    /// </summary>
    private void _CheckDeviceChanges() {
        if(deviceChangePending) {
            _BeginDeviceRefresh();
        }
        if(deviceInfoCache.HasValue && deviceInfoCache.TryConsume()) {
            _RefreshDevices(deviceInfoCache.Value);
        }
    }

    /// <summary>
    /// The flag is cleared first, and no second request is made while a cached value is still
    /// waiting to be consumed.
    /// </summary>
    private void _BeginDeviceRefresh() {
        deviceChangePending = false;
        if(deviceInfoCache.HasValue) return;
        deviceInfoCache.Request();
    }

    /// <summary>
    /// Skips the rebuild, with its id work and events, when the reported devices match the held
    /// ones.
    /// </summary>
    private void _RefreshDevices(List<DeviceInfo> devices) {
        if(ShouldUpdateDevice(DeviceInfo.ExtractDeviceInstances(devices))) {
            _UpdateConnectedJoysticks(devices);
        }
    }

    /// <summary>
    /// Returns true when any reported GUID is not held, or any held GUID is not reported.
    /// HasAcquiredInstanceGuid takes syncLock again, which is allowed because C# locks are
    /// reentrant on the same thread.
    /// </summary>
    private bool ShouldUpdateDevice(IList<DeviceEntry> devices) {
        lock(syncLock) {
            int devicesCount = devices.Count;
            for(int i = 0; i < devicesCount; i++) {
                if(devices[i] != null && !HasAcquiredInstanceGuid(devices[i].InstanceGuid)) {
                    return true;
                }
            }
            int joysticksCount = joysticks.Count;
            for(int i = 0; i < joysticksCount; i++) {
                if(joysticks[i] != null && !HasDeviceInstanceGuid(devices, joysticks[i].instanceGuid)) {
                    return true;
                }
            }
        }
        return false;
    }

    private bool HasAcquiredInstanceGuid(Guid guid) {
        lock(syncLock) {
            int count = joysticks.Count;
            for(int i = 0; i < count; i++) {
                if(joysticks[i] == null) continue;
                if(joysticks[i].instanceGuid == guid) {
                    return true;
                }
            }
        }
        return false;
    }

    private bool HasDeviceInstanceGuid(IList<DeviceEntry> instances, Guid guid) {
        int count = instances.Count;
        for(int i = 0; i < count; i++) {
            if(instances[i] != null && instances[i].InstanceGuid == guid) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raises the event for each non-null source entry whose GUID is not found in other. A null
    /// other counts as empty, so every entry is reported.
    /// </summary>
    private void _NotifyDeviceChanges(List<DeviceIdentity> source, List<DeviceIdentity> other, bool connected) {
        if(source == null) return;
        int count = source.Count;
        int otherCount = other != null ? other.Count : 0;
        for(int i = 0; i < count; i++) {
            var joystick = source[i];
            if(joystick == null) continue;
            bool found = false;
            if(other != null) {
                for(int j = 0; j < otherCount; j++) {
                    var otherJoystick = other[j];
                    if(otherJoystick == null || joystick.instanceGuid != otherJoystick.instanceGuid) continue;
                    found = true;
                    break;
                }
            }
            if(found) continue;
            _RaiseDeviceEvent(source[i], connected);
        }
    }

    /// <summary>
    /// Does nothing when no handler is attached to the matching event.
    /// </summary>
    private void _RaiseDeviceEvent(DeviceIdentity joystick, bool connected) {
        if(connected) {
            if(_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent(joystick.ToBridgedController());
            }
            return;
        }
        if(_DeviceDisconnectedEvent != null) {
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Sets -1 on every entry except index i that holds platformId, so only entry i keeps that id.
    /// </summary>
    private void ClearInputManagerId(List<DeviceIdentity> bridgedControllers, int i, int platformId) {
        int count = bridgedControllers.Count;
        int index = 0;
        while(index < count) {
            if(index != i && bridgedControllers[index] != null && bridgedControllers[index].inputManagerId == platformId) {
                bridgedControllers[index].inputManagerId = -1;
            }
            index++;
        }
    }

    private bool IsInputManagerIdAvailable(List<DeviceIdentity> bridgedControllers, int platformId) {
        int count = bridgedControllers.Count;
        int index = 0;
        while(index < count) {
            if(bridgedControllers[index] != null && bridgedControllers[index].inputManagerId == platformId) {
                return false;
            }
            index++;
        }
        return true;
    }

    /// <summary>
    /// Starts at 0 and rescans the whole list after each increment. Example: with ids 0, 1 and 3
    /// held, the scans reject 0 and 1 and then return 2.
    /// </summary>
    private int GetNextAvailableInputManagerId(List<DeviceIdentity> bridgedControllers) {
        bool next;
        int count, index;
        int platformId = 0;

        do {
            next = false;
            count = bridgedControllers.Count;
            for(index = 0; index < count; index++) {
                if(bridgedControllers[index] == null) continue;
                if(bridgedControllers[index].inputManagerId != platformId) continue;
                next = true;
                break;
            }
            if(!next) break;
            platformId++;
        } while(true);

        return platformId;
    }

    /// <summary>
    /// A null list counts as containing nothing.
    /// </summary>
    private bool ContainsRewiredId(List<DeviceIdentity> list, int id) {
        if(list != null) {
            for(int i = 0; i < list.Count; i++) {
                if(list[i].rewiredId != id) continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A match by instance GUID needs a CompareIdentity score of at least 2, while a match by
    /// hardware needs only 1. An old entry is skipped once its rewiredId already appears in the new
    /// list.
    /// </summary>
    private void MatchPreviousJoysticks(int newCount, List<DeviceIdentity> newJoysticks, int oldCount, List<DeviceIdentity> oldJoysticks, DeviceClassFilter.DeviceClass deviceClass) {
        int minimumMatch = deviceClass == DeviceClassFilter.DeviceClass.ByInstanceGuid ? 2 : 1;
        for(int i = 0; i < newCount; i++) {
            var joystick = newJoysticks[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            for(int j = 0; j < oldCount; j++) {
                var oldJoystick = oldJoysticks[j];
                if(oldJoystick == null || ContainsRewiredId(newJoysticks, oldJoystick.rewiredId)) continue;
                if(joystick.CompareIdentity(oldJoystick) < minimumMatch) continue;
                joystick.CopyFrom(oldJoystick);
                pollingState.RegisterDevice(joystick);
            }
        }
    }

    /// <summary>
    /// A device is skipped when it has no record, when the record's RewiredId is already in use, or
    /// when the remembered id is negative.
    /// </summary>
    private void AssignRememberedIds(int count, List<DeviceIdentity> joysticks, DeviceClassFilter.DeviceClass deviceClass) {
        DeviceClassFilter.AssignmentState state;
        int preferredId;
        DeviceIdentity joystick;
        for(int i = 0; i < count; i++) {
            joystick = joysticks[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            state = pollingState.FindRecord(joystick, deviceClass);
            if(state == null || ContainsRewiredId(joysticks, state.RewiredId)) continue;
            preferredId = state.LastInputManagerId;
            if(preferredId < 0) continue;
            if(!IsInputManagerIdAvailable(joysticks, preferredId)) {
                // The remembered id is taken, so use the next free one
                preferredId = GetNextAvailableInputManagerId(joysticks);
                // The record is written back so that it holds the id the device actually received.
                state.LastInputManagerId = preferredId;
            }
            joystick.inputManagerId = preferredId;
            joystick.rewiredId = state.RewiredId;
            pollingState.RegisterDevice(joystick);
        }
    }

    #endregion
}
