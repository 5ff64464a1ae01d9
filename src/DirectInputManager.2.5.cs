/*
 * Keeps the DirectInput joystick list in step with the attached devices. ProcessPendingDevices
 * starts a device-info job when devicesChanged is set and, once the job completes, compares its
 * instance GUIDs with the connected joysticks. Only a difference triggers RebuildJoysticks, which
 * initialises the new entries, gives them ids and reports connects and disconnects before swapping
 * connectedJoysticks and joystickCount. The swap, id assignment and per-frame polling all run
 * under syncLock. Ids are matched against the previous list first, then against assigner records,
 * and only then newly allocated.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;

internal partial class DirectInputManager : PlatformInputManager, IInputSource2 {

    #region Data Polling

    /// <summary>
    /// Rebuilds the joystick list from completed snapshots. A null list is treated as empty, which
    /// reports every current joystick as disconnected.
    /// </summary>
    private void RebuildJoysticks(List<DeviceSnapshot> availableJoysticks) {

        var newJoysticks = new List<JoystickEntry>();
        activeJoystickCount = 0;
        int availableCount = availableJoysticks == null ? 0 : availableJoysticks.Count;

        // Create joystick list
        JoystickEntry joystick;
        for(int i = 0; i < availableCount; i++) {
            // Snapshots that are null or not yet complete are skipped, and an entry that throws
            // during initialisation is dropped silently. One bad device therefore never stops the
            // rest.
            if(availableJoysticks[i] == null || !availableJoysticks[i].IsComplete) continue;
            try {
                joystick = availableJoysticks[i].Device;
                joystick.Initialize();
                if(joystick.IsBluetooth) activeJoystickCount++;
                newJoysticks.Add(joystick);
            } catch {}
        }

        // activeJoystickCount only counts Bluetooth entries, so pending changes are cleared
        // whenever no Bluetooth joystick is present.
        if(activeJoystickCount == 0) changePending.Clear();

        deviceLookup.SetLastState(activeJoystickCount);

        lock(syncLock) {
            var previousJoysticks = connectedJoysticks;
            int previousCount = joystickCount;
            int newJoystickCount = newJoysticks.Count;

            // Ids must be assigned before the info events and connection reports below, so that
            // listeners see each joystick's final ids.
            AssignControllerIds(previousCount, newJoystickCount, previousJoysticks, newJoysticks);

            for(int i = 0; i < newJoystickCount; i++) {
                if(_UpdateControllerInfoEvent != null) { // send a controller info update event
                    _UpdateControllerInfoEvent(
                        new UpdateControllerInfoEventArgs(newJoysticks[i])
                    );
                }
            }

            // Previous entries with no matching GUID in the new list are reported as disconnected.
            // The call below reports new entries with no match in the previous list as connected.
            SyncJoystickLists(previousJoysticks, newJoysticks, false);
            SyncJoystickLists(newJoysticks, previousJoysticks, true);
            NotifyRemovedJoysticks(newJoysticks, previousJoysticks);

            connectedJoysticks = newJoysticks;
            joystickCount = newJoysticks.Count;
        }
    }

    /// <summary>
    /// Reuses the data of a previous joystick for each new entry that still has no input manager id
    /// (negative). A previous entry is skipped if its rewired id is already used in the new list.
    /// </summary>
    private void AssignMatchingJoysticks(int newAssignCount, List<JoystickEntry> newJoysticks, int prevCount, List<JoystickEntry> prevJoysticks, ControllerAssigner.AssignmentMode assignMode) {
        JoystickEntry j;

        // None mode needs at least two matching values from CompareWith, while any other mode
        // accepts one. AssignControllerIds runs the stricter pass first.
        int m = assignMode == ControllerAssigner.AssignmentMode.None ? 2 : 1;

        for(int a = 0; a < newAssignCount; a++) {
            j = newJoysticks[a];
            if(j == null) continue;
            if(j.inputManagerId >= 0) continue;
            for(int x = 0; x < prevCount; x++) {
                JoystickEntry pj = prevJoysticks[x];
                if(pj == null
                   || ContainsRewiredId(newJoysticks, pj.rewiredId)
                   || j.CompareWith(pj) < m) { // Only assign match if pj has at least "m" matching values.
                    continue;
                }
                j.UpdateCachedJoystickData(pj);
                assigner.iBCNsDemUjXxsdUncpIJKESyOxt(j);
                // Only the first qualifying previous joystick is used for each new entry.
                break;
            }
        }
    }

    /// <summary>
    /// Restores ids from the assigner's stored records for entries still unassigned after matching.
    /// Records whose rewired id is already in use, or whose last input manager id is negative, are
    /// ignored.
    /// </summary>
    private void AssignUnassignedJoysticks(int newAssignCount, List<JoystickEntry> newJoysticks, ControllerAssigner.AssignmentMode assignMode) {
        JoystickEntry j;

        for(int i = 0; i < newAssignCount; i++) {
            j = newJoysticks[i];
            if(j == null) continue;
            if(j.inputManagerId >= 0) continue;

            ControllerAssigner.AssignmentRequest record = assigner.FindRecord(j, assignMode);
            if(record == null) continue;
            if(ContainsRewiredId(newJoysticks, record.RewiredId)) continue;

            int id = record.LastInputManagerId;
            if(id < 0) continue;
            // If the remembered id is taken, for example last id 1 while another entry holds 1,
            // the lowest free id is used instead. That id is written back to the record.
            if(!IsInputManagerIdFree(newJoysticks, id)) {
                id = GetNextInputManagerId(newJoysticks);
                record.LastInputManagerId = id;
            }

            j.inputManagerId = id;
            j.rewiredId = record.RewiredId;

            assigner.iBCNsDemUjXxsdUncpIJKESyOxt(j);
        }
    }

    /// <summary>
    /// Looks up a controller profile from the file-name part of the device path, lowercased with
    /// the invariant culture. It copies the Bluetooth flag and name onto the joystick and builds
    /// the search namespace from the profile and the joystick's key and names.
    /// </summary>
    private void ApplyControllerMapping(JoystickEntry joystick, DeviceDescriptor info, out string searchDeviceConfigFileRootNamespace) {
        // The out value stays empty when either argument is null, the path yields no name, no
        // profile is found, or the lookup throws.
        searchDeviceConfigFileRootNamespace = string.Empty;
        if(joystick == null || info == null) return;

        string guidStr = NameFormatter.GetFileName(info.DevicePath);
        if(string.IsNullOrEmpty(guidStr)) return;

        try {
            ControllerProfile ch = DeviceStateReader.XcjhhBGIoODRJvpzKCEOHBCiOpxp(guidStr.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if(ch == null) return;

            joystick.IsBluetooth = ch.IsBluetooth;
            joystick.BluetoothName = ch.BluetoothName;

            searchDeviceConfigFileRootNamespace = ProfileKeyBuilder.RkuzChbTTwsCNVPGBKVUVjKYTXP(ch, joystick.PidVidKey, joystick.ProductName, joystick.BluetoothName);

            ch.Dispose();
        } catch {}
    }

    /// <summary>
    /// Polls every connected joystick under syncLock, so the list cannot be swapped by
    /// RebuildJoysticks mid-loop.
    /// </summary>
    private void UpdateJoysticks() {

        lock(syncLock) {

            for(int i = 0; i < joystickCount; i++) {
                try {
                    if(connectedJoysticks[i] == null) continue;
                    if(!connectedJoysticks[i].XsWXKRdbOgLcVQKOvXgxQgugSCt()) continue;
                    // While forceUpdate is set, XInput devices are left out of this poll.
                    if(forceUpdate && connectedJoysticks[i].IsXInputDevice) continue;
                    connectedJoysticks[i].Update();
                } catch { }
            }
        }
    }

    /// <summary>
    /// The flag check runs before completion is tested, so a change raised while no job is busy
    /// starts a new job at once. A change raised while a job is busy is consumed without starting
    /// another.
    /// </summary>
    private void ProcessPendingDevices() {
        if(devicesChanged) ResetPendingDevices();
        if(deviceInfoCache.isBusy && deviceInfoCache.TryComplete()) {
            ApplyPendingDevices(deviceInfoCache.value);
        }
    }

    private void ResetPendingDevices() {
        devicesChanged = false;
        if(deviceInfoCache.isBusy) return;
        deviceInfoCache.Start();
    }

    /// <summary>
    /// Rebuilding happens only when the set of instance GUIDs differs. Reordered or repeated
    /// snapshots of the same devices cause no rebuild.
    /// </summary>
    private void ApplyPendingDevices(List<DeviceSnapshot> snapshots) {
        if(HasDeviceChanges(DeviceSnapshot.ToDeviceInstances(snapshots))) {
            RebuildJoysticks(snapshots);
        }
    }

    /// <summary>
    /// Returns true if any listed device is not connected, or any connected joystick is missing
    /// from the list. Null entries on either side are ignored.
    /// </summary>
    private bool HasDeviceChanges(IList<DeviceInstance> devices) {
        lock(syncLock) {
            for(int i = 0, count = devices.Count; i < count; i++) {
                if(devices[i] != null && !JoystickExistsWithGuid(devices[i].InstanceGuid)) return true;
            }
            for(int i = 0, count = connectedJoysticks.Count; i < count; i++) {
                if(connectedJoysticks[i] != null && !DeviceListContainsGuid(devices, connectedJoysticks[i].instanceGuid)) return true;
            }
        }
        return false;
    }

    private bool JoystickExistsWithGuid(Guid instanceGuid) {
        // syncLock may already be held here by HasDeviceChanges. C# locks are re-entrant, so the
        // nested lock does not block.
        lock(syncLock) {
            for(int i = 0, count = connectedJoysticks.Count; i < count; i++) {
                if(connectedJoysticks[i] == null) continue;
                if(connectedJoysticks[i].instanceGuid == instanceGuid) return true;
            }
        }
        return false;
    }

    private bool DeviceListContainsGuid(IList<DeviceInstance> devices, Guid instanceGuid) {
        for(int i = 0, count = devices.Count; i < count; i++) {
            if(devices[i] != null && devices[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// Records how many devices were returned in attachedDeviceCount. On failure it logs, sets the
    /// count to zero and returns a shared empty read-only list instead of throwing.
    /// </summary>
    private IList<DeviceInstance> FetchDevices() {
        try {
            IList<DeviceInstance> tmp = directInput.GetDevices(DeviceType.ZVJcirDPnNzvlBNXbKPZFlbApUJu, DeviceEnumFilter.dLYaQpDodDYROmEHErqAfftesNLT);
            attachedDeviceCount = tmp == null ? 0 : tmp.Count;
            return tmp;
        } catch {
            Logger.LogError("Error getting devices from Direct Input!");
            attachedDeviceCount = 0;
            return Rewired.Utils.EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDevices() {
        directInput.GetDevices();
    }

    /// <summary>
    /// Assigns input manager ids and rewired ids to new joysticks, reusing the ids of matching previous joysticks where possible.
    /// </summary>
    private void AssignControllerIds(int prevCount, int count, List<JoystickEntry> prevJoysticks, List<JoystickEntry> updatedJoysticks) {

        // Joysticks are put into one order for matching. They are sorted by a second comparer at
        // the end.
        if(count > 0) {
            updatedJoysticks.Sort(JoystickEntry.CJPrFoFMSNARmPjbDqaBGgNjoYe);
        }

        // Matching against the previous list is only possible when both lists are non-empty. The
        // unassigned pass below runs regardless.
        if(prevCount > 0 && count > 0) {
            AssignMatchingJoysticks(count, updatedJoysticks, prevCount, prevJoysticks, ControllerAssigner.AssignmentMode.None);
            AssignMatchingJoysticks(count, updatedJoysticks, prevCount, prevJoysticks, ControllerAssigner.AssignmentMode.TypeIdentifier);
        }

        AssignUnassignedJoysticks(count, updatedJoysticks, ControllerAssigner.AssignmentMode.None);
        AssignUnassignedJoysticks(count, updatedJoysticks, ControllerAssigner.AssignmentMode.TypeIdentifier);

        // Entries still without an id get the lowest free input manager id and a fresh rewired id.
        for(int i = 0; i < count; i++) {
            JoystickEntry refJ = updatedJoysticks[i];
            if(refJ == null) continue;
            if(refJ.inputManagerId >= 0) continue;
            refJ.inputManagerId = GetNextInputManagerId(updatedJoysticks);
            refJ.rewiredId = getNewJoystickId();

            assigner.iBCNsDemUjXxsdUncpIJKESyOxt(refJ);
        }

        updatedJoysticks.Sort(JoystickEntry.rRZfNFttQuMYdIYkYpzVlrHVcsG);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Clears the given input manager id from every joystick except the one at the skipped index
    /// </summary>
    private void ResetInputManagerIds(List<JoystickEntry> joysticks, int skipIndex, int inputManagerId) {
        // Sets matching ids to -1, the value the assignment passes treat as unassigned.
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            if(i == skipIndex || joysticks[i] == null) continue;
            if(joysticks[i].inputManagerId == inputManagerId) joysticks[i].inputManagerId = -1;
        }
    }

    private bool IsInputManagerIdFree(List<JoystickEntry> joysticks, int inputManagerId) {
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            if(joysticks[i] == null) continue;
            if(joysticks[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Determines the next free joystick index that is not in use
    /// </summary>
    /// <returns></returns>
    private int GetNextInputManagerId(List<JoystickEntry> list) {
        bool isTaken;
        int i = 0, j, count = list.Count;

        while(true) {
            isTaken = false;

            // Check loop for match
            for(j = 0; j < count; j++) {
                if(list[j] == null) continue;
                if(list[j].inputManagerId == i) {
                    isTaken = true; break;
                }
            }

            // If no match found, return
            if(!isTaken) return i;

            // Increment and loop again
            i++;
        }
    }

    private bool ContainsRewiredId(List<JoystickEntry> joysticks, int rewiredId) {
        // A null list contains nothing. Elements are not checked for null here.
        if(joysticks == null) return false;
        for(int i = 0, iCount = joysticks.Count; i < iCount; i++) {
            if(joysticks[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    #endregion

    #region Acquisition

    /// <summary>
    /// Reports a connection change for each joystick that has no joystick with the same instance GUID in the other list
    /// </summary>
    private void SyncJoystickLists(List<JoystickEntry> joysticks, List<JoystickEntry> otherJoysticks, bool connected) {
        if(joysticks == null) return;

        int count = joysticks.Count;
        int otherCount = otherJoysticks != null ? otherJoysticks.Count : 0;
        for(int i = 0; i < count; i++) {
            JoystickEntry joystick = joysticks[i];
            if(joystick == null) continue;
            bool found = false;
            if(otherJoysticks != null) {
                for(int j = 0; j < otherCount; j++) {
                    if(otherJoysticks[j] == null) continue;
                    if(joystick.instanceGuid != otherJoysticks[j].instanceGuid) continue;
                    found = true;
                    break;
                }
            }
            if(found) continue;
            OnConnectionChanged(joysticks[i], connected);
        }
    }

    #endregion
}
