/*
 * Keeps a lock-protected list of controller entries in step with the joysticks DirectInput
 * reports. PollDevices starts a background scan (deviceCache) when devicesChanged is set, and when
 * a result is ready HandleDeviceChange compares instance GUIDs with the current list, rebuilding
 * only if a device appeared or vanished. RebuildControllers initializes the new entries, then
 * under lockObject gives each one an inputManagerId and rewiredId: it reuses an old entry it
 * matches, then a saved record in deviceState, and otherwise the lowest free ID. Only after that
 * does it swap in the new list. UpdateControllers takes the same lock to update each started
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Rewired;
using Rewired.Utils;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource
{
    /// <summary>
    /// The new list is built outside the lock. joystickCount counts only entries whose
    /// hasCustomName is set after Initialize2, not every entry added.
    /// </summary>
    private void RebuildControllers(List<ConnectedJoystick> connectedJoysticks)
    {
        List<ControllerEntry> newControllers = new List<ControllerEntry>();

        joystickCount = 0;

        // A null list is treated as empty, so the old controllers are diffed against an empty
        // list.
        int count = connectedJoysticks == null ? 0 : connectedJoysticks.Count;
        for (int i = 0; i < count; i++)
        {
            if (connectedJoysticks[i] != null && connectedJoysticks[i].IsValid)
            {
                // A joystick whose Initialize2 or Joystick access throws is silently left out of
                // the new list.
                try
                {
                    ControllerEntry entry = connectedJoysticks[i].Joystick;
                    entry.Initialize2();

                    if (entry.hasCustomName)
                    {
                        ++joystickCount;
                    }

                    newControllers.Add(entry);
                }
                catch (Exception) { }
            }
        }

        if (joystickCount == 0)
        {
            deviceScanFlag.Trigger();
        }

        hotplugPoller.SetLastValue(joystickCount);

        // The ID sync, the events, the diffs and the swap all run under lockObject, so
        // UpdateControllers and HasDeviceChanges cannot read controllers part way through.
        lock (lockObject)
        {
            List<ControllerEntry> oldControllers = controllers;

            int oldCount = controllerCount;
            int newCount = newControllers.Count;

            // This must run before the events and diffs so that every new entry already carries
            // its inputManagerId and rewiredId.
            SyncControllerEntries(oldCount, newCount, oldControllers, newControllers);

            for (int i = 0; i < newCount; i++)
            {
                if (_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(newControllers[i]));
            }

            DiffJoysticks(oldControllers, newControllers, false);

            DiffJoysticks(newControllers, oldControllers, true);

            DisposeMissingJoysticks(newControllers, oldControllers);

            // controllerCount is set right after the swap because UpdateControllers loops to
            // controllerCount, not to controllers.Count.
            controllers = newControllers;

            controllerCount = newControllers.Count;
        }
    }

    /// <summary>
    /// name stays String.Empty when entry or descriptor is null, when the formatted path is empty,
    /// when no device opens, or on any exception. The path is lowercased with the invariant culture
    /// before the registry lookup.
    /// </summary>
    private void LoadControllerInfo(ControllerEntry entry, ControllerDescriptor descriptor, out string name)
    {
        name = String.Empty;
        if (entry == null || descriptor == null) return;
        string devicePath = DeviceNameFormatter.FormatDevicePath(descriptor.DevicePath);
        if (string.IsNullOrEmpty(devicePath)) return;
        try
        {
            HidDevice device = ControllerMappingRegistry.OpenDevice(devicePath.ToLower(CultureInfo.InvariantCulture));
            if (device == null) return;
            entry.hasCustomName = device.HasCustomName;
            entry.customName = device.CustomName;
            name = ControllerNameBuilder.BuildName(device, entry.hashSeedGuid, entry.fallbackName, entry.customName);
            device.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A null entry or one whose TryStart is false is skipped. While isUpdatePending is set,
    /// virtual entries are not updated and the others still are.
    /// </summary>
    private void UpdateControllers()
    {
        lock (lockObject)
        {
            for (int i = 0; i < controllerCount; i++)
            {
                try
                {
                    ControllerEntry entry = controllers[i];
                    if (entry == null) {
                        continue;
                    }
                    if (entry.TryStart()) {
                        if (!isUpdatePending || !entry.isVirtual) {
                            entry.Update();
                        }
                    }
                }
                catch
                { // something went wrong updating this device
                }
            }
        }// unlock
    }

    /// <summary>
    /// deviceCount2 mirrors the size of the returned list. On failure it is 0 and the shared empty
    /// list is returned instead of null.
    /// </summary>
    private IList<DeviceInfo> GetDeviceList()
    {
        try
        {
            IList<DeviceInfo> devices = directInput.GetDevices(DeviceClass.Joystick, DeviceFilter.Attached);
            deviceCount2 = devices == null ? 0 : devices.Count;
            return devices;
        }
        catch
        {
            Logger.LogError("Error getting devices from Direct Input!");
            deviceCount2 = 0;
            return Rewired.Utils.EmptyObjects<DeviceInfo>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDevices()
    {
        directInput.GetDevices();
    }

    /// <summary>
    /// The order matters. Sorting by index lets earlier entries claim IDs first. Old-entry matches
    /// come before saved records, and the Standard phase comes before ByTypeGuid. Leftovers get
    /// fresh IDs, and the list is finally re-sorted by priority. Example: two new entries with no
    /// match and no record, and no IDs taken, get inputManagerId 0 and then 1.
    /// </summary>
    private void SyncControllerEntries(int oldCount, int newCount, List<ControllerEntry> oldControllers, List<ControllerEntry> newControllers)
    {
        if (newCount > 0)
        {
            newControllers.Sort(ControllerEntry.CompareByIndex);
        }
        // Matching against old entries needs both lists non-empty. Records in deviceState are
        // still checked on a first build.
        if (oldCount > 0 && newCount > 0)
        {
            ApplyControllerMatches(newCount, newControllers, oldCount, oldControllers, ControllerMapRegistry.ControllerSortPhase.Standard);
            ApplyControllerMatches(newCount, newControllers, oldCount, oldControllers, ControllerMapRegistry.ControllerSortPhase.ByTypeGuid);
        }
        AssignInputManagerIds(newCount, newControllers, ControllerMapRegistry.ControllerSortPhase.Standard);
        AssignInputManagerIds(newCount, newControllers, ControllerMapRegistry.ControllerSortPhase.ByTypeGuid);
        for (int i = 0; i < newCount; i++)
        {
            ControllerEntry entry = newControllers[i];
            if (entry != null && entry.inputManagerId < 0)
            {
                entry.inputManagerId = NextInputManagerId(newControllers);
                entry.rewiredId = getNewJoystickId();
                deviceState.AddOrUpdate(entry);
            }
        }
        newControllers.Sort(ControllerEntry.CompareByPriority);
    }

    /// <summary>
    /// Every entry except the one at skipIndex that holds inputManagerId is reset to -1, which
    /// marks it unassigned.
    /// </summary>
    private void ResetInputManagerIds(List<ControllerEntry> entries, int skipIndex, int inputManagerId)
    {
        int count = entries.Count;
        for (int i = 0; i < count; ++i)
        {
            if (i == skipIndex || entries[i] == null) continue;
            if (entries[i].inputManagerId == inputManagerId)
            {
                entries[i].inputManagerId = -1;
            }
        }
    }

    private bool IsInputManagerIdFree(List<ControllerEntry> entries, int inputManagerId)
    {
        int count = entries.Count;
        for (int i = 0; i < count; i++)
        {
            if (entries[i] != null && entries[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the lowest non-negative ID not held by any entry. With held IDs {0, 1, 3} it returns
    /// 2. The loop ends because a finite list cannot hold every ID.
    /// </summary>
    private int NextInputManagerId(List<ControllerEntry> entries)
    {
        bool isFree;
        int count = entries.Count;
        for (int id = 0; ; id++)
        {
            isFree = true;
            for (int i = 0; i < count; i++)
            {
                if (entries[i] == null) continue;
                if (entries[i].inputManagerId == id) isFree = false;
            }
            if (isFree) return id;
        }
    }

    /// <summary>
    /// A null list contains nothing.
    /// </summary>
    private bool ContainsRewiredId(List<ControllerEntry> entries, int rewiredId)
    {
        if (entries == null) return false;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    /// <summary>
    /// The Standard phase accepts only a match level of 2 or more, and ByTypeGuid accepts 1 or
    /// more. An old entry is skipped when its rewiredId already appears in the new list. The inner
    /// loop does not stop at the first match.
    /// </summary>
    private void ApplyControllerMatches(int newCount, List<ControllerEntry> newControllers, int oldCount, List<ControllerEntry> oldControllers, ControllerMapRegistry.ControllerSortPhase phase)
    {
        int minMatchLevel = phase == ControllerMapRegistry.ControllerSortPhase.Standard ? 2 : 1;
        for (int i = 0; i < newCount; i++)
        {
            ControllerEntry entry = newControllers[i];
            if (entry != null && entry.inputManagerId < 0)
            {
                ControllerEntry oldEntry;
                for (int j = 0; j < oldCount; j++)
                {
                    oldEntry = oldControllers[j];
                    if (oldEntry != null && !ContainsRewiredId(newControllers, oldEntry.rewiredId))
                    {
                        if (entry.GetMatchLevel(oldEntry) >= minMatchLevel)
                        {
                            entry.CopyStateFrom(oldEntry);
                            deviceState.AddOrUpdate(entry);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only entries still unassigned (inputManagerId &lt; 0) look up a record for this phase. A
    /// record is ignored if its RewiredId is already used in the list. A negative
    /// LastInputManagerId also leaves the entry unassigned, so SyncControllerEntries later gives it
    /// fresh IDs.
    /// </summary>
    private void AssignInputManagerIds(int count, List<ControllerEntry> entries, ControllerMapRegistry.ControllerSortPhase phase)
    {
        for (int i = 0; i < count; ++i)
        {
            ControllerEntry entry = entries[i];
            if (entry != null && entry.inputManagerId < 0)
            {
                ControllerMapRegistry.ControllerIdPair record = deviceState.FindRecord(entry, phase);
                if (record != null && !ContainsRewiredId(entries, record.RewiredId))
                {
                    int inputManagerId = record.LastInputManagerId;
                    if (inputManagerId >= 0)
                    {
                        if (!IsInputManagerIdFree(entries, inputManagerId))
                        {
                            // The saved ID is taken by another entry, so a free one is picked and
                            // written back to the record.
                            inputManagerId = NextInputManagerId(entries);
                            record.LastInputManagerId = inputManagerId;
                        }

                        entry.inputManagerId = inputManagerId;
                        entry.rewiredId = record.RewiredId;
                        deviceState.AddOrUpdate(entry);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A scan is started when devicesChanged is set. Its result is handled only once TryGetResult
    /// succeeds, so this must be called repeatedly.
    /// </summary>
    private void PollDevices()
    {
        if (devicesChanged)
        {
            ResetDeviceScan();
        }
        if (deviceCache.IsRunning && deviceCache.TryGetResult())
        {
            HandleDeviceChange(deviceCache.Result);
        }
    }

    private void ResetDeviceScan()
    {
        // The flag is cleared even when a scan is already running, so a request made during a scan
        // does not start a second one.
        devicesChanged = false;
        if (deviceCache.IsRunning) return;
        deviceCache.Start();
    }

    private void HandleDeviceChange(List<ConnectedJoystick> connectedJoysticks)
    {
        if (HasDeviceChanges(ConnectedJoystick.GetDeviceInstances(connectedJoysticks)))
        {
            RebuildControllers(connectedJoysticks);
        }
    }

    /// <summary>
    /// Returns true if any reported device GUID is missing from controllers, or any controller GUID
    /// is missing from the devices. A swapped device with an unchanged count is therefore still
    /// detected.
    /// </summary>
    private bool HasDeviceChanges(IList<DeviceInfo> devices)
    {
        int deviceCount, i, controllerTotal;
        lock (lockObject)
        {
            for (deviceCount = devices.Count, i = 0; i < deviceCount; i++)
            {
                if (devices[i] != null && !ContainsInstanceGuid(devices[i].InstanceGuid)) return true;
            }
            for (controllerTotal = controllers.Count, i = 0; i < controllerTotal; i++)
            {
                if (controllers[i] != null && !ContainsDeviceGuid(devices, controllers[i].instanceGuid)) return true;
            }
        }
        return false;
    }

    private bool ContainsInstanceGuid(Guid instanceGuid)
    {
        int count;
        // Locking again is harmless when called from HasDeviceChanges, because C# lock is
        // re-entrant on the same thread.
        lock (lockObject)
        {
            count = controllers.Count;
            for (int i = 0; i < count; ++i)
            {
                if (controllers[i] != null)
                {
                    if (controllers[i].instanceGuid == instanceGuid) return true;
                }
            }
        }
        return false;
    }

    private bool ContainsDeviceGuid(IList<DeviceInfo> devices, Guid instanceGuid)
    {
        int count = devices.Count;
        for (int i = 0; i < count; i++)
        {
            if (devices[i] != null && devices[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }
}
