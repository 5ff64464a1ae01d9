internal partial class DeltaPlatformInputManager : Rewired.PlatformInputManager, IPlatformInput {
    /// <summary>
    /// Builds a fresh joystick list from the batch, gives each joystick its ids, notifies listeners
    /// and swaps the list in under the lock. Entries that are null, not complete, or that throw
    /// while their joystick is fetched or initialized are left out of the new list.
    /// </summary>
    void ApplyDeviceBatch(System.Collections.Generic.List<DeviceInfo> deviceInfos) {
        // Creates controller instances from connected devices
        // Must wrap constructors in a try/catch

        var list = new System.Collections.Generic.List<BridgedJoystick>();
        // deviceCheckRetries is reused here as a count of the joysticks in this batch whose
        // UseAlternateName is set.
        deviceCheckRetries = 0;
        // A null batch counts as empty. The lock block still runs, so the stored list becomes
        // empty.
        var deviceInfosCount = (deviceInfos != null) ? deviceInfos.Count : 0;
        for (int i = 0; i < deviceInfosCount; i++) {
            if(deviceInfos[i] == null) continue;
            if (!deviceInfos[i].IsComplete) continue;
            try {
				var joystick = deviceInfos[i].Joystick;

                joystick.Initialize2();

                if (joystick.UseAlternateName) deviceCheckRetries++;
                list.Add(joystick);

            } catch (System.Exception) { continue; }
        }

        // refreshGate is reset only when no joystick in the batch uses its alternate name.
        if (deviceCheckRetries == 0) refreshGate.Reset();

        deviceCacheState.SetLastState(deviceCheckRetries);

        // UpdateAllDevices takes the same lock, so it never iterates while Joysticks and
        // deviceCount2 are being replaced.
        lock (syncLock) {
            // Keep the previous list and count. Id matching and the two SyncJoysticks calls need
            // both the old and new lists until the swap.
            var oldDevices = Joysticks;
            var oldDevicesCount = deviceCount2;
            var newDevicesCount = list.Count;

            // Assign ids to all new devices
            AssignInputManagerIds(oldDevicesCount, newDevicesCount, oldDevices, list);

            // Trigger update info callback for all devices
            for (int i = 0; i < newDevicesCount; i++)
            {
                var item = list[i];
                // Handlers run after AssignInputManagerIds, so every joystick already has its ids
                // when the event is raised.
                if (_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent.Invoke(new Rewired.UpdateControllerInfoEventArgs(item));
            }

            SyncJoysticks(oldDevices, list, false);
            SyncJoysticks(list, oldDevices, true);
            ClearStaleJoysticks(list, oldDevices);

            // Joysticks and deviceCount2 are set together. UpdateAllDevices loops up to
            // deviceCount2 and indexes Joysticks, so the two must agree.
            Joysticks = list;
            deviceCount2 = list.Count;
        }
    }
    /// <summary>
    /// On any early return or exception before MappingReporter.Create finishes, name stays empty.
    /// If only Dispose throws, name keeps the value Create already returned.
    /// </summary>
    void ApplyControllerMapping(BridgedJoystick joystick, RawDeviceInfo deviceInfo, out string name) {
        name = string.Empty;
        if (joystick == null || deviceInfo == null) return;

		// The lookup key comes from the device path. An empty key means there is no mapping, and
		// the joystick is left unchanged.
		string productNameFromMapping = DeviceNameMapper.GetFileName(deviceInfo.DevicePath);
        if (string.IsNullOrEmpty(productNameFromMapping)) return;

        try {
            // Set joystick properties
            var instance = MappingCatalog.FindFirstDevice(productNameFromMapping.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if (instance == null) return;

            // These two properties must be set before Create runs, because it receives
            // joystick.AlternateName.
            joystick.UseAlternateName = instance.IsBluetooth;
            joystick.AlternateName = instance.BluetoothName;

            // Get UI name from instance
            name = MappingReporter.Create(instance, joystick.MapGuid, joystick.DefaultName, joystick.AlternateName);
            
            instance.Dispose();

        } catch (System.Exception) {
            return;     
        }
    }

    /// <summary>
    /// Updates each stored joystick under the lock. It skips null entries, joysticks that fail
    /// TryOpen, and virtual joysticks when skipInactive is set. An exception from one joystick is
    /// swallowed, so the rest are still updated.
    /// </summary>
    void UpdateAllDevices() {
        lock (syncLock) {
            for (int i = 0; i < deviceCount2; i++)
            {
                try {
                    var joystick = Joysticks[i];
                    if (
                        joystick == null ||
                        !joystick.TryOpen() ||
                        (skipInactive && joystick.IsVirtual)
                        ) {
                        continue;
                    }
                    joystick.Update();
                } catch { }
            }
        }
    }

    System.Collections.Generic.IList<DeviceDescriptor> GetDirectInputDevices() {
        try {
            // lastDeviceCount mirrors the size of the last result. It is reset to 0 when the query
            // fails.
            var devices = directInput.GetDevices(DeviceKind.mfeQckyaskgZOkDekEItAwwdbhWq, DeviceFilter.UOleboJpqohPdnziZtyooeaVgEW);
            lastDeviceCount = (devices != null) ? devices.Count : 0;
            return devices;
        }
        catch {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            lastDeviceCount = 0;
            // Failure returns the shared empty read-only list instead of null, so callers can read
            // Count without a null check.
            return Rewired.Utils.EmptyObjects<DeviceDescriptor>.EmptyReadOnlyIListT;
        }
    }

    void RefreshDirectInputDevices() {
        // The returned collection is discarded, and lastDeviceCount is not changed here.
        directInput.GetDevices();
    }

    // searches until newDevicesCount because any data after that might be invalid
    void AssignInputManagerIds(int oldDevicesCount, int newDevicesCount, System.Collections.Generic.List<BridgedJoystick> oldDevicesList, System.Collections.Generic.List<BridgedJoystick> newDevicesList) {
        if (newDevicesCount > 0) newDevicesList.Sort(BridgedJoystick.CompareBySecondaryKey);

        // Match up all connected previous devices first
        if (oldDevicesCount > 0 && newDevicesCount > 0) {
            // Passes run from strict to loose: Instance, then TypeIdentifier, first against the
            // old list and then against stored records. Each pass skips devices that already have
            // a non-negative inputManagerId.
            AssignDevicesByMode(newDevicesCount, newDevicesList, oldDevicesCount, oldDevicesList, ControllerMapRegistry.AssignmentMode.Instance);
            AssignDevicesByMode(newDevicesCount, newDevicesList, oldDevicesCount, oldDevicesList, ControllerMapRegistry.AssignmentMode.TypeIdentifier);
        }

        // Match up remaining devices with stored records
        AssignMatchedDevices(newDevicesCount, newDevicesList, ControllerMapRegistry.AssignmentMode.Instance);
        AssignMatchedDevices(newDevicesCount, newDevicesList, ControllerMapRegistry.AssignmentMode.TypeIdentifier);

        // Give all remaining devices a unique id
        for (int i = 0; i < newDevicesCount; i++) {
            BridgedJoystick newDevice = newDevicesList[i];
            // By this point every device still negative matched nothing, so it gets the lowest
            // unused id and a new rewiredId from the provider.
            if (newDevice == null || newDevice.inputManagerId >= 0) continue;
            newDevice.inputManagerId = FindFreeInputManagerId(newDevicesList);
            newDevice.rewiredId = newJoystickIdProvider();
            assignmentPolicy.AddOrUpdate(newDevice);
        }

        newDevicesList.Sort(BridgedJoystick.CompareByPrimaryKey);
    }

    // Clears the specified inputManagerId from all devices except the one at the specified index
    void ClearInputManagerIds(System.Collections.Generic.List<BridgedJoystick> devices, int skipIndex, int inputManagerId) {
        // Resets any other device holding this inputManagerId to -1, leaving only the device at
        // skipIndex with it.
        var devicesCount = devices.Count;
        for (int i = 0; i < devicesCount; i++)
        {
            if (i == skipIndex || devices[i] == null) continue;
            if (devices[i].inputManagerId == inputManagerId) devices[i].inputManagerId = -1;
        }
    }

    // Finds a new device id that's not already in use in device list
    int FindFreeInputManagerId(System.Collections.Generic.List<BridgedJoystick> devices) {
        // Tries 0, 1, 2 and so on, rescanning the list each time, and returns the first id no
        // device holds. With ids {0, 1, 3} it returns 2. It always ends, because a list of n
        // devices can hold at most n ids.
        bool match = false;
        int newIdx = 0;
        while (true) {
            var devicesCount = devices.Count;
            for (int i = 0; i < devicesCount; i++)
            {
                if (devices[i] == null) continue;
                if (devices[i].inputManagerId == newIdx)
                {
                    match = true;
                    break;                  
                }
            }
            if (!match) return newIdx; // return match
            match = false;
            newIdx++;
        }
    }

    // Looks for a single existing element with the specificed inputManagerId in the specified device list
    bool IsInputManagerIdFree(System.Collections.Generic.List<BridgedJoystick> devices, int inputManagerId) {
        // Null entries are ignored, and an empty list reports every id as free.
        var devicesCount = devices.Count;
        for (int i = 0; i < devicesCount; i++)
        {
            if(devices[i] != null && devices[i].inputManagerId == inputManagerId)
            {
                return false;
            }
        }
        return true;
    }

    // checks a device list for an element with the specified Rewired Id
    bool ContainsRewiredId(System.Collections.Generic.List<BridgedJoystick> devices, int rewiredId) {
        // A null list is treated as containing no ids.
        if (devices == null) return false;
        for(int i = 0; i < devices.Count; i++) {
            if(devices[i].rewiredId == rewiredId) return true;
        }
        return false;
    }
       
    void AssignDevicesByMode(int newDevicesCount, System.Collections.Generic.List<BridgedJoystick> newDevices, int oldDevicesCount, System.Collections.Generic.List<BridgedJoystick> oldDevices, ControllerMapRegistry.AssignmentMode mode) {
        // Matches up all possible old/new devices as long as there is enough matching data

        int minValue;
        // Instance matching needs GetMatchLevel of at least 2. TypeIdentifier accepts 1, so it
        // pairs devices the stricter pass left alone.
        if(mode == ControllerMapRegistry.AssignmentMode.Instance) {
            minValue = 2;
        } else {
            minValue = 1;
        }

        int newIdx;
        for(newIdx = 0; newIdx < newDevicesCount; newIdx++)
        {
            var newDevice = newDevices[newIdx];
            if (newDevice == null || newDevice.inputManagerId >= 0) continue;

            int oldIdx;
            for(oldIdx = 0; oldIdx < oldDevicesCount; oldIdx++)
            {
                var oldDevice = oldDevices[oldIdx];
                if (oldDevice == null) continue;

                // Skip if mapping already exists
                if (ContainsRewiredId(newDevices, oldDevice.rewiredId)) continue;

                // Check matching keys
                if (newDevice.GetMatchLevel(oldDevice) >= minValue) {
                    // The inner loop does not stop after a match. Any later old device that also
                    // passes the checks is copied in as well.
                    newDevice.CopyFrom(oldDevice);
                    assignmentPolicy.AddOrUpdate(newDevice);
                }
            }
        }
    }

    // Matches up any unattached new controllers with stored records
    void AssignMatchedDevices(int newDevicesCount, System.Collections.Generic.List<BridgedJoystick> newDevicesList, ControllerMapRegistry.AssignmentMode mode) {
        BridgedJoystick newDevice;
        for (int i = 0; i < newDevicesCount; i++)
        {
            newDevice = newDevicesList[i];
            if (newDevice == null || newDevice.inputManagerId >= 0) continue; // skip if null or already assigned an inputManagerId
            
            // The record lookup follows the given mode. A record is skipped when its RewiredId is
            // already used in this list or when it holds no previous inputManagerId.
            ControllerMapRegistry.ControllerMapEntry oldDevice = assignmentPolicy.FindRecord(newDevice, mode);
            if (oldDevice == null || ContainsRewiredId(newDevicesList, oldDevice.RewiredId)) continue; // Controller ID is already in use in this controller list. No match.

            int oldInputManagerId = oldDevice.LastInputManagerId;
            if (oldInputManagerId < 0) continue; // No match

            // When the remembered id is taken, a free one is chosen and written back into the
            // record. For example, with record id 0 and list ids {0, 1}, the device and record
            // both get 2.
            if(!IsInputManagerIdFree(newDevicesList, oldInputManagerId)) { // There IS a conflicting inputManagerId. Use a new one.
                oldInputManagerId = FindFreeInputManagerId(newDevicesList);
                oldDevice.LastInputManagerId = oldInputManagerId;
            }
            newDevice.inputManagerId = oldInputManagerId;
            newDevice.rewiredId = oldDevice.RewiredId;
            assignmentPolicy.AddOrUpdate(newDevice);
        }
    }

    void RefreshDeviceState() {
        // The change flag only asks for a refresh. The device list is rebuilt later, once
        // deviceRefreshGate has a completed result.
        if (devicesChanged) {
            ProcessPendingRefresh();
        }
        if (deviceRefreshGate.IsStarted && deviceRefreshGate.TryComplete()) {
            ApplyDeviceList(deviceRefreshGate.Result);
        }
    }

    void ProcessPendingRefresh() {
        // The flag is cleared even when a refresh is already running, so a change seen during that
        // run does not start a second one.
        devicesChanged = false;
        if (deviceRefreshGate.IsStarted) return;
        deviceRefreshGate.Start();
    }

    void ApplyDeviceList(System.Collections.Generic.List<DeviceInfo> deviceInfos) {
        // A rebuild happens only when the set of instance GUIDs differs from the current
        // joysticks.
        if (HasDeviceChanges(DeviceInfo.CollectDeviceInstances(deviceInfos))) ApplyDeviceBatch(deviceInfos);
    }

    /// <summary>
    /// Returns true if any descriptor's GUID is missing from Joysticks, or any joystick's GUID is
    /// missing from the descriptors. The same GUIDs in a different order count as no change.
    /// </summary>
    bool HasDeviceChanges(System.Collections.Generic.IList<DeviceDescriptor> devices) {
        lock (syncLock) {
            int c1 = devices.Count;
            for (int i = 0; i < c1; i++) {
                if (devices[i] != null && !ContainsDeviceGuid(devices[i].InstanceGuid)) {
                    return true;
                }
            }
            int c2 = Joysticks.Count;
            for (int i = 0; i < c2; i++) {
                if (Joysticks[i] != null && !ListContainsGuid(devices, Joysticks[i].instanceGuid)) {
                    return true;
                }
            }
        }
        return false;
    }

    bool ContainsDeviceGuid(System.Guid instanceGuid) {
        // This lock is nested inside the one HasDeviceChanges already holds on the same object. C#
        // locks are re-entrant, so the same thread does not block.
        lock (syncLock) {
            int c = Joysticks.Count;
            for (int i = 0; i < c; i++) {
                if (Joysticks[i] != null && Joysticks[i].instanceGuid == instanceGuid) return true;
            }
        }
        return false;
    }
    bool ListContainsGuid(System.Collections.Generic.IList<DeviceDescriptor> devices, System.Guid instanceGuid) {
        int c = devices.Count;
        for (int i = 0; i < c; i++) {
            if (devices[i] != null && devices[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }
}
