/*
 * Keeps a locked list of joystick records in line with the devices DirectInput reports. A pending
 * scan yields a device snapshot, and a two-way GUID comparison decides whether that snapshot
 * differs from the current records. Only then does SyncDeviceRecords rebuild the list: it gives
 * new devices the input manager and Rewired ids of earlier records where a match exists, mints
 * fresh ids for the rest, and then swaps the new list in. deviceRecords and deviceRecordCount are
 * read and replaced only under joysticksLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Interfaces;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IDirectInputPlatform {

    /// <summary>
    /// Builds a replacement list from complete snapshot entries. An entry whose Joystick access or
    /// Initialize2 throws is left out of the new list.
    /// </summary>
    private void SyncDeviceRecords(List<ConnectedJoystick> a) {
        int z = a == null ? 0 : a.Count;
        List<JoystickDevice> lists = new List<JoystickDevice>();

        // Only Bluetooth devices are counted here, not every initialized device. When none remain,
        // deviceScanFlag is reset.
        activeDeviceCount = 0;
        for (int i = 0; i < z; i++) {
            if (a[i] == null || !a[i].IsComplete) continue;

            try {
                JoystickDevice info = a[i].Joystick;
                info.Initialize2();
                if (info.IsBluetoothDevice) activeDeviceCount++;

                lists.Add(info);
            }
            catch(Exception) {
            }
        }

        if(activeDeviceCount == 0) {
            deviceScanFlag.Reset();
        }

        changeNotifier.NotifyDeviceCount(activeDeviceCount);

        lock(joysticksLock) {
            // The old list is kept until the end so that id matching and the change passes can
            // compare old and new records.
            List<JoystickDevice> lastTempInfoList = deviceRecords; // reference the current list
            int lastIndex = deviceRecordCount;
            int listsCount = lists.Count;

            // This must run before the event and the change passes, so that they see the final ids
            // and the sort order.
            AssignPlayerSlots(lastIndex, listsCount, lastTempInfoList, lists);

            // Call the update controller info delegate
            for(int i = 0; i < listsCount; i++) {
                if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)lists[i]));
            }

            // The two passes run with the lists swapped and with opposite flags, so each direction
            // of change is handled once.
            ProcessDeviceChanges(lastTempInfoList, lists, false);
            ProcessDeviceChanges(lists, lastTempInfoList, true);
            RefreshMatchedControllers(lists, lastTempInfoList);

            // Assign new open lists
            deviceRecords = lists;
            // The count is stored apart from the list because UpdateAllDevices loops on
            // deviceRecordCount.
            deviceRecordCount = lists.Count;
        }
    }

    /// <summary>
    /// o stays empty when either argument is null, when the path gives no unique id, when no HID
    /// device opens, or when anything in the try block throws.
    /// </summary>
    private void ApplyControllerMapping(JoystickDevice a, ControllerMapping b, out string o) {
        o = string.Empty;
        if(a == null || b == null) return;

        string uniqueId = DeviceMessageConverter.ToUniqueId(b.DevicePath);
        if(string.IsNullOrEmpty(uniqueId)) return;

        try {
            // The id is lowercased with the invariant culture, so the lookup does not depend on
            // the current locale.
            HidDevice map = HidDeviceApi.OpenDevice(uniqueId.ToLower(CultureInfo.InvariantCulture));
            if(map == null) return;

            a.IsBluetoothDevice = map.IsBluetooth;
            a.BluetoothDeviceName = map.BluetoothName;
            o = HidDeviceFilter.BuildDeviceName(map, a.HardwarePidVid, a.ProductName, a.BluetoothDeviceName);

            map.Dispose();
        } catch(Exception) {
        }
    }

    /// <summary>
    /// Each record gets its own try block, so an exception from one device does not stop the
    /// updates for the others.
    /// </summary>
    private void UpdateAllDevices() {
        lock(joysticksLock) {
            for(int i = 0; i < deviceRecordCount; i++) {
                try {
                    var o = deviceRecords[i];
                    if(o == null) continue;

                    // Update and check for changes
                    if(!o.TryRefresh()) continue;
                    // When polling is enabled, XInput devices are skipped here after their
                    // refresh.
                    if(isPollingEnabled && o.IsXInputDevice) continue;

                    o.Update();
                } catch { }
            }
        }
    }

    private IList<ControllerDescriptor> FetchDevices() {
        try {
            var i = directInput.GetDevices(DeviceType.GameControl, DeviceFlags.AttachedOnly);
            // A null result counts as zero devices.
            lastDeviceCount = i == null ? 0 : i.Count; // save the device count
            return i;
        } catch {
            Logger.LogError("Error getting devices from Direct Input!");
            lastDeviceCount = 0;
        }
        // On failure the shared empty list is returned, so callers never receive null from this
        // method.
        return Rewired.Utils.EmptyObjects<ControllerDescriptor>.EmptyReadOnlyIListT;
    }

    private void RefreshDeviceList() {
        directInput.GetDevices();
    }

    /// <summary>
    /// a and o are the previous count and list, and b and r are the new ones. Sorting by priority
    /// first lets higher-priority devices claim matching records and ids before the others.
    /// </summary>
    private void AssignPlayerSlots(int a, int b, List<JoystickDevice> o, List<JoystickDevice> r) {
        if(b > 0) {
            r.Sort(JoystickDevice.CompareByPriority);
        }

        // Score matching needs both lists to be non-empty. The strict score of 2 runs before the
        // looser score of 1, so the strongest matches are taken first.
        bool z = a > 0 && b > 0;
        if(z) {
            AssignByScore(b, r, a, o, AssignPolicy.IgnoreTypeIdentifier);
            AssignByScore(b, r, a, o, AssignPolicy.MatchTypeIdentifier);
        }

        // Devices still unassigned then try the registry records kept in scanState.
        AssignWithPolicy(b, r, AssignPolicy.IgnoreTypeIdentifier);
        AssignWithPolicy(b, r, AssignPolicy.MatchTypeIdentifier);

        // Any device still unassigned gets the lowest free id. The id is set before the loop moves
        // on, so the next lookup sees it: with ids 0 and 2 taken, two new devices get 1 and then
        // 3.
        int ctr = 0;
        while(ctr < b) {
            JoystickDevice na = r[ctr];
            if(na != null && na.inputManagerId < 0) {
                na.inputManagerId = FindFreeInputManagerId(r); // get a new input manager id for it

                na.rewiredId = getNewJoystickId(); // get a new rewired id
                scanState.Register(na); // add to the lookup
            }
            ctr++;
        }

        // The list is sorted again by sort order after the ids are settled.
        r.Sort(JoystickDevice.CompareBySortOrder);
    }

    /// <summary>
    /// Every entry except the one at index b that holds id o goes back to -1, which leaves the
    /// entry at b as the only holder of that id.
    /// </summary>
    private void UnassignMatchingRecords(List<JoystickDevice> a, int b, int o) {
        int z = a.Count;
        for(int i = 0; i < z; i++) {
            if(i == b) continue;
            if(a[i] == null) continue;
            if(a[i].inputManagerId != o) continue;
            a[i].inputManagerId = -1; // reset it so it can be reassigned
        }
    }

    /// <summary>
    /// Returns true if there are no devices with the specified inputManagerId.
    /// </summary>
    private bool IsInputManagerIdFree(List<JoystickDevice> a, int b) {
        // Null entries are skipped, and an empty list returns true.
        int z = a.Count;
        for(int i = 0; i < z; i++) {
            if(a[i] == null) continue;
            if(a[i].inputManagerId == b) return false;
        }
        return true;
    }

    /// <summary>
    /// Gets a new inputManagerId to assign to a device instance based on those already assigned. Start at 0.
    /// </summary>
    private int FindFreeInputManagerId(List<JoystickDevice> a) {
        // The method rescans the whole list for each candidate id, counting up from 0. With the
        // ids {0, 1, 3} taken it returns 2, and with an empty list it returns 0.
        int b = 0, z, w;
        bool v;
        while(true) {
            v = false;
            z = a.Count;
            for(w = 0; w < z; w++) {
                if(a[w] == null) continue;
                if(a[w].inputManagerId == b) {
                    // If any device has the id already assigned, break and go to the next id
                    v = true;
                    break;
                }
            }
            if(!v) break;
            b++;
        }
        return b;
    }

    /// <summary>
    /// Returns true if any device in the list has the specified rewiredId.
    /// </summary>
    private bool ContainsRewiredId(List<JoystickDevice> a, int b) {
        // A null list counts as not containing the id.
        if(a == null) return false;

        int i = 0;
        while(i < a.Count) {
            if(a[i].rewiredId == b) return true;
            i++;
        }
        return false;
    }

    private void AssignByScore(int a, List<JoystickDevice> b, int o, List<JoystickDevice> r, AssignPolicy s) {
        JoystickDevice device = null;
        // IgnoreTypeIdentifier asks for a score of at least 2, and any other policy asks for at
        // least 1.
        int desiredScore = (s == AssignPolicy.IgnoreTypeIdentifier) ? 2 : 1;
        for(int j = 0; j < a; j++) {
            device = b[j];
            // Devices that already have an input manager id are left unchanged.
            if(device == null || device.inputManagerId >= 0) continue;

            for(int i = 0; i < o; i++) {
                var d = r[i];
                // The check runs again for every candidate. After CopyFrom, device carries d's
                // rewiredId, so ContainsRewiredId stops another device from taking the same
                // record, and the search ends for this device.
                if(d == null || ContainsRewiredId(b, d.rewiredId) || device.GetMatchScore(d) < desiredScore) continue;

                device.CopyFrom(d);
                scanState.Register(device); // add to the lookup
                break;
            }
        }
    }

    /// <summary>
    /// The registry record's rewiredId is reused only when no device in the list already holds it,
    /// and only when it stores an input manager id that is not negative.
    /// </summary>
    private void AssignWithPolicy(int a, List<JoystickDevice> b, AssignPolicy o) {
        JoystickDevice device;
        DeviceRegistry.DeviceEntry directInputInfo;
        for(int i = 0; i < a; i++) {
            device = b[i];
            if(device == null) continue;
            if(device.inputManagerId >= 0) continue; // already has an inputManagerId assigned

            directInputInfo = scanState.FindRecord(device, o);
            if(directInputInfo == null) continue;
            if(ContainsRewiredId(b, directInputInfo.RewiredId)) continue;

            int id = directInputInfo.LastInputManagerId;
            if(id < 0) continue;

            // If another device already holds the stored id, the lowest free id is used instead
            // and written back to the record. Later lookups then get the new id.
            if(!IsInputManagerIdFree(b, id)) {
                id = FindFreeInputManagerId(b);
                directInputInfo.LastInputManagerId = id;
            }

            device.inputManagerId = id;
            device.rewiredId = directInputInfo.RewiredId;
            scanState.Register(device); // add to the lookup
        }
    }

    /// <summary>
    /// A requested rescan is started first. A cached snapshot is processed only once it is both
    /// present and valid.
    /// </summary>
    private void ProcessPendingScan() {
        if(isRescanRequested) {
            BeginScan();
        }

        if(deviceListCache.HasValue && deviceListCache.IsValid()) {
            ProcessDeviceSnapshot(deviceListCache.Value);
        }
    }

    private void BeginScan() {
        isRescanRequested = false;
        // While deviceListCache holds a value, no new request is made, but the rescan flag is
        // still cleared.
        if(deviceListCache.HasValue) return;
        deviceListCache.Request();
    }

    private void ProcessDeviceSnapshot(List<ConnectedJoystick> a) {
        // The full sync runs only when the set of instance GUIDs has changed.
        if(HasDeviceChanges(ConnectedJoystick.GetDeviceInstances(a))) {
            SyncDeviceRecords(a);
        }
    }

    /// <summary>
    /// Returns true if there are devices that don't match the device instance list provided.
    /// </summary>
    private bool HasDeviceChanges(IList<ControllerDescriptor> a) {
        // Null entries are skipped on both sides, and only membership is compared, not counts. The
        // same GUIDs in another order give false, and [A, A] against [A] also gives false, but one
        // extra device on either side gives true.
        int z, i, z2, i2;

        lock(joysticksLock) {
            z = a.Count;
            for(i = 0; i < z; i++) {
                if(a[i] == null) continue;
                // ContainsDeviceGuid takes joysticksLock again. C# locks are reentrant on the same
                // thread, so the nested lock does not deadlock.
                if(ContainsDeviceGuid(a[i].InstanceGuid)) continue; // found
                return true;
            }

            z2 = deviceRecords.Count;
            for(i2 = 0; i2 < z2; i2++) {
                if(deviceRecords[i2] == null) continue;
                if(ListContainsGuid(a, deviceRecords[i2].instanceGuid)) continue; // found
                return true;
            }
        }
        return false;
    }

    private bool ContainsDeviceGuid(Guid a) {
        lock(joysticksLock) {
            int z = deviceRecords.Count;
            for(int i = 0; i < z; i++) {
                if(deviceRecords[i] == null) continue;
                if(deviceRecords[i].instanceGuid == a) return true;
            }
        }
        return false;
    }

    private bool ListContainsGuid(IList<ControllerDescriptor> a, Guid b) { // returns true if found
        int z = a.Count;
        for(int i = 0; i < z; i++) {
            if(a[i] == null) continue;
            if(a[i].InstanceGuid == b) return true;
        }
        return false;
    }
}
