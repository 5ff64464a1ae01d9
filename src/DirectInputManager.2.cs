/*
 * Keeps the DirectInput joystick list in step with attached hardware and gives each device a
 * stable pair of ids. HasJoystickChanged polls the attached device count and an activity tracker.
 * ProcessPendingUpdates starts one background enumeration at a time through pendingDevices and
 * takes its finished record list. RefreshControllers applies that list only when instance GUIDs
 * show a device was added or removed. AssignInputManagerIds gives new devices their inputManagerId
 * and rewiredId in successive passes, where an inputManagerId below zero means "not yet assigned".
 * RaiseConnectionEvents diffs two device lists by instance GUID to fire connect or disconnect
 * events.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;
using Rewired.Internal;

internal partial class DirectInputManager : PlatformInputManager, IValueHolder {

    /// <summary>
    /// Only the first tempDevicesCount entries of outList take part. The passes run in order: match
    /// against existing devices, reclaim saved slots, then hand out fresh ids. Each pass skips
    /// devices an earlier pass has already assigned.
    /// </summary>
    private void AssignInputManagerIds(int devicesRequired, int tempDevicesCount, List<JoystickDevice> existing, List<JoystickDevice> outList) {
        if(tempDevicesCount > 0) outList.Sort(JoystickDevice.CompareByPriority); // sort the found devices
        // Runs only when devices are both required and found; a matched device takes over ids and
        // input state through CopyStateFrom.
        if(devicesRequired > 0 && tempDevicesCount > 0) AssignByRewiredPolicy(tempDevicesCount, outList, devicesRequired, existing, AssignmentMode.Exact);
        // Devices still without an inputManagerId try to reclaim a saved slot from the assigner
        // using exact matching.
        AssignRewiredIds(tempDevicesCount, outList, AssignmentMode.Exact);

        // Fallback for devices no earlier pass could place: they get the lowest free
        // inputManagerId and a newly issued rewiredId.
        for(int i = 0; i < tempDevicesCount; i++) {
            JoystickDevice d = outList[i];
            if(d == null || d.inputManagerId >= 0) continue;
            // FindFreeId sees ids given out earlier in this loop, so two new devices never share
            // one; with ids [0, -1, -1] the second device gets 1 and the third gets 2.
            d.inputManagerId = this.FindFreeId(outList);
            // The new assignment is saved so the assigner can offer this slot back when the device
            // is found again.
            d.rewiredId = this.instanceIdProvider();
            assigner.SaveAssignment(d);
        }

        // inputManagerId is stored in JoystickDevice's SortIndex field, so this sort orders the
        // list by the ids just assigned.
        outList.Sort(JoystickDevice.CompareBySortIndex);
    }

    /// <summary>
    /// Resets to -1 every other entry holding excludeInputManagerId, leaving the entry at
    /// excludeIndex as its sole owner; with ids [2, 2, 5] and excludeIndex 0, entry 1 becomes -1.
    /// </summary>
    private void ClearDuplicateIds(List<JoystickDevice> existing, int excludeIndex, int excludeInputManagerId) {
        for(int i = 0, iCount = existing.Count; i < iCount; i++) {
            if(i == excludeIndex || existing[i] == null || existing[i].inputManagerId != excludeInputManagerId) continue;
            existing[i].inputManagerId = -1;
        }
    }

    /// <summary>
    /// Null entries are ignored, so an empty or all-null list reports every id as free.
    /// </summary>
    private bool IsIdFree(List<JoystickDevice> existing, int id) {
        for(int i = 0, iCount = existing.Count; i < iCount; i++) {
            if(existing[i] == null || existing[i].inputManagerId != id) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id that no non-null entry uses; ids {0, 1, 3} give 2 and
    /// an empty list gives 0. It always ends because the list holds finitely many ids.
    /// </summary>
    private int FindFreeId(List<JoystickDevice> existing) {
        for(int id = 0; true; id++) {
            bool found = false;
            for(int i = 0, iCount = existing.Count; i < iCount; i++) {
                if(existing[i] == null) continue;
                if(existing[i].inputManagerId != id) continue;
                found = true;
                break;
            }
            if(found) continue; // try next one
            return id; // not found, return the new id
        }
    }

    /// <summary>
    /// A null list holds no ids, so the answer is false.
    /// </summary>
    private bool ContainsRewiredId(List<JoystickDevice> list, int id) {
        if(list == null) return false;
        for(int i = 0; i < list.Count; i++) {
            if(list[i].rewiredId != id) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// For each unassigned device among the first devicesRequired entries of existing, looks
    /// through the first tempDevicesCount entries of found for one whose CompareIdentity score
    /// reaches the mode's threshold. Exact mode accepts only score 2; any other mode also accepts
    /// the near match, score 1.
    /// </summary>
    private void AssignByRewiredPolicy(int devicesRequired, List<JoystickDevice> existing, int tempDevicesCount, List<JoystickDevice> found, AssignmentMode matching) {
        // Exact matching requires a score of 2, otherwise a near match (1) is enough
        int iLevel = (matching == AssignmentMode.Exact ? 2 : 1);
        for(int i = 0; i < devicesRequired; i++) {
            JoystickDevice d1 = existing[i];
            if(d1 == null || d1.inputManagerId >= 0) continue; // this controller is already connected
            for(int j = 0; j < tempDevicesCount; j++) { // check the connected controllers
                JoystickDevice d2 = found[j];
                if(d2 == null) continue;
                if(ContainsRewiredId(existing, d2.rewiredId)) continue; // this controller is already connected to another existing joystick
                // Example: the same model on a different port has equal axis, button and hat
                // counts and the same hashedGuid but a new instanceGuid. That scores 1, which is
                // accepted only outside Exact mode.
                if(d1.CompareIdentity(d2) >= iLevel) {
                    // CopyStateFrom copies inputManagerId, so d1 counts as assigned in the later
                    // passes of AssignInputManagerIds.
                    d1.CopyStateFrom(d2);
                    assigner.SaveAssignment(d1);
                }
            }
        }
    }

    /// <summary>
    /// Lets each unassigned device among the first devicesRequired entries reclaim a saved slot.
    /// Only slots whose rewiredId no device in the list uses, and whose InputManagerId is not
    /// negative, are accepted. The first acceptable slot is used.
    /// </summary>
    private void AssignRewiredIds(int devicesRequired, List<JoystickDevice> list, AssignmentMode matching) {
        // Attempt to keep previous rewiredId if possible. Do not change remaining devices that are already connected.
        for(int i = 0; i < devicesRequired; i++) {
            JoystickDevice d = list[i];
            if(d == null || d.inputManagerId >= 0) continue; // this controller is already connected
            // Try to get a saved Rewired Id assigned to this specific controller
            DeviceSlot joysticks = null;
            IEnumerable<DeviceSlot> tmp = assigner.FindSlots(d, matching);
            foreach(var j in tmp) {
                if(ContainsRewiredId(list, j.RewiredId)) continue; // this controller is already connected to another existing joystick
                if(j.InputManagerId < 0) continue; // not yet reserved a inputManagerId
                joysticks = j;
                break;
            }
            if(joysticks == null) continue;

            // If another device already holds the saved inputManagerId, the lowest free one is
            // taken instead. With ids {0, 1} in use and a slot saved as 1, the device gets 2.
            int manId = joysticks.InputManagerId;
            //Check inputManagerId is taken
            if(!IsIdFree(list, manId)) {
                manId = FindFreeId(list);
                // Writing the new id into the slot keeps the saved slot consistent with what the
                // device actually receives.
                joysticks.InputManagerId = manId;
            }

            // Assign the data
            d.inputManagerId = manId;
            d.rewiredId = joysticks.RewiredId;
            // The saved assignment now records the id pair the device reclaimed.
            assigner.SaveAssignment(d);
        }
    }

    #region Device Changed Refresh

    /// <summary>
    /// The first step may start an enumeration, and the second applies a finished one; both can
    /// happen in one call.
    /// </summary>
    private void ProcessPendingUpdates() {
        if(devicesChanged) {
            CommitPendingRefresh();
        }
        // TryTakeResult hands over a finished result once, so each enumeration is applied at most
        // once.
        if(pendingDevices.IsResultPending && pendingDevices.TryTakeResult()) {
            RefreshControllers(pendingDevices.Result); // Device changed; refresh now
        }
    }

    private void CommitPendingRefresh() {
        // Starts at most one enumeration at a time. A change flagged while one is still running
        // stays flagged and starts a new enumeration once that one is done.
        if(pendingDevices.IsResultPending) return; // we're still refreshing - do nothing
        // The flag is cleared before starting, so a change flagged during this enumeration sets it
        // again and triggers the next one.
        this.devicesChanged = false;
        pendingDevices.TryStart();
    }

    private void RefreshControllers(List<ControllerRecord> gameControllerControllers) {
        // The joystick list is rebuilt only when the set of instance GUIDs differs, so a rescan
        // finding the same devices leaves the current joysticks untouched.
        if(HasControllerChanges(ControllerRecord.ToDescriptorList(gameControllerControllers))) {
            this.ApplyJoystickList(gameControllerControllers);
        }
    }

    /// <summary>
    /// Reports true as soon as any incoming descriptor GUID is missing from joysticks, or any
    /// joystick GUID is missing from the descriptors. Null entries on either side are ignored, and
    /// equal GUID sets give false.
    /// </summary>
    private bool HasControllerChanges(IList<IControllerDescriptor> gameControllerControllers) {
        lock(this.syncLock) {
            // Check incoming
            for(int i = 0, iCount = gameControllerControllers.Count; i < iCount; i++) {
                if(gameControllerControllers[i] == null) continue;
                // ContainsInstanceGuid takes syncLock again; a C# lock can be re-entered by the
                // thread that holds it.
                if(!this.ContainsInstanceGuid(gameControllerControllers[i].InstanceGuid)) {
                    return true;
                }
            }
            // Check outgoing
            for(int i = 0, iCount = this.joysticks.Count; i < iCount; i++) {
                if(this.joysticks[i] == null) continue;
                if(!this.ContainsDescriptorGuid(gameControllerControllers, this.joysticks[i].instanceGuid)) {
                    return true;
                }
            }
        }
        return false;
    }

    private bool ContainsInstanceGuid(Guid guid) {
        lock(this.syncLock) {
            for(int i = 0, iCount = this.joysticks.Count; i < iCount; i++) {
                if(this.joysticks[i] == null) continue;
                if(this.joysticks[i].instanceGuid == guid) return true;
            }
        }
        return false;
    }

    private bool ContainsDescriptorGuid(IList<IControllerDescriptor> list, Guid guid) {
        for(int i = 0, iCount = list.Count; i < iCount; i++) {
            if(list[i] == null) continue;
            if(list[i].InstanceGuid == guid) return true;
        }
        return false;
    }

    /// <summary>
    /// Fires one event per non-null device in prevList whose instanceGuid is absent from newList.
    /// Passing old and new lists finds removals, and swapping them finds additions, with connected
    /// chosen to match. A null newList treats every device as missing.
    /// </summary>
    private void RaiseConnectionEvents(List<JoystickDevice> prevList, List<JoystickDevice> newList, bool connected) {
        if(prevList == null) return;
        int prevListCount = prevList != null ? prevList.Count : 0;
        int newListCount = newList != null ? newList.Count : 0;
        for(int i = 0; i < prevListCount; i++) {
            JoystickDevice c = prevList[i];
            if(c == null) continue;
            bool found = false;
            if(newList != null) {
                for(int j = 0; j < newListCount; j++) {
                    JoystickDevice c2 = newList[j];
                    if(c2 == null) continue;
                    if(c.instanceGuid == c2.instanceGuid) {
                        found = true;
                        break;
                    }
                }
            }
            // The connected flag decides the event type here; the diff itself is the same either
            // way.
            if(!found) this.RaiseDeviceEvent(prevList[i], connected);
        }
    }

    /// <summary>
    /// Connect events carry a BridgedController built from the device. Disconnect events carry only
    /// its rewiredId. With no subscriber, nothing happens.
    /// </summary>
    private void RaiseDeviceEvent(JoystickDevice c, bool connected) {
        if(connected) {
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(c.ToBridgedController());
        } else {
            if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(c.ToControllerDisconnectedEventArgs());
        }
    }

    #endregion

    /// <summary>
    /// Returns true when the attached game-control count differs from the cached count, or, while
    /// devices are active, when the activity tracker reports a change.
    /// </summary>
    private bool HasJoystickChanged() {
        int count = this.directInputSource.GetDeviceCount(ControllerType.GameControl, AttachmentFilter.AttachedOnly);

        if(this.deviceListCount != count) { // A device has been added or removed
            // Caching the new count makes the next call with the same count fall through to the
            // other checks.
            this.deviceListCount = count;
            return true; // changed
        }

        // An unchanged total can still hide changes, so while devices are active the tracker is
        // consulted too.
        if(activeDeviceCount > 0) { // check if devices have disconnected that were previously connected
            if(this.activeCountTracker.HasChanged()) return true;
        }

        return false;
    }

    /// <summary>
    /// Disposes each non-null device in tempList that existing does not contain, according to
    /// List.Contains. A null existing list means every device in tempList is disposed.
    /// </summary>
    private void DisposeRemovedJoysticks(List<JoystickDevice> existing, List<JoystickDevice> tempList) {
        if(tempList == null) return;
        for(int i = 0; i < tempList.Count; i++) {
            if(tempList[i] == null) continue;
            if(existing == null || !existing.Contains(tempList[i])) tempList[i].Dispose9();
        }
    }

    /// <summary>
    /// Calls to this method, along with their argument expressions, are dropped from builds that
    /// don't define the DEBUGTHIS symbol.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    private void LogDebug(string message) {
        Logger.Log(message);
    }

    /// <summary>
    /// Returns whatever BuildJoystickList produces, unchanged.
    /// </summary>
    private List<ControllerRecord> GetJoystickRecords() {
        return this.BuildJoystickList();
    }
}
