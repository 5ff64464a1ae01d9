/*
 * Turns a freshly enumerated list of DirectInput game controllers into the manager's current
 * joystick list, keeping ids stable across refreshes. ProcessPendingChanges activates a gate after
 * a pending-change flag; once the gate completes, ProcessDeviceList compares instance GUIDs with
 * the current joysticks and, only on a difference, ProcessDevices rebuilds the list. Id assignment
 * runs in three stages: reuse state from the previous list, reuse ids remembered in the registry,
 * then hand out fresh ids. All reads and swaps of the shared joysticks list and joystickCount
 * happen under syncLock, and connection events are raised by diffing the old and new lists by
 * instance GUID.
 */
using System;
using System.Collections.Generic;
using Rewired;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickManager {
/*----------------------------------------------------------------------------*/
#region Private Methods (non-virtual)
    private void ProcessDevices(List<DirectInputDevice> devices) {
        JoystickDevice joystick;
        List<JoystickDevice> newJoysticks = new List<JoystickDevice>();
        // Counts the new joysticks flagged to use a fallback name; a zero count resets the change
        // notifier, and the count is handed to the connection monitor.
        changedCount = 0;

        var count = (devices != null) ? devices.Count : 0;
        for (int i = 0; i < count; i++) {
            // Null entries and devices that are not yet complete are left out of the new list.
            if (devices[i] == null || !devices[i].IsComplete) { continue; }
            try {
                joystick = devices[i].PlatformJoystick;
                joystick.Initialize2();
                if (joystick.useFallbackName) { changedCount++; }
                newJoysticks.Add(joystick);
            } catch (Exception) {
            }
        }

        if (changedCount == 0) {
            changeNotifier.Reset();
        }
        connectionMonitor.SetLastState(changedCount);

        // The new list is finished before it replaces joysticks, so UpdateJoysticks, which takes
        // the same lock, never sees a half-built list.
        lock (syncLock) {
            List<JoystickDevice> previousJoysticks = joysticks;
            int previousCount = joystickCount;
            int newCount = newJoysticks.Count;

            AssignJoystickIds(previousCount, newCount, previousJoysticks, newJoysticks);

            for (int i = 0; i < newCount; i++) {
                if (ReferenceEquals(_UpdateControllerInfoEvent, null)) { continue; }
                _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(newJoysticks[i]));
            }

            // The argument order picks the direction: previous joysticks missing from the new list
            // raise disconnects, then new joysticks missing from the previous list raise connects.
            RaiseConnectionEvents(previousJoysticks, newJoysticks, false);
            RaiseConnectionEvents(newJoysticks, previousJoysticks, true);
            SyncDevices(newJoysticks, previousJoysticks);

            joysticks = newJoysticks;
            joystickCount = newJoysticks.Count;
        }
    }

    void ApplyDeviceDetails(JoystickDevice joystick, DeviceDescriptor descriptor, out string blockReason) {
        // blockReason stays empty on every early return and when the query throws, so callers get
        // no block reason unless the details lookup succeeds.
        blockReason = string.Empty;
        if (joystick == null || descriptor == null) { return; }

        var hardwareId = DeviceEventConverter.GetHardwareId(descriptor.DevicePath);
        if (string.IsNullOrEmpty(hardwareId)) { return; }

        try {
            // The hardware id is lowercased with the invariant culture, so the lookup key does not
            // depend on the machine's locale.
            var details = DirectInputApi.QueryDeviceDetails(hardwareId.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if (details == null) {
                return;
            }

            joystick.useFallbackName = details.UseFallbackName;
            joystick.alternateName = details.Name;
            blockReason = DeviceBlocklist.GetBlockReason(details, joystick.hardwareGuidSeed, joystick.fallbackName, joystick.alternateName);

            details.Dispose();
        } catch (Exception) {
        }
    }

    void UpdateJoysticks() {
        JoystickDevice joystick;

        // Iterates up to joystickCount under the lock that ProcessDevices uses to swap the list,
        // so the count and list always match.
        lock (syncLock) {
            for (int i = 0; i < joystickCount; i++) {
                try {
                    joystick = joysticks[i];
                    if (ReferenceEquals(joystick, null)) { continue; }
                    if (!joystick.TryStart()) { continue; }
                    // With polling enabled, hidden joysticks are skipped; an exception from one
                    // joystick is caught so the remaining joysticks still update.
                    if (pollingEnabled && joystick.isHidden) { continue; }
                    joystick.Update();
                } catch {
                }
            }
        }
    }

#region DeviceConnectedListeners
    System.Collections.Generic.IList<DeviceInstance> GetDirectInputDevices() {
        try {
            var devices = directInput.GetDevices(DeviceClass.GameControl, DeviceQuery.AttachedOnly);
            deviceCount2 = (devices != null) ? devices.Count : 0;
            return devices;
        }
        catch {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");

            deviceCount2 = 0;
            return Rewired.Utils.EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT;
        }
    }

    void RefreshDevices() {
        directInput.GetDevices();
    }

    /// <summary>
    /// Steps run in a fixed order: sort by button index, restore ids from the previous list,
    /// restore ids from the registry, give the rest fresh ids, then re-sort by axis index. Later
    /// steps only touch joysticks whose inputManagerId is still negative.
    /// </summary>
    void AssignJoystickIds(int previousCount, int count, List<JoystickDevice> previousJoysticks, List<JoystickDevice> currentJoysticks) {
        JoystickDevice joystick;
        bool hasPrevious;

        if (count > 0) {
            currentJoysticks.Sort(new Comparison<JoystickDevice>(JoystickDevice.CompareByButtonIndex));
        }

        hasPrevious = previousCount > 0 && count > 0;
        if (hasPrevious) {
            AssignRewiredIds(count, currentJoysticks, previousCount, previousJoysticks, DeviceRegistry.AssignmentMode.Instance);
        }
        AssignInputManagerIds(count, currentJoysticks, DeviceRegistry.AssignmentMode.Instance);

        for (int i = 0; i < count; i++) {
            joystick = currentJoysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) { continue; }

            // Each fresh id is the lowest free one, so a joystick assigned here is seen as taken
            // by the next iteration's search.
            joystick.inputManagerId = FindFreeInputManagerId(currentJoysticks);
            joystick.rewiredId = newJoystickIdProvider();
            joystickRegistry.AddOrUpdate(joystick);
        }

        currentJoysticks.Sort(new Comparison<JoystickDevice>(JoystickDevice.CompareByAxisIndex));
    }

    bool IsInputManagerIdAvailable(List<JoystickDevice> list, int id) {
        int count = list.Count;
        int index = 0;
        while (index < count) {
            if (list[index] != null && list[index].inputManagerId == id) { return false; }
            index++;
        }

        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id not held by any entry in the list; with ids 0, 1 and 3
    /// in use it returns 2. It rescans the whole list for each candidate.
    /// </summary>
    int FindFreeInputManagerId(List<JoystickDevice> list) {
        var id = 0;
        while (true) {
            var taken = false;
            var count = list.Count;
            for (int i = 0; i < count; i++) {
                if (list[i] != null && list[i].inputManagerId == id) { taken = true; break; }
            }

            if (!taken) { return id; }
            id++;
        }
    }

    bool ContainsRewiredId(List<JoystickDevice> list, int rewiredId) {
        if (list != null) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].rewiredId == rewiredId)
                    return true;
            }
        }
        return false;
    }

    void AssignRewiredIds(int count, List<JoystickDevice> currentJoysticks, int previousCount, List<JoystickDevice> previousJoysticks, DeviceRegistry.AssignmentMode mode) {
        JoystickDevice joystick;
        JoystickDevice previous;
        int minScore;

        // The default assignment mode demands a match score of at least 2 from a previous
        // joystick; any other mode accepts 1.
        minScore = mode == default(DeviceRegistry.AssignmentMode) ? 2 : 1;

        for (int i = 0; i < count; i++) {
            joystick = currentJoysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) { continue; }

            for (int j = 0; j < previousCount; j++) {
                previous = previousJoysticks[j];
                if (previous == null) { continue; }
                // A previous joystick is skipped when its rewiredId already appears in the current
                // list or its match score is below the threshold; the first remaining one has its
                // state copied over.
                if (ContainsRewiredId(currentJoysticks, previous.rewiredId) || joystick.GetMatchScore(previous) < minScore) { continue; }

                joystick.CopyStateFrom(previous);
                joystickRegistry.AddOrUpdate(joystick);
                break;
            }
        }
    }

    void AssignInputManagerIds(int count, List<JoystickDevice> currentJoysticks, DeviceRegistry.AssignmentMode mode) {
        DeviceRegistry.DeviceEntry entry;
        JoystickDevice joystick;
        int id;

        for (int i = 0; i < count; i++) {
            joystick = currentJoysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }

            entry = null;
            // Takes the first registry match whose rewiredId is not already in use by the current
            // list and which remembers a non-negative input manager id.
            foreach (var candidate in joystickRegistry.FindMatches(joystick, mode)) {
                if (!ContainsRewiredId(currentJoysticks, candidate.RewiredId) && candidate.LastInputManagerId >= 0) {
                    entry = candidate;
                    break;
                }
            }
            if (entry == null) { continue; }

            id = entry.LastInputManagerId;
            // If another current joystick already holds the remembered id, the lowest free id is
            // used instead and written back to the registry entry.
            if (!IsInputManagerIdAvailable(currentJoysticks, id)) {
                id = FindFreeInputManagerId(currentJoysticks);
                entry.LastInputManagerId = id;
            }

            joystick.inputManagerId = id;
            joystick.rewiredId = entry.RewiredId;
            joystickRegistry.AddOrUpdate(joystick);
        }
    }

    void ProcessPendingChanges() {
        // The pending flag only activates the gate; the device list is processed later, once the
        // gate reports completion.
        if (deviceChangePending) {
            ClearPendingUpdate();
        }

        if (joystickListGate.IsActive && joystickListGate.TryComplete()) {
            ProcessDeviceList(joystickListGate.Value);
        }
    }

    void ClearPendingUpdate() {
        deviceChangePending = false;
        // Activating is skipped while the gate is already active, so repeated change notices
        // collapse into one pending refresh.
        if (joystickListGate.IsActive) { return; }

        joystickListGate.Activate();
    }

    void ProcessDeviceList(List<DirectInputDevice> devices) {
        if (HasDeviceListChanged(DirectInputDevice.CollectDeviceInstances(devices))) {
            ProcessDevices(devices);
        }
    }

    /// <summary>
    /// Returns true if any enumerated device's instance GUID is missing from the current joysticks,
    /// or any joystick's GUID is missing from the devices; null entries on either side are ignored.
    /// ContainsJoystickGuid takes syncLock again on the same thread, which the C# lock allows.
    /// </summary>
    bool HasDeviceListChanged(System.Collections.Generic.IList<DeviceInstance> devices) {
        int deviceCount, p, count, m;
        lock (syncLock) {
            for (deviceCount = devices.Count, p = 0; p < deviceCount; p++) {
                if (devices[p] == null || ContainsJoystickGuid(devices[p].InstanceGuid)) { continue; }
                return true;
            }

            for (count = joysticks.Count, m = 0; m < count; m++) {
                if (joysticks[m] == null || ContainsDeviceGuid(devices, joysticks[m].instanceGuid)) { continue; }
                return true;
            }
        }
        return false;
    }

    bool ContainsJoystickGuid(System.Guid guid) {
        int k = 0;
        int count;
        lock (syncLock) {
            count = joysticks.Count;
            while (k < count) {
                if (joysticks[k] != null && joysticks[k].instanceGuid == guid) {
                    return true;
                }
                k++;
            }
        }
        return false;
    }

    bool ContainsDeviceGuid(System.Collections.Generic.IList<DeviceInstance> devices, System.Guid guid) {
        for (int count = devices.Count, c = 0; c < count; c++) {
            if (devices[c] != null && devices[c].InstanceGuid == guid) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raises an event for every non-null joystick in source whose instance GUID matches no
    /// joystick in other; a null other means every source joystick raises one.
    /// </summary>
    void RaiseConnectionEvents(List<JoystickDevice> source, List<JoystickDevice> other, bool connected) {
        int sourceCount, otherCount;
        JoystickDevice joystick;
        JoystickDevice otherJoystick;
        bool found;
        if (source == null) { return; }

        sourceCount = source.Count;
        otherCount = (other != null) ? other.Count : 0;

        for (int j = 0; j < sourceCount; j++) {
            joystick = source[j];
            if (joystick == null) { continue; }

            found = false;
            if (other != null) {
                for (int c = 0; c < otherCount; c++) {
                    otherJoystick = other[c];
                    if (otherJoystick == null) { continue; }
                    if (joystick.instanceGuid == otherJoystick.instanceGuid) {
                        found = true;
                        break;
                    }
                }
            }

            if (found) { continue; }
            RaiseDeviceEvent(source[j], connected);
        }
    }

    void RaiseDeviceEvent(JoystickDevice joystick, bool connected) {
        // A connect passes the bridged controller form of the joystick and a disconnect passes
        // disconnect event args; with no subscriber, nothing is raised.
        if (connected) {
            if (ReferenceEquals(_DeviceConnectedEvent, null)) { return; }
            _DeviceConnectedEvent(joystick.ToBridgedController());
        } else {
            if (ReferenceEquals(_DeviceDisconnectedEvent, null)) { return; }
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }
#endregion
#endregion
}
