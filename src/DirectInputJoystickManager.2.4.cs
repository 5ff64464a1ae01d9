/*
 * Keeps a list of DirectInput joysticks in step with the attached devices. PollDeviceChanges
 * starts an enumeration when a change is pending, and once the enumeration gate finishes it
 * compares the resulting instance GUIDs with the current joysticks. If they differ,
 * RebuildJoysticks initializes the new entries and assigns ids, reusing ids from the previous list
 * first, then from assignment history, then fresh ones. It then raises info and connect/disconnect
 * notifications and swaps in the new list. The joysticks list and deviceCountValue are read and
 * replaced under syncLock, which UpdateJoysticks also takes while polling active entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IPlatformInputSource {
    /// <summary>
    /// Null or incomplete records are skipped, and a joystick whose Initialize2 throws is left out
    /// of the new list. A null or empty record list therefore yields an empty list, so every
    /// previous joystick is reported as removed.
    /// </summary>
    private void RebuildJoysticks(List<DeviceRecord> records) {
        var list = new List<JoystickEntry>();
        connectedCount = 0;
        var count = records != null ? records.Count : 0;
        for (var i = 0; i < count; i++) {
            if (records[i] == null || !records[i].HasJoystickAndDevice) {
                continue;
            }
            try {
                var joystick = records[i].Joystick;
                joystick.Initialize2();
                if (joystick.hasCustomName) {
                    // connectedCount counts only entries with hasCustomName, not every entry
                    // added, and is what gets stamped on countListener below.
                    connectedCount++;
                }

                list.Add(joystick);
            } catch (Exception) {
            }
        }
        if (connectedCount == 0) {
            deferredRebuild.Reset();
        }
        countListener.SetLastStamp(connectedCount);
        lock (syncLock) {
            var previous = joysticks;
            var previousCount = deviceCountValue;
            var newCount = list.Count;
            // Ids are assigned and the list is sorted before the info events fire, so handlers see
            // final ids in priority order.
            AssignIds(previousCount, newCount, previous, list);
            for (var j = 0; j < newCount; j++) {
                if (_UpdateControllerInfoEvent != null) {
                    _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(list[j]));
                }
            }
            // The first call reports previous entries whose GUID is absent from the new list
            // (added = false), and the second reports new entries absent from the previous list
            // (added = true). A device present in both lists, matched by instanceGuid, gets no
            // notification.
            NotifyMissingJoysticks(previous, list, false);
            NotifyMissingJoysticks(list, previous, true);
            SyncJoysticks(list, previous);
            // The list and its count are replaced together inside the lock, so UpdateJoysticks
            // never iterates a list whose count disagrees with deviceCountValue.
            joysticks = list;
            deviceCountValue = list.Count;
        }
    }

    /// <summary>
    /// mappingName stays empty on every early return and on any exception. hasCustomName and
    /// customName are only changed when a mapping file loads.
    /// </summary>
    private void ApplyMappingFile(JoystickEntry joystick, DeviceProperties properties, out string mappingName) {
        mappingName = string.Empty;
        if (joystick == null || properties == null) {
            return;
        }
        var devicePath = DevicePathHelper.GetDevicePath(properties.InterfacePath);
        if (string.IsNullOrEmpty(devicePath)) {
            return;
        }
        try {
            // Lowercasing with the invariant culture keeps the lookup key the same whatever the
            // current culture is.
            var mappingFile = ControllerMappingLoader.Load(devicePath.ToLower(CultureInfo.InvariantCulture));
            if (mappingFile == null) {
                return;
            }
            // This is the flag RebuildJoysticks counts into connectedCount.
            joystick.hasCustomName = mappingFile.HasCustomName;
            joystick.customName = mappingFile.CustomName;
            mappingName = MappingInterpreter.GetMappingName(mappingFile, joystick.devicePathId, joystick.fallbackName, joystick.customName);
            mappingFile.Dispose();
        } catch (Exception) {
        }
    }

    private void UpdateJoysticks() {
        lock (syncLock) {
            // Iterates up to deviceCountValue, which RebuildJoysticks sets to joysticks.Count in
            // the same locked block as the list.
            for (var i = 0; i < deviceCountValue; i++) {
                try {
                    var joystick = joysticks[i];
                    if (joystick != null && joystick.IsActive()) {
                        // When skipUnchangedUpdates is true, virtual joysticks are not updated. An
                        // exception from one joystick is swallowed so the rest still update.
                        if (!skipUnchangedUpdates || !joystick.isVirtual) {
                            joystick.Update();
                        }
                    }
                } catch {
                }
            }
        }
    }

    /// <summary>
    /// On failure the error is logged, deviceCount2 is set to 0 and a shared empty read-only list
    /// is returned instead of throwing.
    /// </summary>
    private IList<ControllerConfig> GetDirectInputDevices() {
        try {
            var devices = directInput.GetDevices(PlatformConfig.GameControl, PlatformKind.AttachedOnly);
            deviceCount2 = devices != null ? devices.Count : 0;
            return devices;
        } catch {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            deviceCount2 = 0;
            return Rewired.Utils.EmptyObjects<ControllerConfig>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDevices() {
        directInput.GetDevices();
    }

    /// <summary>
    /// Runs three passes over entries whose inputManagerId is negative, which the code treats as
    /// unassigned. First it matches against the previous list, only when both lists are non-empty.
    /// Next it matches against assignment history. Last, every still-unassigned entry gets the
    /// lowest free inputManagerId and a new rewiredId. On return the list is in priority order, not
    /// index order.
    /// </summary>
    private void AssignIds(int previousCount, int count, List<JoystickEntry> previous, List<JoystickEntry> current) {
        if (count > 0) {
            current.Sort(JoystickEntry.CompareByIndex);
        }
        bool flag = previousCount > 0 && count > 0;
        if (flag) {
            AssignFromPreviousJoysticks(count, current, previousCount, previous, AssignmentStrategy.AssignmentPolicy.ByInstanceGuid);
        }
        AssignFromHistory(count, current, AssignmentStrategy.AssignmentPolicy.ByInstanceGuid);
        for (var j = 0; j < count; j++) {
            var joystick = current[j];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }

            joystick.inputManagerId = GetNextFreeInputManagerId(current);
            joystick.rewiredId = getNewJoystickId();
            assignmentStrategy.AddOrUpdate(joystick);
        }
        current.Sort(JoystickEntry.CompareByPriority);
    }

    /// <summary>
    /// Every entry other than the one at skipIndex that holds inputManagerId is reset to -1, the
    /// unassigned marker the other methods look for.
    /// </summary>
    private void ClearInputManagerIdConflicts(List<JoystickEntry> list, int skipIndex, int inputManagerId) {
        var num = list.Count;
        for (var i = 0; i < num; i++) {
            if (i != skipIndex && list[i] != null && list[i].inputManagerId == inputManagerId) {
                list[i].inputManagerId = -1;
            }
        }
    }

    private bool IsInputManagerIdFree(List<JoystickEntry> list, int inputManagerId) {
        var num = list.Count;
        for (var i = 0; i < num; i++) {
            if (list[i] != null && list[i].inputManagerId == inputManagerId) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id not held by any entry, rescanning the list per
    /// candidate. For example, with ids {0, 1, 3} it returns 2, and with an empty list it returns
    /// 0.
    /// </summary>
    private int GetNextFreeInputManagerId(List<JoystickEntry> list) {
        var id = 0;
        while (true) {
            var flag = false;
            var num = list.Count;
            for (var i = 0; i < num; i++) {
                if (list[i] != null && list[i].inputManagerId == id) {
                    flag = true;
                    break;
                }
            }
            if (!flag) {
                break;
            }
            id++;
        }
        return id;
    }

    private bool ContainsRewiredId(List<JoystickEntry> list, int rewiredId) {
        if ((object)list == null) {
            return false;
        }
        for (var i = 0; i < list.Count; i++) {
            // Entries are dereferenced without a null check, so callers pass lists without null
            // entries.
            if (list[i].rewiredId == rewiredId) {
                return true;
            }
        }
        return false;
    }

    private void AssignFromPreviousJoysticks(int count, List<JoystickEntry> current, int previousCount, List<JoystickEntry> previous, AssignmentStrategy.AssignmentPolicy policy) {
        // With ByInstanceGuid a CompareIdentity score of at least 2 is required, and with any
        // other policy 1 is enough.
        var threshold = (policy == AssignmentStrategy.AssignmentPolicy.ByInstanceGuid) ? 2 : 1;
        for (var i = 0; i < count; i++) {
            var joystick = current[i];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            for (var j = 0; j < previousCount; j++) {
                var previousJoystick = previous[j];
                // A previous entry is passed over when its rewiredId already appears in the
                // current list.
                if (previousJoystick == null || ContainsRewiredId(current, previousJoystick.rewiredId) || joystick.CompareIdentity(previousJoystick) < threshold) {
                    continue;
                }
                joystick.CopyStateFrom(previousJoystick);
                assignmentStrategy.AddOrUpdate(joystick);
            }
        }
    }

    /// <summary>
    /// For each unassigned entry, takes the first history candidate whose rewiredId is unused in
    /// the list and whose LastInputManagerId is non-negative.
    /// </summary>
    private void AssignFromHistory(int count, List<JoystickEntry> list, AssignmentStrategy.AssignmentPolicy policy) {
        for (var i = 0; i < count; i++) {
            var joystick = list[i];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            AssignmentStrategy.AssignmentCandidate candidate = null;
            foreach (var item in assignmentStrategy.EnumerateMatching(joystick, policy)) {
                if (!ContainsRewiredId(list, item.RewiredId) && item.LastInputManagerId >= 0) {
                    candidate = item;
                    break;
                }
            }
            if (candidate == null) {
                continue;
            }
            var inputManagerId = candidate.LastInputManagerId;
            // If the remembered slot is taken, the next free one is used and written back to the
            // candidate. For example, LastInputManagerId 1 with ids {0, 1} in use gives 2.
            if (!IsInputManagerIdFree(list, inputManagerId)) {
                inputManagerId = GetNextFreeInputManagerId(list);
                candidate.LastInputManagerId = inputManagerId;
            }
            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = candidate.RewiredId;
            assignmentStrategy.AddOrUpdate(joystick);
        }
    }

    /// <summary>
    /// Meant to be called repeatedly. The results of an enumeration are processed on whichever call
    /// first sees TryFinish succeed, which may be this one or a later one.
    /// </summary>
    private void PollDeviceChanges() {
        if (deviceChangePending) {
            BeginDeviceEnumeration();
        }
        if (deviceEnumerationGate.IsStarted && deviceEnumerationGate.TryFinish()) {
            ProcessDeviceRecords(deviceEnumerationGate.Result);
        }
    }

    private void BeginDeviceEnumeration() {
        // The pending flag is cleared even when an enumeration is already running, in which case
        // no new one is started.
        deviceChangePending = false;
        if (deviceEnumerationGate.IsStarted) {
            return;
        }
        deviceEnumerationGate.Start();
    }

    private void ProcessDeviceRecords(List<DeviceRecord> records) {
        if (HasDeviceListChanged(DeviceRecord.GetDeviceInstances(records))) {
            RebuildJoysticks(records);
        }
    }

    /// <summary>
    /// Returns true if any device GUID is missing from the joysticks, or any joystick GUID is
    /// missing from the devices. The same GUIDs in a different order count as unchanged.
    /// ContainsInstanceGuid locks syncLock again, which works because C# locks are reentrant on the
    /// same thread.
    /// </summary>
    private bool HasDeviceListChanged(IList<ControllerConfig> devices) {
        lock (syncLock) {
            var count = devices.Count;
            for (var i = 0; i < count; i++) {
                if (devices[i] != null && !this.ContainsInstanceGuid(devices[i].InstanceGuid)) {
                    return true;
                }
            }
            var count2 = joysticks.Count;
            for (var j = 0; j < count2; j++) {
                if (joysticks[j] != null && !ContainsDevice(devices, joysticks[j].instanceGuid)) {
                    return true;
                }
            }
        }
        return false;
    }

    private bool ContainsInstanceGuid(Guid instanceGuid) {
        var result = false;
        lock (syncLock) {
            var count = joysticks.Count;
            for (var i = 0; i < count; i++) {
                if (joysticks[i] != null && joysticks[i].instanceGuid == instanceGuid) {
                    result = true;
                    break;
                }
            }
        }
        return result;
    }

    private bool ContainsDevice(IList<ControllerConfig> devices, Guid instanceGuid) {
        var count = devices.Count;
        for (var i = 0; i < count; i++) {
            if (devices[i] != null && devices[i].InstanceGuid == instanceGuid) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null other list is treated as empty, so every non-null source entry is reported.
    /// </summary>
    private void NotifyMissingJoysticks(List<JoystickEntry> source, List<JoystickEntry> other, bool added) {
        int num, num2;
        if (source == null) {
            return;
        }
        num = ((source != null) ? source.Count : 0);
        num2 = ((other != null) ? other.Count : 0);
        for (var i = 0; i < num; i++) {
            var joystick = source[i];
            if (joystick == null) {
                continue;
            }

            var flag = false;
            if (other != null) {
                for (var j = 0; j < num2; j++) {
                    var otherJoystick = other[j];
                    if (otherJoystick != null && joystick.instanceGuid == otherJoystick.instanceGuid) {
                        flag = true;
                        break;
                    }
                }
            }
            if (flag) {
                continue;
            }

            this.NotifyDeviceChange(source[i], added);
        }
    }
}
