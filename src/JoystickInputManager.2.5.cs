/*
 * Keeps the manager's joystick list in step with the connected devices and polls them. A pending
 * refresh starts `controllerFilter`, and once it completes, `ApplyDeviceList` compares its
 * instance GUIDs with the current list. If they differ, `UpdateJoysticks` builds a fresh list,
 * gives each device an input manager id and a rewired id (reusing earlier state where a device
 * matches), raises connect and disconnect notifications, and swaps the list in. `joysticks` and
 * `joystickCount` are shared with `PollJoysticks`, and every swap or poll holds `syncLock`, so
 * polling never walks a half-built list.
 */
using System;
using System.Collections.Generic;

internal partial class JoystickInputManager {
    /// <summary>
    /// Rebuilds the device list from the given handles, skipping null or disconnected handles and
    /// any device whose setup throws. Only devices with a product name count toward
    /// `activeJoystickCount`, though all devices that initialize are kept. Ids are assigned before
    /// the lists are compared, so the controller info event and the connect notifications see final
    /// ids.
    /// </summary>
    private void UpdateJoysticks(List<DeviceHandle> deviceInfoList) {
        var newDevices = new List<JoystickDevice>();
        activeJoystickCount = 0;
        // A null list is treated as empty, which drops every current device and reports them all
        // as disconnected.
        var count = deviceInfoList != null ? deviceInfoList.Count : 0;
        for(int i = 0; i < count; i++) {
            if(deviceInfoList[i] == null || !deviceInfoList[i].IsConnected) continue;
            try {
                JoystickDevice j = deviceInfoList[i].Joystick;
                j.Initialize2();
                if(j.hasProductName) {
                    activeJoystickCount++;
                }
                newDevices.Add(j);
            } catch (Exception) {
                continue;
            }
        }
        if(activeJoystickCount == 0) {
            pollGate.ResetState();
        }
        countReporter.SetLastState(activeJoystickCount);
        lock(syncLock) {
            // Save all the devices to temporary storage
            var oldDevices = joysticks;
            var oldDevicesCount = joystickCount;
            var newDevicesCount = newDevices.Count;

            // This runs on the new list before it is published, so devices can be renumbered
            // without the poller ever seeing partial ids.
            AssignJoystickIds(oldDevicesCount, newDevicesCount, oldDevices, newDevices);

            if(_UpdateControllerInfoEvent != null) {
                for(int i = 0; i < newDevicesCount; i++) {
                    _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(newDevices[i]));
                }
            }

            // Devices in the old list whose GUID is missing from the new one are reported as
            // disconnected.
            MergeJoystickLists(oldDevices, newDevices, false);
            // The reverse pass reports new GUIDs as connected; a device present in both lists gets
            // no notification.
            MergeJoystickLists(newDevices, oldDevices, true);
            SyncJoysticks(newDevices, oldDevices);

            // Set the new device array
            joysticks = newDevices;
            joystickCount = newDevices.Count;
        }
    }

    /// <summary>
    /// `joystickName` stays empty when the device, the properties or the type string is missing, or
    /// when opening or naming throws. Otherwise the opened device sets the product-name flags
    /// before the name lookup, which may then use `altProductName`.
    /// </summary>
    private void LoadJoystickProfile(JoystickDevice device, DeviceProperties properties, out string joystickName) {
        joystickName = string.Empty;
        if(device == null || properties == null) return;
        var typeString = DeviceChangeKind.GetTypeString(properties.DeviceTypeId);
        if(string.IsNullOrEmpty(typeString)) return;
        HidDevice joystickGuids = null;
        try {
            // The type string is lowercased with the invariant culture, so the lookup key does not
            // depend on the machine's locale.
            joystickGuids = NativeJoystickApi.OpenDevice(typeString.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if(joystickGuids == null) return;
            device.hasProductName = joystickGuids.HasProductName;
            device.altProductName = joystickGuids.AltProductName;
            joystickName = ProfileMapper.GetJoystickName(joystickGuids, device.productGuid, device.fallbackName, device.altProductName);
            joystickGuids.Dispose();
        } catch (Exception) {}
    }

    private void PollJoysticks() { // Polls input
        lock(syncLock) { // Make sure no devices are added/removed by updater thread while updating
            for(int i = 0; i < joystickCount; i++) {
                try {
                    var device = joysticks[i];
                    // Each device has its own try block, so one failing device does not stop the
                    // others from updating.
                    if(device == null || !device.TryStartPolling()) continue;
                    // With `useAlternateOrder` set, force-feedback devices are skipped here even
                    // after polling has started.
                    if(useAlternateOrder && device.hasForceFeedback) continue;
                    device.Update();
                } catch {}
            }
        }
    }

    /// <summary>
    /// Enumerates attached game controllers and records their count in `connectionCount`. If
    /// enumeration fails, the error is logged, the count becomes 0 and an empty read-only list is
    /// returned instead of null.
    /// </summary>
    private IList<DirectInputDeviceInfo> GetDirectInputDevices() {
        try {
            var deviceInfoList = directInput.GetDevices(DeviceFlags.GameControl, DeviceEnumFlags.AttachedOnly);
            connectionCount = deviceInfoList != null ? deviceInfoList.Count : 0;
            return deviceInfoList;
        } catch {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            connectionCount = 0;
            return Rewired.Utils.EmptyObjects<DirectInputDeviceInfo>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDirectInputDevices() {
        directInput.GetDevices(); // this refreshes the input device data
    }

    /// <summary>
    /// Gives ids in three passes, each handling only devices whose `inputManagerId` is still
    /// negative: state copied from a matching old device, then a record held by `assigner`, then
    /// the lowest free id plus a new rewired id.
    /// </summary>
    private void AssignJoystickIds(int previousCount, int newCount, List<JoystickDevice> previousJoysticks, List<JoystickDevice> newJoysticks) {
        if(newCount > 0) {
            // Sorting by priority first means higher-priority devices claim matches and ids before
            // the others.
            newJoysticks.Sort(JoystickDevice.CompareByPriority);
        }
        if(previousCount > 0 && newCount > 0) {
            // Give ones that were reconnected their old state back.
            AssignUnmappedJoysticks(newCount, newJoysticks, previousCount, previousJoysticks, ControllerAssigner.AssignmentStrategy.ByInstanceGuid);
        }
        AssignJoystickToRewired(newCount, newJoysticks, ControllerAssigner.AssignmentStrategy.ByInstanceGuid);
        // Just assign a new id from the available pool
        for(int i = 0; i < newCount; i++) {
            var joystick = newJoysticks[i];
            if(joystick == null) continue;
            if(joystick.inputManagerId >= 0) continue;
            // Ids handed out earlier in this loop are already set on the list, so each device gets
            // a different id.
            joystick.inputManagerId = FindFreeInputManagerId(newJoysticks);
            joystick.rewiredId = newJoystickIdProvider();
            assigner.Register(joystick);
        }
        // The list is re-sorted by index so that it is stored and polled in index order, not
        // priority order.
        newJoysticks.Sort(JoystickDevice.CompareByIndex);
    }

    /// <summary>
    /// Clears `id` from every device except the one at `skipIndex`, leaving that device its only
    /// holder.
    /// </summary>
    private void ReleaseInputManagerId(List<JoystickDevice> activeDevices, int skipIndex, int id) {
        var count = activeDevices.Count;
        for(int i = 0; i < count; i++) {
            if(i == skipIndex) continue;
            if(activeDevices[i] == null) continue;
            if(activeDevices[i].inputManagerId != id) continue;
            activeDevices[i].inputManagerId = -1;
        }
    }

    private bool IsInputManagerIdFree(List<JoystickDevice> devices, int id) {
        var count = devices.Count;
        for(int i = 0; i < count; i++) {
            if(devices[i] != null && devices[i].inputManagerId == id) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id that no device holds. For example, if the held ids are
    /// 0, 1 and 3, then 0 and 1 are found, and 2 is found nowhere, so 2 is returned. The loop ends
    /// because a list of n devices holds at most n ids.
    /// </summary>
    private int FindFreeInputManagerId(List<JoystickDevice> deviceArray) {
        var id = 0;
        while(true) {
            var found = false;
            var count = deviceArray.Count;
            for(int s = 0; s < count; s++) {
                if(deviceArray[s] == null) continue;
                if(deviceArray[s].inputManagerId == id) {
                    found = true;
                    break;
                }
            }
            if(!found) return id;
            id++;
        }
    }

    /// <summary>
    /// A null list holds no ids. Elements are not null-checked here.
    /// </summary>
    private bool ContainsRewiredId(List<JoystickDevice> devices, int id) {
        if (devices == null) return false;
        for(int i = 0; i < devices.Count; i++) {
            if(devices[i].rewiredId == id) return true;
        }
        return false;
    }

    private void AssignUnmappedJoysticks(int newCount, List<JoystickDevice> newJoysticks, int previousCount, List<JoystickDevice> previousJoysticks, ControllerAssigner.AssignmentStrategy strategy) {
        // The required match level is 2 when `strategy` is the enum's default value, and 1
        // otherwise.
        var minMatchLevel = strategy == default(ControllerAssigner.AssignmentStrategy) ? 2 : 1;
        for(int i = 0; i < newCount; i++) {
            var joystick = newJoysticks[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            for(int j = 0; j < previousCount; j++) {
                var previous = previousJoysticks[j];
                if(previous == null) continue;
                // Skipping an old device whose rewired id is already on a new device stops two new
                // devices from taking the same old state.
                if(ContainsRewiredId(newJoysticks, previous.rewiredId) || joystick.GetMatchLevel(previous) < minMatchLevel) continue;
                joystick.CopyStateFrom(previous);
                assigner.Register(joystick);
                break;
            }
        }
    }

    /// <summary>
    /// For each device still without an id, takes the first `assigner` record whose rewired id is
    /// free in `list` and whose last input manager id is valid.
    /// </summary>
    private void AssignJoystickToRewired(int count, List<JoystickDevice> list, ControllerAssigner.AssignmentStrategy strategy) {
        for(int i = 0; i < count; i++) {
            var joystick = list[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            ControllerAssigner.AssignmentCandidate candidate = null;
            foreach(var record in assigner.GetRecords(joystick, strategy)) {
                if(ContainsRewiredId(list, record.RewiredId)) continue; // already assigned to a current device
                if(record.LastInputManagerId < 0) continue;
                candidate = record;
                break;
            }

            if (candidate == null) continue;

            var newId = candidate.LastInputManagerId;
            // When another device now holds the remembered id, the lowest free id is used and
            // written back to the record, so later lookups match.
            if(!IsInputManagerIdFree(list, newId)) {
                // That id is taken now, get a different one
                newId = FindFreeInputManagerId(list);
                candidate.LastInputManagerId = newId;
            }
            joystick.inputManagerId = newId;
            joystick.rewiredId = candidate.RewiredId;
            assigner.Register(joystick);
        }
    }

    /// <summary>
    /// Can be called repeatedly. Applying a completed result only rebuilds when the GUIDs differ,
    /// so calling it again with an unchanged result costs only the comparison.
    /// </summary>
    private void ProcessPendingRefresh() {
        if(devicesChanged) {
            ResetPendingRefresh();
        }
        if(controllerFilter.IsStarted && controllerFilter.IsComplete()) {
            ApplyDeviceList(controllerFilter.Value);
        }
    }

    private void ResetPendingRefresh() {
        devicesChanged = false;
        // A filter that is already running is not restarted; its result is applied when it
        // completes.
        if(controllerFilter.IsStarted) return;
        controllerFilter.Start();
    }

    private void ApplyDeviceList(List<DeviceHandle> devices) {
        if(HasDeviceListChanged(DeviceHandle.GetDeviceInstances(devices))) {
            UpdateJoysticks(devices);
        }
    }

    /// <summary>
    /// Compares GUIDs in both directions: a new GUID or a vanished joystick means a change. Only
    /// membership is checked, so a reordered list is not a change.
    /// </summary>
    private bool HasDeviceListChanged(IList<DirectInputDeviceInfo> deviceInfoList) {
        // `ContainsJoystickGuid` takes `syncLock` again on the same thread, which C# `lock` allows
        // because it is re-entrant.
        lock(syncLock) {
            var count = deviceInfoList.Count;
            for(int i = 0; i < count; i++) {
                if(deviceInfoList[i] != null && !ContainsJoystickGuid(deviceInfoList[i].InstanceGuid)) return true;
            }
            var joystickTotal = joysticks.Count;
            for(int i = 0; i < joystickTotal; i++) {
                if(joysticks[i] != null && !ContainsDeviceGuid(deviceInfoList, joysticks[i].instanceGuid)) return true;
            }
        }
        return false;
    }

    private bool ContainsJoystickGuid(Guid deviceGuid) {
        lock(syncLock) {
            // Check active device list
            var count = joysticks.Count;
            for(int i = 0; i < count; i++) {
                if(joysticks[i] != null && joysticks[i].instanceGuid == deviceGuid)
                    return true;
            }
        }
        return false;
    }

    private bool ContainsDeviceGuid(IList<DirectInputDeviceInfo> deviceInfoList, Guid instanceGuid) {
        var count = deviceInfoList.Count;
        for(int i = 0; i < count; i++) {
            if(deviceInfoList[i] != null && deviceInfoList[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// Calls `NotifyDeviceChanged` with `isConnected` for each non-null device in `source` whose
    /// instance GUID matches no device in `other`. A null `other` reports every device in `source`.
    /// </summary>
    private void MergeJoystickLists(List<JoystickDevice> source, List<JoystickDevice> other, bool isConnected) {
        if(source == null) return;
        var count = source.Count;
        var otherCount = other != null ? other.Count : 0;
        for(int i = 0; i < count; i++) {
            var joystick = source[i];
            if(joystick == null) continue;
            var found = false;
            if(other != null) {
                for(int j = 0; j < otherCount; j++) {
                    var otherJoystick = other[j];
                    if(otherJoystick == null || joystick.instanceGuid != otherJoystick.instanceGuid) continue;
                    found = true;
                    break;
                }
            }
            if(found) continue;
            NotifyDeviceChanged(source[i], isConnected);
        }
    }
}
