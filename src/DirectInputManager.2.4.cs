/*
 * Keeps the manager's joystick list in step with the game controllers DirectInput reports.
 * ProcessPendingChanges starts the device queue when a change is flagged, and once the queue
 * completes, SyncDeviceList compares instance GUIDs with the current joysticks. Only when these
 * differ does SyncJoysticks rebuild the list. SortJoysticks gives each new joystick its ids: first
 * reused from a matching previous joystick, then from the registry's saved record, and otherwise
 * newly allocated. The joysticks list and joystickCount are shared with per-frame polling in
 * UpdateJoysticks, and every read or swap of them happens under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputManager : PlatformInputManager {

    /// <summary>
    /// Builds the replacement joystick list from bound devices, assigns ids, raises events and
    /// swaps the list in. Devices that are null, unbound or throw during Initialize2 are skipped,
    /// so they count as disconnected.
    /// </summary>
    private void SyncJoysticks(List<DirectInputManager.DeviceInfo> devices)
    {
        List<DirectInputManager.JoystickDevice> newJoysticks = new List<DirectInputManager.JoystickDevice>();
        this.newJoystickCount = 0;
        int deviceTotal = (devices != null) ? devices.Count : 0;

        for(int i = 0; i < deviceTotal; i++) {
            if(devices[i] != null && devices[i].IsBound) {
                try {
                    DirectInputManager.JoystickDevice joystick = devices[i].Joystick;
                    joystick.Initialize2();

                    // newJoystickCount only counts joysticks that use an alternate name, and this
                    // count, not the list size, is what reaches the change notifier and hotplug
                    // monitor.
                    if(joystick.useAlternateName) {
                        this.newJoystickCount++;
                    }

                    newJoysticks.Add(joystick);
                } catch(Exception) {}
            }
        }

        if(this.newJoystickCount == 0) {
            this.changeNotifier.Reset();
        }

        this.hotplugMonitor.SetLastState(this.newJoystickCount);

        // The id assignment, events and swap all run under one lock, so UpdateJoysticks never
        // polls a list that is only partly updated.
        lock(this.syncLock) {
            List<DirectInputManager.JoystickDevice> oldJoysticks = this.joysticks;
            int oldCount = this.joystickCount;
            int newCount = newJoysticks.Count;
            this.SortJoysticks(oldCount, newCount, oldJoysticks, newJoysticks);

            // The null check sits inside the loop, so with no subscriber the loop does nothing for
            // every joystick.
            for(int i = 0; i < newCount; i++) {
                if(this._UpdateControllerInfoEvent == null) {
                    continue;
                }

                this._UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(newJoysticks[i]));
            }

            // Old joysticks whose instance GUID is missing from the new list are raised as
            // disconnected (false), and after that new joysticks missing from the old list are
            // raised as connected (true).
            this.MergeJoysticks(oldJoysticks, newJoysticks, false);
            this.MergeJoysticks(newJoysticks, oldJoysticks, true);
            this.DisposeRemovedJoysticks(newJoysticks, oldJoysticks);
            this.joysticks = newJoysticks;
            this.joystickCount = newJoysticks.Count;
        }
    }

    /// <summary>
    /// name stays empty whenever any step fails or returns early, including a swallowed exception.
    /// The joystick's alternate-name fields only change once the device opens.
    /// </summary>
    private void ApplyJoystickSettings(DirectInputManager.JoystickDevice joystick, HidCapsInfo caps, out string name)
    {
        name = string.Empty;

        if(joystick == null || caps == null) {
            return;
        }

        string path = DeviceIdConverter.ToDevicePath(caps.DeviceId);

        if(string.IsNullOrEmpty(path)) {
            return;
        }

        try {
            // The path is lower-cased with the invariant culture so the result does not depend on
            // the machine's locale.
            HidDevice device = NativeStateReader.OpenDevice(path.ToLower(CultureInfo.InvariantCulture));

            if(device == null) {
                return;
            }

            joystick.useAlternateName = device.HasAlternateName;
            joystick.alternateName = device.AlternateName;
            name = DeviceNameBuilder.BuildName(device, joystick.baseGuid, joystick.fallbackName, joystick.alternateName);
            device.Dispose();
        } catch(Exception) {}
    }

    /// <summary>
    /// Polls each joystick under the lock. A throw from one joystick is swallowed, so the rest
    /// still update.
    /// </summary>
    private void UpdateJoysticks()
    {
        int index;
        DirectInputManager.JoystickDevice joystick;
        lock(this.syncLock) {
            for(index = 0; index < this.joystickCount; index++) {
                try {
                    joystick = this.joysticks[index];

                    // && binds tighter than ||, so virtual joysticks are skipped only once
                    // isInitialized is true, and joysticks whose TryPollSource fails are always
                    // skipped.
                    if(joystick == null || !joystick.TryPollSource() || this.isInitialized && joystick.isVirtual) {
                        continue;
                    }

                    joystick.Update();
                } catch {
                }
            }
        }
    }

    /// <summary>
    /// Asks DirectInput for attached game controllers and records their number in deviceCount2. On
    /// any exception it logs and returns an empty read-only list with the count at zero, so callers
    /// never get null from a failure.
    /// </summary>
    private IList<global::DeviceInfo> GetDirectInputDevices()
    {
        try {
            IList<global::DeviceInfo> devices = this.directInput.GetDevices(DeviceClass.GameController, DeviceEnumFlags.AttachedOnly);
            this.deviceCount2 = (devices != null) ? devices.Count : 0;
            return devices;
        } catch {
            Logger.LogError("Error getting devices from Direct Input!");
            this.deviceCount2 = 0;
            return EmptyObjects<global::DeviceInfo>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDirectInputDevices()
    {
        this.directInput.GetDevices();
    }

    /// <summary>
    /// Sorting by the secondary key first makes the matching order deterministic. Each later step
    /// only touches joysticks still at inputManagerId -1, so earlier steps win. The order is: reuse
    /// from old joysticks (instance GUID, then hardware signature), restore from the registry, then
    /// fresh allocation. The list is re-sorted by the primary key at the end.
    /// </summary>
    private void SortJoysticks(int oldCount, int newCount, List<DirectInputManager.JoystickDevice> oldJoysticks, List<DirectInputManager.JoystickDevice> newJoysticks)
    {
        if(newCount > 0) {
            newJoysticks.Sort(new Comparison<DirectInputManager.JoystickDevice>(DirectInputManager.JoystickDevice.CompareBySecondaryKey));
        }

        if(oldCount > 0 && newCount > 0) {
            this.AssignRewiredIds(newCount, newJoysticks, oldCount, oldJoysticks, DirectInputManager.ControllerMapRegistry.JoystickMatchMode.ByInstanceGuid);
            this.AssignRewiredIds(newCount, newJoysticks, oldCount, oldJoysticks, DirectInputManager.ControllerMapRegistry.JoystickMatchMode.ByHardwareSignature);
        }

        this.AssignInputManagerIds(newCount, newJoysticks, DirectInputManager.ControllerMapRegistry.JoystickMatchMode.ByInstanceGuid);
        this.AssignInputManagerIds(newCount, newJoysticks, DirectInputManager.ControllerMapRegistry.JoystickMatchMode.ByHardwareSignature);

        for(int i = 0; i < newCount; i++) {
            DirectInputManager.JoystickDevice joystick = newJoysticks[i];

            if(joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }

            // A fresh joystick takes the lowest input manager id no other joystick holds and a new
            // rewired id, and is recorded in the registry so it can be restored later.
            joystick.inputManagerId = this.FindFreeInputManagerId(newJoysticks);
            joystick.rewiredId = this.getNewJoystickId();
            this.joystickRegistry.AddOrUpdate(joystick);
        }

        newJoysticks.Sort(new Comparison<DirectInputManager.JoystickDevice>(DirectInputManager.JoystickDevice.CompareByPrimaryKey));
    }

    /// <summary>
    /// Marks every entry except the one at skipIndex that holds inputManagerId as unassigned (-1).
    /// </summary>
    private void ClearInputManagerIds(List<DirectInputManager.JoystickDevice> list, int skipIndex, int inputManagerId)
    {
        int count = list.Count;

        for(int i = 0; i < count; i++) {
            if(i == skipIndex) {
                continue;
            }

            if(list[i] != null && list[i].inputManagerId == inputManagerId) {
                list[i].inputManagerId = -1;
            }
        }
    }

    private bool IsInputManagerIdFree(List<DirectInputManager.JoystickDevice> list, int inputManagerId)
    {
        int count = list.Count;

        for(int i = 0; i < count; i++) {
            if(list[i] != null && list[i].inputManagerId == inputManagerId) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id no entry holds. For example, with ids {0, 1, 3} in use,
    /// candidates 0 and 1 are taken and 2 is returned. An empty list gives 0.
    /// </summary>
    private int FindFreeInputManagerId(List<DirectInputManager.JoystickDevice> list)
    {
        int candidate = 0;

        while(true) {
            bool taken = false;
            int count = list.Count;

            for(int i = 0; i < count; i++) {
                if(list[i] != null && list[i].inputManagerId == candidate) {
                    taken = true;
                    break;
                }
            }

            if(!taken) {
                return candidate;
            }

            candidate++;
        }
    }

    /// <summary>
    /// A null list contains nothing, so the result is false.
    /// </summary>
    private bool ContainsRewiredId(List<DirectInputManager.JoystickDevice> list, int rewiredId)
    {
        if(list == null) {
            return false;
        }

        for(int i = 0; i < list.Count; i++) {
            if(list[i].rewiredId == rewiredId) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Carries state over from a previous joystick to an unassigned new one when their
    /// CompareIdentity score reaches the threshold. The threshold is 2 when mode's underlying value
    /// is 0 and 1 otherwise.
    /// </summary>
    private void AssignRewiredIds(int newCount, List<DirectInputManager.JoystickDevice> newJoysticks, int oldCount, List<DirectInputManager.JoystickDevice> oldJoysticks, DirectInputManager.ControllerMapRegistry.JoystickMatchMode mode)
    {
        int threshold = (mode == 0) ? 2 : 1;

        for(int i = 0; i < newCount; i++) {
            DirectInputManager.JoystickDevice joystick = newJoysticks[i];

            if(joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }

            for(int j = 0; j < oldCount; j++) {
                DirectInputManager.JoystickDevice previous = oldJoysticks[j];

                // An old joystick whose rewired id already appears in the new list is passed over,
                // so one old identity cannot be copied onto two new joysticks.
                if(previous == null || this.ContainsRewiredId(newJoysticks, previous.rewiredId)) {
                    continue;
                }

                if(joystick.CompareIdentity(previous) >= threshold) {
                    joystick.CopyFrom(previous);
                    this.joystickRegistry.AddOrUpdate(joystick);
                    // Only the first matching previous joystick is used.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Restores ids saved in the registry for joysticks that are still unassigned. An entry is
    /// skipped if its rewired id is already in the list or its saved input manager id is negative.
    /// </summary>
    private void AssignInputManagerIds(int count, List<DirectInputManager.JoystickDevice> list, DirectInputManager.ControllerMapRegistry.JoystickMatchMode mode)
    {
        for(int i = 0; i < count; i++) {
            DirectInputManager.JoystickDevice joystick = list[i];

            if(joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }

            DirectInputManager.ControllerMapRegistry.ControllerMapEntry entry = this.joystickRegistry.FindRecord(joystick, mode);

            if(entry == null || this.ContainsRewiredId(list, entry.RewiredId)) {
                continue;
            }

            int inputManagerId = entry.LastInputManagerId;

            if(inputManagerId < 0) {
                continue;
            }

            // If another joystick already holds the saved id, the lowest free id is used and saved
            // back. For example, with a saved id of 1 and ids {0, 1} taken, the joystick gets 2
            // and the entry is updated to 2.
            if(!this.IsInputManagerIdFree(list, inputManagerId)) {
                inputManagerId = this.FindFreeInputManagerId(list);
                entry.LastInputManagerId = inputManagerId;
            }

            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = entry.RewiredId;
            this.joystickRegistry.AddOrUpdate(joystick);
        }
    }

    /// <summary>
    /// Starting the queue comes before the completion check, and the device list is synced only
    /// once the running queue reports completion.
    /// </summary>
    private void ProcessPendingChanges()
    {
        if(this.deviceChangePending) {
            this.WaitForDeviceLoad();
        }

        if(this.deviceQueue.IsRunning && this.deviceQueue.TryComplete()) {
            this.SyncDeviceList(this.deviceQueue.Value);
        }
    }

    private void WaitForDeviceLoad()
    {
        // The flag is cleared before the running check, so a change flagged while a load is in
        // progress does not queue a second load.
        this.deviceChangePending = false;

        if(this.deviceQueue.IsRunning) {
            return;
        }

        this.deviceQueue.Start();
    }

    private void SyncDeviceList(List<DirectInputManager.DeviceInfo> devices)
    {
        // The full rebuild in SyncJoysticks only runs when the set of instance GUIDs differs.
        if(this.HasJoystickChanges(DirectInputManager.DeviceInfo.ToDeviceInstances(devices))) {
            this.SyncJoysticks(devices);
        }
    }

    /// <summary>
    /// Returns true if any reported device is not yet a joystick (added) or any joystick is no
    /// longer reported (removed). Only membership is compared, so a reordered but otherwise equal
    /// list counts as unchanged. Calling ContainsInstanceGuid from inside this lock works because
    /// C# locks are reentrant on the same thread.
    /// </summary>
    private bool HasJoystickChanges(IList<global::DeviceInfo> devices)
    {
        lock(this.syncLock) {
            for(int count = devices.Count, i = 0; i < count; i++) {
                if(devices[i] != null && !this.ContainsInstanceGuid(devices[i].InstanceGuid)) {
                    return true;
                }
            }

            for(int count = this.joysticks.Count, i = 0; i < count; i++) {
                if(this.joysticks[i] != null && !this.ContainsGuid(devices, this.joysticks[i].instanceGuid)) {
                    return true;
                }
            }
        }

        return false;
    }

    private bool ContainsInstanceGuid(Guid instanceGuid)
    {
        lock(this.syncLock) {
            int count = this.joysticks.Count;

            for(int i = 0; i < count; i++) {
                if(this.joysticks[i] != null && this.joysticks[i].instanceGuid == instanceGuid) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Plain linear scan over the passed-in list, with null entries ignored.
    /// </summary>
    private bool ContainsGuid(IList<global::DeviceInfo> devices, Guid instanceGuid)
    {
        for(int count = devices.Count, i = 0; i < count; i++) {
            if(devices[i] != null && devices[i].InstanceGuid == instanceGuid) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Raises the connected or disconnected event for each non-null source joystick whose instance
    /// GUID is absent from other. If other is null, every non-null source joystick is raised.
    /// </summary>
    private void MergeJoysticks(List<DirectInputManager.JoystickDevice> source, List<DirectInputManager.JoystickDevice> other, bool connected)
    {
        if(source == null) {
            return;
        }

        int sourceCount = (source != null) ? source.Count : 0;
        int otherCount = (other != null) ? other.Count : 0;

        for(int i = 0; i < sourceCount; i++) {
            DirectInputManager.JoystickDevice joystick = source[i];

            if(joystick == null) {
                continue;
            }

            bool found = false;

            if(other != null) {
                for(int j = 0; j < otherCount; j++) {
                    DirectInputManager.JoystickDevice candidate = other[j];

                    if(candidate != null && joystick.instanceGuid == candidate.instanceGuid) {
                        found = true;
                        break;
                    }
                }
            }

            if(found) {
                continue;
            }

            this.RaiseDeviceEvent(source[i], connected);
        }
    }
}
