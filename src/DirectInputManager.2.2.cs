internal partial class DirectInputManager : Rewired.PlatformInputManager, IDirectInputPlatform {
    /// <summary>
    /// Rebuilds the joystick list from a fresh controller enumeration. A null list counts as empty,
    /// and null or invalid entries are skipped. Each remaining device is initialized, and a device
    /// whose Initialize2 throws is left out of the new list. Then, under syncLock, ids are
    /// assigned, info-update events are raised and connection events are raised from the old/new
    /// difference. Only after that do deviceEntries and connectedCount switch to the new list.
    /// </summary>
    private void UpdateDeviceList(System.Collections.Generic.List<DirectInputManager.ControllerInfo> newControllerList) {
        int i;
        int count = 0;
        System.Collections.Generic.List<DirectInputManager.JoystickDevice> newJoystickList = new System.Collections.Generic.List<DirectInputManager.JoystickDevice>();
        // Reset on every call so it counts only devices flagged IsBluetoothDevice in this
        // enumeration; the count is then passed to idAllocator.SetLastValue.
        disconnectCount = 0;
        if (newControllerList != null) {
            count = newControllerList.Count;
        }
        for (i = 0; i < count; i++) {
            if (newControllerList[i] == null) {
                continue;
            }
            if (newControllerList[i].IsValid == false) {
                continue;
            }
            try {
                DirectInputManager.JoystickDevice device = newControllerList[i].Joystick;
                device.Initialize2();
                if (device.IsBluetoothDevice) {
                    disconnectCount++;
                }
                newJoystickList.Add(device);
            } catch (System.Exception) {
                continue;
            }
        }
        idAllocator.SetLastValue(disconnectCount);
        object threadSafeObject;
        // The same lock guards PollJoysticks and HasDeviceChanges, so they never see deviceEntries
        // and connectedCount from different lists.
        System.Threading.Monitor.Enter(threadSafeObject = syncLock);
        try {
            System.Collections.Generic.List<DirectInputManager.JoystickDevice> oldJoystickList = deviceEntries;
            int numJoysticks = connectedCount;
            int connectedJoysticks = newJoystickList.Count;
            // AssignRewiredIds sorts newJoystickList in place, so the update events below fire in
            // the final sort order with ids already set.
            AssignRewiredIds(numJoysticks, connectedJoysticks, oldJoystickList, newJoystickList);
            for (i = 0; i < connectedJoysticks; i++) {
                if (_UpdateControllerInfoEvent == null) {
                    continue;
                }
                _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs((Rewired.Interfaces.IInputManagerJoystickPublic)newJoystickList[i]));
            }
            // Disconnections are raised before connections: old entries whose instanceGuid is
            // missing from the new list get connected=false, and new entries missing from the old
            // list get connected=true. Event handlers still see the old deviceEntries here.
            SyncDeviceLists(oldJoystickList, newJoystickList, false);
            SyncDeviceLists(newJoystickList, oldJoystickList, true);
            SyncControllerList(newJoystickList, oldJoystickList);
            deviceEntries = newJoystickList;
            connectedCount = newJoystickList.Count;
        } finally {
            System.Threading.Monitor.Exit(threadSafeObject);
        }
    }
    /// <summary>
    /// Reports details for one device from its settings. dataLog is set to empty before anything
    /// else, so the out value is defined on every early return and whenever an exception is
    /// swallowed before Format runs. The device path is normalized and then lower-cased with the
    /// invariant culture before DeviceInfoFactory.Create sees it, so the result does not depend on
    /// the machine's locale. On success the Bluetooth flag and name are copied onto joy and the log
    /// text is built from them.
    /// </summary>
    private void ApplyDeviceConfig(DirectInputManager.JoystickDevice joy, DeviceSettings settings, out string dataLog) {
        dataLog = string.Empty;
        if (joy == null || settings == null) {
            return;
        }
        string devicePath = DeviceNameNormalizer.Normalize(settings.DevicePath);
        if (string.IsNullOrEmpty(devicePath)) {
            return;
        }
        try {
            DeviceInfo deviceInfo = DeviceInfoFactory.Create(devicePath.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if (deviceInfo == null) {
                return;
            }
            joy.IsBluetoothDevice = deviceInfo.IsBluetooth;
            joy.BluetoothName = deviceInfo.Name;
            dataLog = DeviceStatusFormatter.Format(deviceInfo, joy.PidVidGuid, joy.HardwareName, joy.BluetoothName);
            deviceInfo.Dispose();
        } catch (System.Exception) {
        }
    }
    /// <summary>
    /// Updates every listed device under syncLock. It reads the first connectedCount entries, a
    /// count that UpdateDeviceList keeps equal to deviceEntries.Count. It skips null entries,
    /// devices whose TryStart fails, and virtual devices when ignoreUnchanged is set.
    /// </summary>
    private void PollJoysticks() {
        int i;
        DirectInputManager.JoystickDevice joy;
        object threadSafeObject;
        System.Threading.Monitor.Enter(threadSafeObject = syncLock);
        try {
            for (i = 0; i < connectedCount; i++) {
                try {
                    joy = deviceEntries[i];
                    if (joy == null) {
                        continue;
                    }
                    if (!joy.TryStart()) {
                        continue;
                    }
                    if (ignoreUnchanged && joy.IsVirtual) {
                        continue;
                    }
                    joy.Update();
                } catch {
                }
            }
        } finally {
            System.Threading.Monitor.Exit(threadSafeObject);
        }
    }
    /// <summary>
    /// Returns the DirectInput game-control devices and stores their count in deviceCount2. A null
    /// result is returned as is with a count of 0. On an exception the error is logged, the count
    /// becomes 0 and a shared empty read-only list is returned.
    /// </summary>
    private System.Collections.Generic.IList<DeviceInstance> GetDirectInputDevices() {
        try {
            System.Collections.Generic.IList<DeviceInstance> devices = directInput.GetDevices(InputFlags2.GameControl, ShowFlags.Normal);
            deviceCount2 = devices != null ? devices.Count : 0;
            return devices;
        } catch {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            deviceCount2 = 0;
            return Rewired.Utils.EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT;
        }
    }
    private void RequestDeviceRefresh() {
        directInput.GetDevices();
    }
    /// <summary>
    /// Gives each device in newList an inputManagerId and rewiredId. The list is first sorted by
    /// priority, so higher-priority devices get first pick when matching. Devices are then matched
    /// against the old list, then against records in deviceIdPool. Any device still without an id
    /// (negative inputManagerId) gets the lowest free inputManagerId and a fresh rewiredId from
    /// idGenerator. Finally the list is sorted by sort order.
    /// </summary>
    private void AssignRewiredIds(int oldList_Count, int newList_Count, System.Collections.Generic.List<DirectInputManager.JoystickDevice> oldList, System.Collections.Generic.List<DirectInputManager.JoystickDevice> newList) {
        if (newList_Count > 0) {
            newList.Sort(new System.Comparison<DirectInputManager.JoystickDevice>(DirectInputManager.JoystickDevice.CompareByPriority));
        }
        bool mergeWithOldList = oldList_Count > 0 && newList_Count > 0;
        if (mergeWithOldList) {
            MergeDevices(newList_Count, newList, oldList_Count, oldList, DirectInputManager.DeviceAssignmentMode.MatchMode.ByInstanceGuid);
        }
        AssignDevices(newList_Count, newList, DirectInputManager.DeviceAssignmentMode.MatchMode.ByInstanceGuid);
        for (int i = 0; i < newList_Count; i++) {
            DirectInputManager.JoystickDevice newJoystick = newList[i];
            if (newJoystick == null || newJoystick.inputManagerId >= 0) {
                continue;
            }
            newJoystick.inputManagerId = GetNextInputManagerId(newList);
            newJoystick.rewiredId = idGenerator();
            deviceIdPool.RecordInput(newJoystick);
        }
        newList.Sort(new System.Comparison<DirectInputManager.JoystickDevice>(DirectInputManager.JoystickDevice.CompareBySortOrder));
    }
    /// <summary>
    /// Sets inputManagerId to -1 on every non-null entry holding that id, except the one at
    /// skipIndex. For ids [2,0,2] with skipIndex 0 and id 2, the list becomes [2,0,-1].
    /// </summary>
    private void ClearInputManagerIds(System.Collections.Generic.List<DirectInputManager.JoystickDevice> list, int skipIndex, int inputManagerId) {
        int count = list.Count;
        for (int i = 0; i < count; i++) {
            if (i == skipIndex) {
                continue;
            }
            if (list[i] == null) {
                continue;
            }
            if (list[i].inputManagerId != inputManagerId) {
                continue;
            }
            list[i].inputManagerId = -1;
        }
    }
    private bool IsInputManagerIdFree(System.Collections.Generic.List<DirectInputManager.JoystickDevice> list, int inputManagerId) {
        int count = list.Count;
        for (int i = 0; i < count; i++) {
            if (list[i] == null) {
                continue;
            }
            if (list[i].inputManagerId == inputManagerId) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Returns the smallest non-negative id not held by any entry, rescanning the list for each
    /// candidate. For ids {0,1,3}, candidates 0 and 1 are taken, so the result is 2. The loop
    /// always ends because the list holds finitely many ids.
    /// </summary>
    private int GetNextInputManagerId(System.Collections.Generic.List<DirectInputManager.JoystickDevice> newList) {
        bool inputManagerId_InUse;
        int inputManagerId = 0;
        for (;;) {
            inputManagerId_InUse = false;
            int newList_Count = newList.Count;
            for (int i = 0; i < newList_Count; i++) {
                if (newList[i] == null) {
                    continue;
                }
                if (newList[i].inputManagerId != inputManagerId) {
                    continue;
                }
                inputManagerId_InUse = true;
                break;
            }
            if (inputManagerId_InUse) {
                inputManagerId++;
                continue;
            }
            break;
        }
        return inputManagerId;
    }
    private bool ContainsRewiredId(System.Collections.Generic.List<DirectInputManager.JoystickDevice> list, int rewiredId) {
        if (list == null) {
            return false;
        }
        for (int i = 0; i < list.Count; i++) {
            if (list[i].rewiredId == rewiredId) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// For each unassigned new device, takes over the first old device that meets the minimum match
    /// score and whose rewiredId is not already present in newList. The threshold is 2 when
    /// matchMode equals the enum's default value and 1 otherwise. Once CopyFrom brings an old
    /// rewiredId into newList, later new devices skip that old device, and the break stops at one
    /// match per new device.
    /// </summary>
    private void MergeDevices(int newList_Count, System.Collections.Generic.List<DirectInputManager.JoystickDevice> newList, int oldList_Count, System.Collections.Generic.List<DirectInputManager.JoystickDevice> oldList, DirectInputManager.DeviceAssignmentMode.MatchMode matchMode) {
        int minimumScore = matchMode == default(DirectInputManager.DeviceAssignmentMode.MatchMode) ? 2 : 1;
        for (int i = 0; i < newList_Count; i++) {
            DirectInputManager.JoystickDevice newJoystick = newList[i];
            if (newJoystick == null || newJoystick.inputManagerId >= 0) {
                continue;
            }
            for (int j = 0; j < oldList_Count; j++) {
                DirectInputManager.JoystickDevice oldJoystick = oldList[j];
                if (oldJoystick == null) {
                    continue;
                }
                if (ContainsRewiredId(newList, oldJoystick.rewiredId)) {
                    continue;
                }
                if (newJoystick.GetMatchScore(oldJoystick) < minimumScore) {
                    continue;
                }
                newJoystick.CopyFrom(oldJoystick);
                deviceIdPool.RecordInput(newJoystick);
                break;
            }
        }
    }
    /// <summary>
    /// For each unassigned device, uses the first matching pool record whose rewiredId is not
    /// already in newList and whose LastInputManagerId is non-negative.
    /// </summary>
    private void AssignDevices(int newList_Count, System.Collections.Generic.List<DirectInputManager.JoystickDevice> newList, DirectInputManager.DeviceAssignmentMode.MatchMode matchMode) {
        for (int i = 0; i < newList_Count; i++) {
            DirectInputManager.JoystickDevice newJoystick = newList[i];
            if (newJoystick == null || newJoystick.inputManagerId >= 0) {
                continue;
            }
            DirectInputManager.DeviceAssignmentMode.InputRecord matchingRecord = null;
            foreach (DirectInputManager.DeviceAssignmentMode.InputRecord record in deviceIdPool.EnumerateMatchingRecords(newJoystick, matchMode)) {
                if (ContainsRewiredId(newList, record.RewiredId)) {
                    continue;
                }
                if (record.LastInputManagerId < 0) {
                    continue;
                }
                matchingRecord = record;
                break;
            }
            if (matchingRecord == null) {
                continue;
            }
            int inputManagerId = matchingRecord.LastInputManagerId;
            // If the remembered id was already claimed in this pass, the next free id is used and
            // written back to the record. For example, a record remembering 1 while another device
            // already holds 1 (with 0 also taken) moves to 2.
            if (!IsInputManagerIdFree(newList, inputManagerId)) {
                inputManagerId = GetNextInputManagerId(newList);
                matchingRecord.LastInputManagerId = inputManagerId;
            }
            newJoystick.inputManagerId = inputManagerId;
            newJoystick.rewiredId = matchingRecord.RewiredId;
            deviceIdPool.RecordInput(newJoystick);
        }
    }
    /// <summary>
    /// A pending request starts the enumeration gate. A finished enumeration is applied in the same
    /// call, which can be the call that started it if IsDone is already true.
    /// </summary>
    private void ProcessPendingRefresh() {
        if (refreshPending) {
            CompleteRefresh();
        }
        if (deviceGate.IsRunning && deviceGate.IsDone()) {
            ApplyEnumeratedDevices(deviceGate.Result);
        }
    }
    private void CompleteRefresh() {
        // The flag is cleared even when the gate is already running, so that request is absorbed
        // by the enumeration in progress.
        refreshPending = false;
        if (deviceGate.IsRunning) {
            return;
        }
        deviceGate.Start();
    }
    private void ApplyEnumeratedDevices(System.Collections.Generic.List<DirectInputManager.ControllerInfo> controllers) {
        // The device list is rebuilt only when the set of instance GUIDs differs; other changes in
        // the enumeration do not trigger UpdateDeviceList.
        if (HasDeviceChanges(DirectInputManager.ControllerInfo.ExtractDeviceInstances(controllers))) {
            UpdateDeviceList(controllers);
        }
    }
    /// <summary>
    /// Returns true if any new GUID is absent from deviceEntries, or any current entry's GUID is
    /// absent from the new list. Duplicates do not count: new {A,A} against current {A} gives
    /// false. ContainsDeviceGuid takes syncLock again, which Monitor allows on the thread that
    /// already holds it.
    /// </summary>
    private bool HasDeviceChanges(System.Collections.Generic.IList<DeviceInstance> newDeviceList) {
        object threadSafeObject;
        System.Threading.Monitor.Enter(threadSafeObject = syncLock);
        try {
            int newListCount = newDeviceList.Count;
            for (int i = 0; i < newListCount; i++) {
                if (newDeviceList[i] == null) {
                    continue;
                }
                if (!ContainsDeviceGuid(newDeviceList[i].InstanceGuid)) {
                    return true;
                }
            }
            int oldListCount = deviceEntries.Count;
            for (int oldJoystickIndex = 0; oldJoystickIndex < oldListCount; oldJoystickIndex++) {
                if (deviceEntries[oldJoystickIndex] == null) {
                    continue;
                }
                if (!ContainsGuid(newDeviceList, deviceEntries[oldJoystickIndex].instanceGuid)) {
                    return true;
                }
            }
        } finally {
            System.Threading.Monitor.Exit(threadSafeObject);
        }
        return false;
    }
    private bool ContainsDeviceGuid(System.Guid instanceGuid) {
        object threadSafeObject;
        System.Threading.Monitor.Enter(threadSafeObject = syncLock);
        try {
            int count = deviceEntries.Count;
            for (int i = 0; i < count; i++) {
                if (deviceEntries[i] != null && deviceEntries[i].instanceGuid == instanceGuid) {
                    return true;
                }
            }
        } finally {
            System.Threading.Monitor.Exit(threadSafeObject);
        }
        return false;
    }
    /// <summary>
    /// Takes no lock because it only reads the caller's list.
    /// </summary>
    private bool ContainsGuid(System.Collections.Generic.IList<DeviceInstance> list, System.Guid instanceGuid) {
        int count = list.Count;
        for (int i = 0; i < count; i++) {
            if (list[i] != null && list[i].InstanceGuid == instanceGuid) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Raises a connection event with the given flag for each non-null source entry whose
    /// instanceGuid is absent from target. With a null or empty target, every non-null source entry
    /// gets the event. For source {A,B} and target {B}, only A is reported.
    /// </summary>
    private void SyncDeviceLists(System.Collections.Generic.List<DirectInputManager.JoystickDevice> source, System.Collections.Generic.List<DirectInputManager.JoystickDevice> target, bool connected) {
        if (source == null) {
            return;
        }
        int sourceCount = source.Count;
        int targetCount = 0;
        if (target != null) {
            targetCount = target.Count;
        }
        for (int i = 0; i < sourceCount; i++) {
            if (source[i] == null) {
                continue;
            }
            bool isInList = false;
            if (target != null) {
                for (int j = 0; j < targetCount; j++) {
                    if (target[j] == null) {
                        continue;
                    }
                    if (source[i].instanceGuid != target[j].instanceGuid) {
                        continue;
                    }
                    isInList = true;
                    break;
                }
            }
            if (isInList) {
                continue;
            }
            RaiseConnectionEvent(source[i], connected);
        }
    }
}
