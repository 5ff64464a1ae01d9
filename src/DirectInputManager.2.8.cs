/*
 * Keeps the DirectInput joystick list in step with the attached devices and gives each device
 * stable ids across reconnects. PollPendingChanges starts a latch when a change is flagged; when
 * the latch finishes, ProcessChanges compares the reported instance GUIDs with the current list
 * and calls SyncDevices only if they differ. SyncDevices builds the new list, matches it against
 * the old one in AssignInputIds, raises connect, disconnect and info events, then swaps the list
 * in. The devices list and joystickCount are shared with UpdateDevices, so they are read and
 * replaced under syncLock.
 */
using System;
using System.Collections.Generic;
using Rewired;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput {

    private void SyncDevices(List<JoystickEntry> entries) {
        // Built outside the lock; an entry that throws during setup is simply left out of this
        // list.
        var newDevices = new List<DirectInputDevice>();

        changedCount = 0;
        int entryCount = entries != null ? entries.Count : 0;
        for(int i = 0; i < entryCount; i++) {
            if(entries[i] == null || !entries[i].IsReady) continue;
            try {
                var device = entries[i].HeldJoystick;
                device.Initialize2();
                if(device.hasCustomName) changedCount++;
                newDevices.Add(device);
            } catch(Exception) { }
        }

        // With no custom-named devices the check latch is reset, and the notifier gets the count
        // either way.
        if(changedCount == 0) 
        {
            deviceCheckLatch.Reset();
        }

        changeNotifier.SetLastState(changedCount);

        lock(syncLock) {
            // Old and new lists are kept side by side so ids can be carried over before the old
            // list is discarded.
            List<DirectInputDevice> oldDevices = devices;
            int oldCount = joystickCount;
            int newCount = newDevices.Count;
            AssignInputIds(oldCount, newCount, oldDevices, newDevices);
            for(int i = 0; i < newCount; i++) {
                if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(newDevices[i]));
            }
            // Old devices with no matching instance GUID in the new list raise disconnect events;
            // the swapped call then raises connect events for new devices absent from the old
            // list.
            NotifyDeviceChanges(oldDevices, newDevices, false);
            NotifyDeviceChanges(newDevices, oldDevices, true);
            DisposeRemovedJoysticks(newDevices, oldDevices);
            devices = newDevices;
            joystickCount = newDevices.Count;
        }
    }

    private void LoadMapping(DirectInputDevice device, ControllerMapping mapping, out string result) {
        // Every early return or swallowed exception leaves result as an empty string.
        result = string.Empty;
        if(device == null || mapping == null) return;
        string fileName = PathUtility.GetFileName(mapping.FilePath);
        if(string.IsNullOrEmpty(fileName)) return;
        try {
            // The file name is lowercased with the invariant culture so the lookup does not depend
            // on the current locale.
            var hidDevice = MappingLoader.Load(fileName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if(hidDevice == null) return;
            device.hasCustomName = hidDevice.HasCustomName;
            device.customName = hidDevice.CustomName;
            result = MappingSerializer.Serialize(hidDevice, device.hashSalt, device.productName, device.customName);
            hidDevice.Dispose();
        } catch(Exception) { }
    }

    private void UpdateDevices() {
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                try {
                    var device = devices[i];
                    // A device is updated only if it connects and, while skipUpdates is set, is
                    // not virtual; a throwing device is skipped so the rest still update.
                    if(device != null && device.TryConnect() && (!skipUpdates || !device.isVirtual)) device.Update();
                } catch { }
            }
        }
    }

    private IList<DeviceInfo2> GetDeviceList() {
        try {
            var deviceList = directInput.GetDevices(DeviceClassFilter.GameControl, DeviceEnumFlags.AttachedOnly);
            deviceCount2 = deviceList != null ? deviceList.Count : 0;
            return deviceList;
        } catch {
            Logger.LogError("Error getting devices from Direct Input!");
            deviceCount2 = 0;
            return Utils.EmptyObjects<DeviceInfo2>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDevices() {
        directInput.GetDevices();
    }

    private void AssignInputIds(int oldCount, int newCount, List<DirectInputDevice> oldDevices, List<DirectInputDevice> newDevices) {
        if(newCount > 0) {
            // Sorting by index first means that when several new devices could claim the same old
            // device, the lower index gets it.
            newDevices.Sort(DirectInputDevice.CompareByIndex);
        }

        // Matching runs strictest first: old devices by instance GUID, then by type GUID, then
        // tracker entries in the same two modes. Only devices still without an id (inputManagerId
        // below zero) go on to the next pass.
        if(oldCount > 0 && newCount > 0) {
            ProcessAssignments(newCount, newDevices, oldCount, oldDevices, DeviceMapRegistry.DeviceSyncMode.ByInstanceGuid);
            ProcessAssignments(newCount, newDevices, oldCount, oldDevices, DeviceMapRegistry.DeviceSyncMode.ByTypeGuid);
        }

        ApplyIdChanges(newCount, newDevices, DeviceMapRegistry.DeviceSyncMode.ByInstanceGuid);
        ApplyIdChanges(newCount, newDevices, DeviceMapRegistry.DeviceSyncMode.ByTypeGuid);

        DirectInputDevice device;
        // Devices still unmatched get the lowest free manager id and a new Rewired id, and are
        // registered so a later reconnect can find them.
        for(int i = 0; i < newCount; i++) {
            device = newDevices[i];
            if(device == null || device.inputManagerId >= 0) continue;
            device.inputManagerId = NextInputManagerId(newDevices);
            device.rewiredId = getNewJoystickId();
            connectionTracker.Register(device);
        }
        newDevices.Sort(DirectInputDevice.CompareByPriority);
    }

    /// <summary>
    /// Returns false as soon as any device holds the id and true when none does; ApplyIdChanges
    /// relies on this result.
    /// </summary>
    private bool ContainsInputManagerId(List<DirectInputDevice> list, int id) {
        int count = list.Count;
        for(int i = 0; i < count; i++) {
            if(list[i] == null) continue;
            if(list[i].inputManagerId == id) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id no device in the list holds, e.g. ids 0, 1 and 3 in use
    /// give 2.
    /// </summary>
    private int NextInputManagerId(List<DirectInputDevice> list) {
        bool inUse = false;
        int count, i;
        int id = 0;
        while(true) {
            count = list.Count;
            for(i = 0; i < count; i++) {
                if(list[i] == null) continue;
                if(list[i].inputManagerId != id) continue;
                inUse = true;
                break; // indexes in use; try next index
            }
            if(!inUse) return id;
            inUse = false;
            id++;
        }
    }

    private bool ContainsRewiredId(List<DirectInputDevice> list, int rewiredId) {
        if(list == null) return false;
        int count = list.Count;
        for(int i = 0; i < count; i++) {
            if(list[i].rewiredId != rewiredId) continue;
            return true;
        }
        return false;
    }

    private void ProcessAssignments(int newCount, List<DirectInputDevice> newDevices, int oldCount, List<DirectInputDevice> oldDevices, DeviceMapRegistry.DeviceSyncMode mode) {
        // Instance matching needs a CompareIdentity score of at least 2, type matching at least 1.
        int minScore = mode == DeviceMapRegistry.DeviceSyncMode.ByInstanceGuid ? 2 : 1;
        DirectInputDevice device;
        DirectInputDevice oldDevice;

        for(int i = 0; i < newCount; i++) {
            device = newDevices[i];
            if(device == null || device.inputManagerId >= 0) continue;
            for(int j = 0; j < oldCount; j++) {
                oldDevice = oldDevices[j];
                if(oldDevice == null) continue;
                // An old device whose Rewired id already appears in the new list is skipped so two
                // devices never share it.
                if(ContainsRewiredId(newDevices, oldDevice.rewiredId)) continue; // already used
                if(device.CompareIdentity(oldDevice) < minScore) continue;
                device.CopyStateFrom(oldDevice);
                connectionTracker.Register(device);
                break;
            }
        }
    }

    private void ApplyIdChanges(int count, List<DirectInputDevice> list, DeviceMapRegistry.DeviceSyncMode mode) {
        DirectInputDevice device;
        DeviceMapRegistry.DeviceEntry entry;
        int id;

        for(int i = 0; i < count; i++) {
            device = list[i];
            if(device == null || device.inputManagerId >= 0) continue;
            // The tracker entry supplies the Rewired id and last manager id from an earlier
            // connection; entries whose Rewired id is taken, or with no valid last id, are
            // skipped.
            entry = connectionTracker.FindEntry(device, mode);
            if(entry == null || ContainsRewiredId(list, entry.RewiredId)) continue; // entry doesn't exist or is already used
            id = entry.LastInputManagerId;
            if(id < 0) continue;
            // When the remembered manager id is already held by a device in the list, a fresh one
            // is taken and stored back in the entry.
            if(!ContainsInputManagerId(list, id)) {
                id = NextInputManagerId(list);
                entry.LastInputManagerId = id;
            }
            device.inputManagerId = id;
            device.rewiredId = entry.RewiredId;
            connectionTracker.Register(device);
        }
    }

    private void PollPendingChanges() {
        // A flagged change starts the latch once; later flags while it runs do not restart it.
        if(deviceChangePending) CancelPendingPoll();
        if(joystickListLatch.IsRunning && joystickListLatch.TryFinish()) {
            // The latch's list is handled only on the call where TryFinish succeeds.
            ProcessChanges(joystickListLatch.Value);
        }
    }

    private void CancelPendingPoll() {
        deviceChangePending = false;
        if(joystickListLatch.IsRunning) return;
        joystickListLatch.Start();
    }

    private void ProcessChanges(List<JoystickEntry> entries) {
        if(HasDeviceListChanged(JoystickEntry.CollectDeviceInstances(entries))) {
            SyncDevices(entries);
        }
    }

    /// <summary>
    /// The lists differ if either holds an instance GUID the other lacks; order is ignored. The
    /// nested lock in ContainsDeviceGuid is fine because C# locks are re-entrant on the same
    /// thread.
    /// </summary>
    private bool HasDeviceListChanged(IList<DeviceInfo2> deviceInfos) {
        lock(syncLock) {
            int count = deviceInfos.Count;
            for(int i = 0; i < count; i++) {
                if(deviceInfos[i] != null && !ContainsDeviceGuid(deviceInfos[i].InstanceGuid)) return true;
            }
            count = devices.Count;
            for(int i = 0; i < count; i++) {
                if(devices[i] != null && !ContainsGuid(deviceInfos, devices[i].instanceGuid)) return true;
            }
        }
        return false;
    }

    private bool ContainsDeviceGuid(Guid guid) {
        lock(syncLock) {
            int count = devices.Count;
            for(int i = 0; i < count; i++) {
                if(devices[i] == null) continue;
                if(devices[i].instanceGuid == guid) return true;
            }
        }
        return false;
    }

    private bool ContainsGuid(IList<DeviceInfo2> deviceInfos, Guid guid) {
        int count = deviceInfos.Count;
        for(int i = 0; i < count; i++) {
            if(deviceInfos[i] != null && deviceInfos[i].InstanceGuid == guid) return true;
        }
        return false;
    }

    private void NotifyDeviceChanges(List<DirectInputDevice> source, List<DirectInputDevice> other, bool connected) {
        if(source == null) return;
        int sourceCount = source.Count;
        int otherCount = other != null ? other.Count : 0;
        DirectInputDevice device;
        DirectInputDevice otherDevice;
        bool found;

        for(int i = 0; i < sourceCount; i++) {
            device = source[i];
            if(device == null) continue;
            found = false;
            if(other != null) {
                for(int j = 0; j < otherCount; j++) {
                    otherDevice = other[j];
                    if(otherDevice == null || device.instanceGuid != otherDevice.instanceGuid) continue;
                    found = true;
                    break;
                }
            }
            if(found) continue;
            RaiseConnectionEvent(source[i], connected);
        }
    }

    /// <summary>
    /// Connect handlers get the device as a bridged controller, while disconnect handlers get event
    /// args built from it.
    /// </summary>
    private void RaiseConnectionEvent(DirectInputDevice device, bool connected) {
		if(connected) {
			if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(device.ToBridgedController());	
		} else {
			if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
		}
	}
}
