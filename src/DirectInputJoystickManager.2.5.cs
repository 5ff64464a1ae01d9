/*
 * Reconciles the attached DirectInput game controllers with the manager's current joystick list. A
 * pending device list is acquired and compared with the current joysticks by instance GUID. Only
 * when the two differ are handlers initialized, given ids and swapped in under syncLock. Ids come
 * first from matching previous joysticks, then from the identity store held by eventRaiser, then
 * from the lowest free number, with strict matching tried before relaxed in each source.
 * Connection events come from the difference between the old and new lists, and UpdateJoystickData
 * polls the current list under the same lock.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;

internal partial class DirectInputJoystickManager : PlatformInputManager, IHidInputHost {

    #region Private Methods

    /// <summary>
    /// Builds the new joystick list outside the lock, then swaps it in under syncLock. A handler
    /// whose Initialize throws is left out of the list. connectedCount is reset here and counts
    /// only handlers with useProductName set, not every added handler.
    /// </summary>
    private void OnControllersChanged(List<JoystickDevice> sources) {

        var addedJoysticks = new List<HardwareJoystickHandler>();
        connectedCount = 0;

        var count = sources != null ? sources.Count : 0;
        for(int i = 0; i < count; i++) {
            var source = sources[i];
            if(source == null || !source.isValid) continue;

            try { // don't add device if there is an error creating it
                var joystick = source.handler;
                joystick.Initialize();
                if(joystick.useProductName) connectedCount++;
                addedJoysticks.Add(joystick);
            } catch(System.Exception) {
            }
        }

        if(connectedCount == 0) joystickCountChanged.Clear();
        deviceDetector.SetConnectedCount(connectedCount);

        lock(syncLock) {
            var previousJoysticks = joysticks;
            int previousCount = joystickCount;
            int newCount = addedJoysticks.Count;
            // Sorts addedJoysticks into priority order and gives each one its ids, so the update
            // events below already carry final ids.
            AssignInputManagerJoystickIds(previousCount, newCount, previousJoysticks, addedJoysticks);

            for(int i = 0; i < newCount; i++) {
                if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)addedJoysticks[i]));
            }

            // Disconnects are raised first, for old joysticks whose GUID is absent from the new
            // list, and then connects for new GUIDs. Both calls run before joysticks is replaced.
            RaiseConnectionEvents(previousJoysticks, addedJoysticks, false);
            RaiseConnectionEvents(addedJoysticks, previousJoysticks, true);
            ReleaseUnlistedJoysticks(addedJoysticks, previousJoysticks);
            joysticks = addedJoysticks;
            joystickCount = addedJoysticks.Count;
        }
    }

    /// <summary>
    /// Looks up the HID path for the mapped device and reads its product name into the handler.
    /// name stays empty when either argument is null, no HID path exists, the device cannot be
    /// opened, or any step throws.
    /// </summary>
    private void ReadHidDeviceInfo(HardwareJoystickHandler joystick, DeviceMappingInfo mappingInfo, out string name) {
        name = string.Empty;
        if(joystick == null || mappingInfo == null) return;

        string hidPath = HidPathConverter.GetHidPath(mappingInfo.devicePath);
        if(string.IsNullOrEmpty(hidPath)) return;

        try {
            // The path is lowercased with the invariant culture, so the result does not depend on
            // the current locale.
            HidDevice hidDevice = HidDeviceOpener.Open(hidPath.ToLower(CultureInfo.InvariantCulture));
            if(hidDevice == null) return;
            joystick.useProductName = hidDevice.hasProductName;
            joystick.productName = hidDevice.productName;
            name = JoystickNameResolver.GetName(hidDevice, joystick.identityGuid, joystick.fallbackName, joystick.productName);
            hidDevice.Dispose();
        } catch(System.Exception) {
        }
    }

    /// <summary>
    /// Polls every joystick under syncLock, so OnControllersChanged cannot swap the list mid-pass.
    /// A joystick is skipped when it is null, when TryConnect returns false, or when updates are
    /// suspended and it is mapped. An exception from one joystick is swallowed, so the rest still
    /// update.
    /// </summary>
    private void UpdateJoystickData() {
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                try {
                    var joystick = joysticks[i];
                    if(joystick == null || !joystick.TryConnect() || (suspended && joystick.isMapped)) continue;
                    joystick.Update();
                } catch {
                }
            }
        }
    }

    /// <summary>
    /// Returns the attached game-control devices and records their count. On any error it logs,
    /// sets the count to zero and returns an empty read-only list instead of throwing.
    /// </summary>
    private IList<IDirectInputDevice> QueryConnectedJoysticks() {
        try {
            var list = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
            directInputDeviceCount = list != null ? list.Count : 0;
            return list;
        } catch {
            Logger.LogError("Error getting devices from Direct Input!");
            directInputDeviceCount = 0;
            return EmptyObjects<IDirectInputDevice>.EmptyReadOnlyIListT;
        }
    }

    private void PickUpControllerChanges() {
        directInput.GetDevices();
    }

    #region Joystick IDs

    /// <summary>
    /// Joysticks are sorted by rank first, so earlier-ranked joysticks claim ids first in every
    /// pass. Each pass touches only joysticks whose inputManagerId is still negative, so an id set
    /// by an earlier pass is kept. Matching against previous joysticks runs only when both lists
    /// are non-empty. The list ends re-sorted by priority.
    /// </summary>
    private void AssignInputManagerJoystickIds(int previousCount, int newCount, List<HardwareJoystickHandler> previousJoysticks, List<HardwareJoystickHandler> connectedJoysticks) {

        if(newCount > 0) connectedJoysticks.Sort(HardwareJoystickHandler.CompareByRank);

        bool hasPrevious = previousCount > 0 && newCount > 0;
        if(hasPrevious) {
            AssignIdsFromPrevious(newCount, connectedJoysticks, previousCount, previousJoysticks, JoystickIdentityStore.MatchMode.Strict);
            AssignIdsFromPrevious(newCount, connectedJoysticks, previousCount, previousJoysticks, JoystickIdentityStore.MatchMode.Relaxed);
        }

        AssignIdsFromStore(newCount, connectedJoysticks, JoystickIdentityStore.MatchMode.Strict);
        AssignIdsFromStore(newCount, connectedJoysticks, JoystickIdentityStore.MatchMode.Relaxed);

        for(int i = 0; i < newCount; i++) {
            var joystick = connectedJoysticks[i];
            if(joystick == null) continue;
            if(joystick.inputManagerId >= 0) continue; // already has an id
            // Example: if the list already holds ids 0 and 2, this returns 1. The joystick is then
            // written to the store, so a later reconnect can find it there.
            joystick.inputManagerId = GetAvailableJoystickDeviceId(connectedJoysticks);
            joystick.rewiredId = nextRewiredIdProvider();
            eventRaiser.Store(joystick);
        }

        connectedJoysticks.Sort(HardwareJoystickHandler.CompareByPriority);
    }

    /// <summary>
    /// Sets inputManagerId to -1 on every non-null entry that shares the given id, except the one
    /// at skipIndex, so only that entry keeps the id.
    /// </summary>
    private void ClearDuplicateInputManagerIds(List<HardwareJoystickHandler> list, int skipIndex, int inputManagerId) {
        int count = list.Count;
        for(int i = 0; i < count; i++) {
            if(i == skipIndex) continue;
            if(list[i] == null || list[i].inputManagerId != inputManagerId) continue;
            list[i].inputManagerId = -1;
        }
    }

    /// <summary>
    /// Returns false when any non-null entry already holds the id, and true for an empty list.
    /// </summary>
    private bool IsInputManagerIdAvailable(List<HardwareJoystickHandler> list, int inputManagerId) {
        int count = list.Count;
        for(int i = 0; i < count; i++) {
            if(list[i] != null && list[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Counts up from 0 and returns the first id that no non-null entry holds. With n entries the
    /// answer is at most n, so the loop ends. Each candidate costs a full pass over the list.
    /// </summary>
    private int GetAvailableJoystickDeviceId(List<HardwareJoystickHandler> connectedDevices) {
        int SysId = 0;

        while(true) {
            bool found = false;
            for(int i = 0; i < connectedDevices.Count; i++) {
                if(connectedDevices[i] == null || connectedDevices[i].inputManagerId != SysId) continue;
                found = true;
                break;
            }
            if(!found) return SysId;
            SysId++;
        }
    }

    /// <summary>
    /// Returns false for a null list, and otherwise compares rewiredId on each entry.
    /// </summary>
    private bool IsRewiredIdInUse(List<HardwareJoystickHandler> list, int devId) {
        if(list == null) return false;
        for(int i = 0; i < list.Count; i++) {
            if(list[i].rewiredId == devId) return true;
        }
        return false;
    }

    /// <summary>
    /// Strict mode needs a GetMatchLevel of at least 2, and relaxed mode at least 1. For each
    /// joystick still without an id, the first previous joystick that meets the level is copied in
    /// and stored, but only when its rewiredId is not already held by any joystick in the new list.
    /// </summary>
    private void AssignIdsFromPrevious(int count, List<HardwareJoystickHandler> connectedJoysticks, int previousCount, List<HardwareJoystickHandler> previousJoysticks, JoystickIdentityStore.MatchMode mode) {
        int requiredMatchLevel = mode == JoystickIdentityStore.MatchMode.Strict ? 2 : 1;
        for(int i = 0; i < count; i++) {
            var joystick = connectedJoysticks[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            for(int j = 0; j < previousCount; j++) {
                var previous = previousJoysticks[j];
                if(previous == null) continue;
                if(!IsRewiredIdInUse(connectedJoysticks, previous.rewiredId) && joystick.GetMatchLevel(previous) >= requiredMatchLevel) {
                    joystick.CopyFrom(previous);
                    eventRaiser.Store(joystick);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Gives unassigned joysticks their ids from the identity store. An entry is skipped when none
    /// is found, when its rewiredId is already held in the new list, or when its stored
    /// inputManagerId is negative. If another joystick holds the stored id, the lowest free id is
    /// used and written back to the entry. Example: the entry holds 0, 0 is taken and 1 is free, so
    /// both the joystick and the entry get 1.
    /// </summary>
    private void AssignIdsFromStore(int count, List<HardwareJoystickHandler> connectedJoysticks, JoystickIdentityStore.MatchMode mode) {
        for(int i = 0; i < count; i++) {
            var joystick = connectedJoysticks[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;

            var entry = eventRaiser.Find(joystick, mode);
            if(entry == null || IsRewiredIdInUse(connectedJoysticks, entry.rewiredId)) continue;

            int inputManagerId = entry.inputManagerId;
            if(inputManagerId < 0) continue;
            if(!IsInputManagerIdAvailable(connectedJoysticks, inputManagerId)) {
                inputManagerId = GetAvailableJoystickDeviceId(connectedJoysticks);
                entry.inputManagerId = inputManagerId;
            }

            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = entry.rewiredId;
            eventRaiser.Store(joystick);
        }
    }

    #endregion

    /// <summary>
    /// Clears the change state when devicesChanged is set. Then it processes the pending list only
    /// if one is pending and TryAcquire succeeds.
    /// </summary>
    private void ProcessPendingDeviceChanges() {
        if(devicesChanged) ResetDeviceChangeState();
        if(!pendingDeviceLists.isPending) return;
        if(!pendingDeviceLists.TryAcquire()) return;
        ProcessDeviceList(pendingDeviceLists.value);
    }

    /// <summary>
    /// A list that is still pending survives the reset, and only a non-pending one is discarded.
    /// </summary>
    private void ResetDeviceChangeState() {
        devicesChanged = false;
        if(pendingDeviceLists.isPending) return;
        pendingDeviceLists.Discard();
    }

    /// <summary>
    /// The full rebuild runs only when the device list differs from the current joysticks by
    /// instance GUID.
    /// </summary>
    private void ProcessDeviceList(List<JoystickDevice> devices) {
        if(hasPendingConnectedDevices(JoystickDevice.GetDeviceInfos(devices))) {
            OnControllersChanged(devices);
        }
    }

    /// <summary>
    /// Returns true when a new device has a GUID that no current joystick holds, or when a current
    /// joystick's GUID is missing from the new list. The same GUIDs in a different order count as
    /// unchanged, and null entries are ignored on both sides. GetContainsGuid takes syncLock again
    /// inside this lock, and since C# locks are reentrant for the same thread, this does not block.
    /// </summary>
    private bool hasPendingConnectedDevices(IList<IDirectInputDevice> connectedDevices) {
        lock(syncLock) {
            int _pendingCount = connectedDevices.Count;
            for(int i = 0; i < _pendingCount; i++) {
                if(connectedDevices[i] == null) continue;
                if(!GetContainsGuid(connectedDevices[i].InstanceGuid)) return true; // pending device has changed. We need to update
            }
            int count = joysticks.Count;
            for(int i = 0; i < count; i++) {
                if(joysticks[i] == null) continue;
                if(!ContainsInstance(connectedDevices, joysticks[i].instanceGuid)) return true; // device list changed. We need to update
            }
        }
        return false;
    }

    private bool GetContainsGuid(Guid guid) {
        lock(syncLock) {
            int count = joysticks.Count;
            for(int i = 0; i < count; i++) {
                if(joysticks[i] == null) continue;
                if(joysticks[i].instanceGuid == guid) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Takes no lock, since it searches only the list it is given, not shared state.
    /// </summary>
    private bool ContainsInstance(IList<IDirectInputDevice> devs, Guid instanceGuid) {
        int count = devs.Count;
        for(int i = 0; i < count; i++) {
            if(devs[i] == null) continue;
            if(devs[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// Raises one event for each non-null joystick in source whose instance GUID is not held by any
    /// entry in other; a null other means every one is reported. Example: old {A,B} and new {B,C}.
    /// Old against new with connected false reports A as disconnected, new against old with
    /// connected true reports C as connected, and B gets no event.
    /// </summary>
    private void RaiseConnectionEvents(List<HardwareJoystickHandler> source, List<HardwareJoystickHandler> other, bool connected) {
        if(source == null) return;

        int sourceCount = source.Count;
        int otherCount = other != null ? other.Count : 0;
        for(int i = 0; i < sourceCount; i++) {
            var joystick = source[i];
            if(joystick == null) continue;

            bool found = false;
            if(other != null) {
                for(int j = 0; j < otherCount; j++) {
                    var otherJoystick = other[j];
                    if(otherJoystick == null) continue;
                    if(joystick.instanceGuid == otherJoystick.instanceGuid) {
                        found = true;
                        break;
                    }
                }
            }

            if(found) continue;
            RaiseConnectionEvent(source[i], connected);
        }
    }

    /// <summary>
    /// A connected joystick is sent as a bridged controller and a disconnected one as disconnect
    /// event args. Each event fires only when it has subscribers.
    /// </summary>
    private void RaiseConnectionEvent(HardwareJoystickHandler joystick, bool connected) {
        if(connected) {
            // device connected
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(joystick.ToBridgedController());
            return;
        }

        // Device disconnected
        if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
    }

    #endregion
}
