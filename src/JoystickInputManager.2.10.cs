/*
 * Tracks DirectInput joysticks: it enumerates attached devices, detects when the set has changed,
 * gives each device an input manager id and a Rewired id, raises connect and disconnect events,
 * and polls each connected device. A pending device cache is started by ProcessPendingRefresh and,
 * once ready, compared by instance GUID against the tracked joysticks, so the list is rebuilt only
 * when membership really differs. During id assignment a negative inputManagerId marks a device as
 * still unassigned. Each later stage skips devices an earlier stage already handled. Access to the
 * shared joysticks list is guarded by syncLock.
 */
using Rewired;
using Rewired.Data;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;
using Logger = Rewired.Logger;

internal partial class JoystickInputManager : PlatformInputManager, IInputSource2
{
    /// <summary>
    /// Fills productName from hardware details parsed out of the device path's file name. It stays
    /// empty when either argument is null, the file name is empty, HardwareInfo.Create returns
    /// null, or an exception is thrown before the name is resolved.
    /// </summary>
    private void LoadControllerMap(BridgedJoystick device, global::DeviceInfo deviceInfo, out string productName)
    {
        productName = string.Empty;
        if (device == null || deviceInfo == null) return;

        // Get hardware information from the device path
        string hardwareString = PathUtility.GetFileName(deviceInfo.DevicePath);
        if (string.IsNullOrEmpty(hardwareString)) return;

        try
        {
            // The hardware string is lowercased with the invariant culture so parsing does not
            // depend on the user's locale.
            var hardwareInfo = HardwareInfo.Create(hardwareString.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if (hardwareInfo == null) return;

            device.HasProductName = hardwareInfo.HasProductName;
            device.BluetoothDeviceName = hardwareInfo.BluetoothDeviceName;

            // Construct name from hardware info
            productName = ProductNameResolver.GetProductName(hardwareInfo, device.HardwareGuid, device.FallbackName, device.BluetoothDeviceName);

            hardwareInfo.Dispose();
        }
        catch (Exception)
        {
            // Silently ignore hardware information errors
        }
    }

    /// <summary>
    /// Polls each tracked joystick under syncLock. A device is skipped when it is null, when
    /// TryConnect fails, or when auto-assign is on and the device is calibrated.
    /// </summary>
    private void UpdateJoysticks()
    {
        lock (syncLock)
        {
            for (int i = 0; i < joystickCount; i++)
            {
                // The try sits inside the loop, so an exception from one device skips only that
                // device and the rest are still polled.
                try
                {
                    var inputManagerDevice = joysticks[i];
                    if (inputManagerDevice == null) continue;

                    if (!inputManagerDevice.TryConnect()) continue;
                    if (isAutoAssignEnabled && inputManagerDevice.IsCalibrated) continue;

                    inputManagerDevice.Update();
                }
                catch { } // ignore errors
            }
        }
    }

    /// <summary>
    /// Returns the attached devices of every class and records their count in lastDeviceCount for
    /// HasDeviceCountChanged. If enumeration throws, it logs the error, sets the count to 0 and
    /// returns a shared empty read-only list, so callers never get null from the catch path.
    /// </summary>
    private IList<JoystickIdentity> FetchDevices()
    {
        try
        {
            var result = directInput.GetDevices(DeviceClass.All, DeviceEnumerationFlags.AttachedOnly);
            lastDeviceCount = result != null ? result.Count : 0; // Update to the number of connected devices
            return result;
        }
        catch
        {
            // DirectInput can throw an error when getting the devices in enumeration (much like its first initialization)
            Logger.LogError("Error getting devices from Direct Input!");
            lastDeviceCount = 0;
            return Rewired.Utils.EmptyObjects<JoystickIdentity>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDevices()
    {
        directInput.GetDevices();
    }

    /// <summary>
    /// Stages run in a fixed order. Devices are sorted by secondary index, then matched to
    /// previous-run devices by identity, then to registry records, and any that are left get fresh
    /// ids. The final sort by sort index sets the order the list is left in.
    /// </summary>
    private void AssignRewiredIds(int previousCount, int currentCount, List<BridgedJoystick> previousDevices, List<BridgedJoystick> currentDevices)
    {
        if (currentCount > 0)
        { // only can sort if there are devices to sort
            currentDevices.Sort(BridgedJoystick.CompareBySecondaryIndex);
        }

        // Matching against previous devices needs both lists to be non-empty.
        if (previousCount > 0 && currentCount > 0)
        {
            AssignUnmappedJoysticks(currentCount, currentDevices, previousCount, previousDevices, ControllerRegistry.AssignmentMode.ByInstance);
        }
        AssignJoystickToSlot(currentCount, currentDevices, ControllerRegistry.AssignmentMode.ByInstance);

        for (int i = 0; i < currentCount; i++)
        { // currentCount can be 0
            var inputManagerDevice = currentDevices[i];
            if (inputManagerDevice == null || inputManagerDevice.inputManagerId >= 0) continue;
            // Fresh ids are chosen only after the matching stages, so they cannot take an id that
            // a matched device reclaimed.
            inputManagerDevice.inputManagerId = NextInputManagerId(currentDevices);
            inputManagerDevice.rewiredId = newJoystickIdFactory();
            pollState.Register(inputManagerDevice);
        }

        currentDevices.Sort(BridgedJoystick.CompareBySortIndex);
    }

    // Returns true when no joystick in the list uses the id
    private bool ContainsInputManagerId(List<BridgedJoystick> list, int inputManagerId)
    {
        int c = list.Count;
        for (int i = 0; i < c; i++)
        {
            if (list[i] == null) continue;
            if (list[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id that no device in the list holds. Example: with held
    /// ids 0, 1 and 3, the scan finds 0 and 1 taken and then returns 2. Unassigned devices hold
    /// negative ids, so they never block a candidate.
    /// </summary>
    private int NextInputManagerId(List<BridgedJoystick> allDevices)
    {
        int nextId = 0;
        bool idIsDuplicate = false;
        do
        {
            idIsDuplicate = false;
            int c = allDevices.Count;
            for (int i = 0; i < c; i++)
            {
                if (allDevices[i] == null) continue;
                if (allDevices[i].inputManagerId == nextId)
                {
                    idIsDuplicate = true;
                    break; // exit for loop
                }
            }
            if (idIsDuplicate)
            {
                nextId++; // try the next id
                continue; // start over
            }
            // the new id is unique
            return nextId;
        }
        while (true);
    }

    /// <summary>
    /// A null list returns false. The scan is linear over every entry.
    /// </summary>
    private bool ContainsRewiredId(List<BridgedJoystick> list, int rewiredId)
    {
        if (list == null) return false;
        int c = list.Count;
        for (int i = 0; i < c; i++)
        {
            if (list[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    private void AssignUnmappedJoysticks(int currentCount, List<BridgedJoystick> currentDevices, int previousCount, List<BridgedJoystick> previousDevices, ControllerRegistry.AssignmentMode mode)
    {
        // The default assignment mode requires an identity score of at least 2; any other mode
        // accepts 1.
        int minimumMatch = mode == default(ControllerRegistry.AssignmentMode) ? 2 : 1;
        for (int i = 0; i < currentCount; i++)
        {
            var device = currentDevices[i];
            if (device == null || device.inputManagerId >= 0) continue;

            for (int k = 0; k < previousCount; k++)
            {
                var previousDevice = previousDevices[k];
                if (previousDevice == null) continue;
                // A previous device whose Rewired id is already held by a current device is
                // skipped, so the same Rewired id is never handed to two devices.
                if (ContainsRewiredId(currentDevices, previousDevice.rewiredId)) continue;
                if (device.CompareIdentity(previousDevice) < minimumMatch) continue;
                // The first acceptable previous device wins, and copying from it takes this device
                // out of the unassigned (negative id) state.
                device.CopyFrom(previousDevice);
                pollState.Register(device);
                break;
            }
        }
    }

    private void AssignJoystickToSlot(int count, List<BridgedJoystick> devices, ControllerRegistry.AssignmentMode mode)
    {
        for (int i = 0; i < count; i++)
        {
            var device = devices[i];
            if (device == null || device.inputManagerId >= 0) continue;

            ControllerRegistry.ControllerRecord matchedRecord = null;
            // Takes the first registry record whose Rewired id is unused in the list and that has
            // a recorded input manager id that is not negative.
            foreach (var record in pollState.GetMatchingRecords(device, mode))
            {
                if (ContainsRewiredId(devices, record.RewiredId)) continue;
                if (record.LastInputManagerId < 0) continue;
                matchedRecord = record;
                break;
            }

            if (matchedRecord == null) continue;

            int inputManagerId = matchedRecord.LastInputManagerId;
            // ContainsInputManagerId returns false when the id is already held in the list. In
            // that case a fresh id is chosen and written back to the record, so the record tracks
            // what the device now uses.
            if (!ContainsInputManagerId(devices, inputManagerId))
            {
                inputManagerId = NextInputManagerId(devices);
                matchedRecord.LastInputManagerId = inputManagerId;
            }
            device.inputManagerId = inputManagerId;
            device.rewiredId = matchedRecord.RewiredId;
            pollState.Register(device);
        }
    }

    /// <summary>
    /// Clearing deviceChanged starts at most one cache update. Results are applied only once the
    /// cache reports ready, which may be on a later call.
    /// </summary>
    private void ProcessPendingRefresh()
    {
        if (deviceChanged)
        {
            ClearRefreshFlag();
        }
        if (deviceCache.IsPending && deviceCache.IsReady())
        {
            NotifyDeviceChanges(deviceCache.Value);
        }
    }

    private void ClearRefreshFlag()
    {
        deviceChanged = false;
        // If an update is already pending, no second one is started. The flag is still cleared.
        if (deviceCache.IsPending) return;

        deviceCache.BeginUpdate();
    }

    private void NotifyDeviceChanges(List<DeviceInfo> devices)
    {
        if (HasDeviceChanges(DeviceInfo.ExtractDeviceInstances(devices)))
        {
            ApplyJoystickList(devices);
        }
    }

    /// <summary>
    /// Treats the device sets as equal when every enumerated GUID is tracked and every tracked GUID
    /// is enumerated. Counts are not compared, so duplicates of one GUID do not count as a change.
    /// Example: enumerated {A, B} against tracked {A} returns true on B.
    /// </summary>
    private bool HasDeviceChanges(IList<JoystickIdentity> devices)
    {
        lock (syncLock)
        {
            int count = devices.Count;
            for (int i = 0; i < count; i++)
            {
                if (devices[i] == null) continue;
                // ContainsJoystickGuid takes syncLock again. C# lock is re-entrant on the same
                // thread, so this nested call does not block.
                if (!ContainsJoystickGuid(devices[i].InstanceGuid)) return true;
            }
            int count2 = joysticks.Count;
            for (int i = 0; i < count2; i++)
            {
                if (joysticks[i] == null) continue;
                if (!ContainsDeviceGuid(devices, joysticks[i].instanceGuid)) return true;
            }
            return false;
        }
    }

    private bool ContainsJoystickGuid(Guid instanceGuid)
    {
        lock (syncLock)
        {
            int c = joysticks.Count;
            for (int i = 0; i < c; i++)
            {
                if (joysticks[i] == null) continue;
                if (joysticks[i].instanceGuid == instanceGuid)
                {
                    return true;
                }
            }
            return false;
        }
    }

    private bool ContainsDeviceGuid(IList<JoystickIdentity> enumeratedJoysticks, Guid instanceGuid)
    {
        int count = enumeratedJoysticks.Count;
        for (int i = 0; i < count; i++)
        {
            if (enumeratedJoysticks[i] == null) continue;
            if (enumeratedJoysticks[i].InstanceGuid == instanceGuid)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raises one event per non-null device whose instance GUID is absent from otherDevices. When
    /// otherDevices is null, every non-null device gets an event. The connected flag chooses
    /// between the connect and disconnect event.
    /// </summary>
    private void SyncJoysticks(List<BridgedJoystick> devices, List<BridgedJoystick> otherDevices, bool connected)
    {
        if (devices == null) return;
        int count = devices.Count;
        int count2 = otherDevices != null ? otherDevices.Count : 0;
        for (int i = 0; i < count; i++)
        {
            var device = devices[i];
            if (device == null) continue;
            bool found = false;
            if (otherDevices != null)
            {
                for (int k = 0; k < count2; k++)
                {
                    BridgedJoystick otherDevice = otherDevices[k];
                    if (otherDevice == null) continue;
                    if (device.instanceGuid == otherDevice.instanceGuid)
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                RaiseConnectionEvent(device, connected);
            }
        }
    }

    private void RaiseConnectionEvent(BridgedJoystick device, bool connected)
    {
        if (connected)
        {
            // Each event is raised only if a handler is subscribed.
            if (_DeviceConnectedEvent != null)
            {
                _DeviceConnectedEvent(device.ToBridgedController());
            }
        }
        else
        {
            // Notify of disconnection
            if (_DeviceDisconnectedEvent != null)
            {
                _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
            }
        }
    }

    /// <summary>
    /// Reports a change when the attached-device count differs from lastDeviceCount, and stores the
    /// new count so the same difference is reported once. When the count is unchanged, it falls
    /// back to changeTracker, but only if lastChangeCount is positive.
    /// </summary>
    private bool HasDeviceCountChanged()
    {
        int count = directInput.GetDeviceCount(DeviceClass.All, DeviceEnumerationFlags.AttachedOnly);
        if (lastDeviceCount != count)
        {
            lastDeviceCount = count;
            return true;
        }

        if (lastChangeCount > 0 && changeTracker.HasChanged())
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Releases resources of each tracked device that devicesEnumerated does not contain. When
    /// devicesEnumerated is null, every tracked device is released. Entries are not removed from
    /// trackedDevices.
    /// </summary>
    private void RemoveStaleJoysticks(List<BridgedJoystick> devicesEnumerated, List<BridgedJoystick> trackedDevices)
    {
        if (trackedDevices == null) return;

        for (int i = 0; i < trackedDevices.Count; i++)
        {
            if (trackedDevices[i] == null) continue;
            if (devicesEnumerated != null && devicesEnumerated.Contains(trackedDevices[i])) continue; // skip devices that are still present
            trackedDevices[i].ReleaseResources();
        }
    }

    private List<DeviceInfo> GetConnectedJoysticks()
    {
        return BuildJoystickList();
    }
}
