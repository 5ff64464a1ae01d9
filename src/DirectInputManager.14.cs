/*
 * Rebuilds the DirectInput joystick list when the enumerated device set changes, then keeps ids
 * stable across rescans and raises connect and disconnect events. TryRefreshDevices polls a
 * pending background enumeration. When it finishes, ProcessDeviceGroups compares its devices with
 * the current joysticks by instance GUID. If they differ, ReadJoysticks initializes each complete
 * group's joystick and gives it ids through AssignIds. It then swaps the new list in under
 * syncLock. Ids come first from matching previous joysticks, then from registry slots, then from
 * the lowest free input manager id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IInputManagerPlatform
{
    private void ReadJoysticks(List<DeviceGroup> sourcesInfo)
    {
        // Built outside the lock so device initialization does not hold syncLock; only the swap
        // and id work below take it.
        List<DeviceInputEvent> tJoysticks = new List<DeviceInputEvent>();
        connectedCount = 0;

        int sourceCount = sourcesInfo != null ? sourcesInfo.Count : 0;
        for (int i = 0; i < sourceCount; i++)
        {
            // Groups that are null or not complete are skipped. A joystick whose Initialize throws
            // is also left out of the new list.
            if (sourcesInfo[i] != null && sourcesInfo[i].IsComplete)
            {
                try
                {
                    DeviceInputEvent joystick = sourcesInfo[i].Joystick;
                    joystick.Initialize();

                    // Only Bluetooth joysticks are counted here, so connectedCount is the number
                    // of Bluetooth devices, not of all joysticks.
                    if (joystick.isBluetooth)
                    {
                        connectedCount++;
                    }

                    tJoysticks.Add(joystick);
                }
                catch (Exception)
                {
                }
            }
        }

        if (connectedCount == 0)
        {
            deviceChanged.mniVIgUQYVpmgWaKANZRHJdsuYG();
        }

        jiqteavIlnsLlqELUtEhDJtonKb.SetLastValue(connectedCount);

        lock (syncLock)
        {
            List<DeviceInputEvent> tempJoysticks = joysticks;
            int previousCount = joystickCount;
            int newCount = tJoysticks.Count;
            // The argument order is deliberate: the current list is passed as AssignIds's
            // "sources" and the freshly read list as its "oldSources". Ids are therefore written
            // onto the new joysticks.
            AssignIds(previousCount, newCount, tempJoysticks, tJoysticks);

            for (int i = 0; i < newCount; i++)
            {
                if (_UpdateControllerInfoEvent != null)
                {
                    _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(tJoysticks[i]));
                }
            }

            // First pass: joysticks in the old list whose instance GUID is absent from the new one
            // raise disconnected events.
            SyncJoystickLists(tempJoysticks, tJoysticks, false);
            // Second pass: joysticks in the new list that are absent from the old one raise
            // connected events.
            SyncJoystickLists(tJoysticks, tempJoysticks, true);
            DisposeRemovedJoysticks(tJoysticks, tempJoysticks);

            this.joysticks = tJoysticks;
            this.joystickCount = tJoysticks.Count;
        }
    }

    private void LoadDeviceInfo(DeviceInputEvent device, DeviceInfo info, out string displayName)
    {
        // Assigned first so every early return leaves an empty name rather than an unassigned out
        // value.
        displayName = string.Empty;
        if (device == null || info == null)
        {
            return;
        }

        string fileName = PathHelper.GetFileName(info.DevicePath);
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        try
        {
            // The device path's file name is lower-cased with the invariant culture so the lookup
            // key does not depend on the user's locale.
            DeviceMapping mapping = DeviceMappingLookup.VwHLGrqmzhkNIFChZLsBLButnKn(fileName.ToLower(CultureInfo.InvariantCulture));
            if (mapping == null)
            {
                return;
            }

            device.isBluetooth = mapping.IsBluetooth;
            device.bluetoothName = mapping.BluetoothName;
            displayName = DeviceStringFormatter.RMCHnBRCCLYCGvVCEnpJHpqhCsX(mapping, device.guidSeed, device.fallbackName, device.bluetoothName);
            mapping.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private void UpdateJoysticks()
    {
        lock (syncLock)
        {
            for (int i = 0; i < this.joystickCount; i++)
            {
                try
                {
                    DeviceInputEvent js = this.joysticks[i];
                    if (js == null) continue;
                    // Devices that fail to connect are skipped this frame and retried on the next
                    // call.
                    if (!js.TryConnect()) continue;

                    // Skips the update only when updateIdleJoysticks is set and the joystick is
                    // virtual; every other connected joystick is updated.
                    if (this.updateIdleJoysticks && js.isVirtual)
                    {
                        continue;
                    }

                    js.Update();
                }
                catch
                {
                    // An exception from one joystick is swallowed so the rest of the list still
                    // updates.
                    continue;
                }
            }
        }
    }

    private IList<IDirectInputDevice> GetDirectInputDevices()
    {
        try
        {
            IList<IDirectInputDevice> v = this.directInput.GetDevices(
                    RunState.Stopped,
                    DeviceEnumFlags.xtaqrJYYigeLNoiFNNQFdnNBIqH
            );
            // deviceCount mirrors the size of the last enumeration, and is 0 for a null result.
            this.deviceCount = (v != null) ? (v.Count) : 0;
            return v;
        }
        catch
        {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            this.deviceCount = 0;
            // On failure the caller gets an empty read-only list instead of null, so it can
            // iterate without checks.
            return Rewired.Utils.EmptyObjects<IDirectInputDevice>.EmptyReadOnlyIListT;
        }
    }

    private void RefreshDevices()
    {
        // The returned device list is discarded; only the call's side effects matter here.
        this.directInput.GetDevices();
    }

    private void AssignIds(int start, int end, List<DeviceInputEvent> sources, List<DeviceInputEvent> oldSources)
    {
        if (end > 0)
        {
            // Sorting by index gives a fixed order, so matching and id assignment follow device
            // index.
            oldSources.Sort(DeviceInputEvent.CompareByIndex);
        }

        // Matching against previous joysticks only makes sense when both lists are non-empty. It
        // runs by instance GUID first, then by type GUID as a looser fallback.
        if (start > 0 && end > 0)
        {
            ConnectPendingJoysticks(end, oldSources, start, sources, ControllerRegistry.EntryMatchMode.ByInstanceGuid);
            ConnectPendingJoysticks(end, oldSources, start, sources, ControllerRegistry.EntryMatchMode.ByTypeGuid);
        }

        // Joysticks still without an id try registry slots, again with the exact instance match
        // before the type match.
        AssignSlots(end, oldSources, ControllerRegistry.EntryMatchMode.ByInstanceGuid);
        AssignSlots(end, oldSources, ControllerRegistry.EntryMatchMode.ByTypeGuid);

        for (int i = 0; i < end; i++)
        {
            DeviceInputEvent sourceInfo = oldSources[i];
            if (sourceInfo == null) continue;
            if (sourceInfo.inputManagerId >= 0) continue;

            // Each new id is chosen over the list that already holds earlier assignments, so ids
            // stay unique. With ids {0, 1, 3} taken, the next joystick gets 2, then the one after
            // gets 4.
            sourceInfo.inputManagerId = FindFreeInputManagerId(oldSources);
            sourceInfo.rewiredId = idGenerator();

            registry.Register(sourceInfo);
        }

        // The final list order is by rank, not by the index order used during assignment.
        oldSources.Sort(DeviceInputEvent.CompareByRank);
    }

    /// <summary>
    /// Returns the smallest non-negative id that no joystick in the list holds. The loop ends
    /// because a finite list can block at most Count values.
    /// </summary>
    private int FindFreeInputManagerId(List<DeviceInputEvent> sources)
    {
        int num = 0;
        while (true)
        {
            bool found = false;
            int num2 = sources.Count;
            for (int num3 = 0; num3 < num2; num3++)
            {
                if (sources[num3] != null && sources[num3].inputManagerId == num)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return num;
            }
            num++;
        }
    }

    private bool IsInputManagerIdFree(List<DeviceInputEvent> sources, int inputManagerId)
    {
        int num = sources.Count;
        for (int k = 0; k < num; k++)
        {
            if (sources[k] != null && sources[k].inputManagerId == inputManagerId)
            {
                return false;
            }
        }
        return true;
    }

    private bool ContainsRewiredId(List<DeviceInputEvent> sources, int rewiredId)
    {
        if (sources == null)
        {
            return false;
        }
        for (int num = 0; num < sources.Count; num++)
        {
            // Elements are dereferenced without a null check, so the list must not contain nulls
            // here.
            if (sources[num].rewiredId == rewiredId)
            {
                return true;
            }
        }
        return false;
    }

    private void ConnectPendingJoysticks(int i, List<DeviceInputEvent> sources, int j, List<DeviceInputEvent> oldSources, ControllerRegistry.EntryMatchMode stage)
    {
        // The score threshold depends on the stage: the enum's default value requires
        // CompareIdentity to score at least 2, and any other stage accepts 1.
        int num = (stage == default(ControllerRegistry.EntryMatchMode)) ? 2 : 1;
        for (int k = 0; k < i; k++)
        {
            DeviceInputEvent joystick = sources[k];
            // Joysticks that already have an input manager id were matched in an earlier stage and
            // are left alone.
            if (joystick == null || joystick.inputManagerId >= 0)
            {
                continue;
            }
            for (int l = 0; l < j; l++)
            {
                DeviceInputEvent previous = oldSources[l];
                if (previous == null)
                {
                    continue;
                }
                // A previous joystick whose rewired id already sits on a joystick in the new list
                // has been claimed, so it cannot be matched again.
                if (ContainsRewiredId(sources, previous.rewiredId))
                {
                    continue;
                }
                if (joystick.CompareIdentity(previous) >= num)
                {
                    // The matched joystick takes over the previous one's state, including its ids,
                    // and is then re-registered.
                    joystick.CopyFrom(previous);
                    registry.Register(joystick);
                }
            }
        }
    }

    private void AssignSlots(int i, List<DeviceInputEvent> sources, ControllerRegistry.EntryMatchMode stage)
    {
        for (int j = 0; j < i; j++)
        {
            DeviceInputEvent js = sources[j];
            if (js == null) continue;
            if (js.inputManagerId >= 0) continue;

            ControllerRegistry.ControllerSlot creationData = registry.FindEntry(js, stage);
            if (creationData == null) continue;
            // A registry slot whose rewired id is already used in this list is skipped, so two
            // joysticks cannot share one rewired id.
            if (ContainsRewiredId(sources, creationData.RewiredId)) continue;

            int num = creationData.LastInputManagerId;
            // A negative last id marks a slot with no usable input manager id.
            if (num < 0) continue;

            // If the slot's last input manager id is now taken, a free one is picked and written
            // back to the slot. For example, last id 1 with 1 in use and 0 free becomes 0.
            if (!IsInputManagerIdFree(sources, num))
            {
                num = FindFreeInputManagerId(sources);
                creationData.LastInputManagerId = num;
            }

            js.inputManagerId = num;
            js.rewiredId = creationData.RewiredId;

            registry.Register(js);
        }
    }

    private void TryRefreshDevices()
    {
        // A refresh request only starts an enumeration. Its result is picked up by this same
        // method on a later call once TryComplete reports it is done.
        if (needsRefresh)
        {
            ResetRefreshState();
        }

        if (pendingDevices.isBusy && pendingDevices.TryComplete())
        {
            ProcessDeviceGroups(pendingDevices.value);
        }
    }

    private void ResetRefreshState()
    {
        needsRefresh = false;

        // A request made while an enumeration is already running is absorbed into that run instead
        // of starting a second one.
        if (pendingDevices.isBusy) return;

        pendingDevices.Start();

    }

    private void ProcessDeviceGroups(List<DeviceGroup> sources)
    {
        if (HasDeviceChanges(DeviceGroup.GetDeviceInstances(sources)))
        {
            ReadJoysticks(sources);
        }
    }

    /// <summary>
    /// Checks both directions by instance GUID. A new device or a vanished joystick each count as a
    /// change, so a rebuild is triggered by a change in the set, not in its order.
    /// </summary>
    private bool HasDeviceChanges(IList<IDirectInputDevice> devices)
    {
        lock (syncLock)
        {
            int num = devices.Count;
            for (int k = 0; k < num; k++)
            {
                if (devices[k] != null && !ContainsJoystickGuid(devices[k].InstanceGuid))
                {
                    return true;
                }
            }

            int num2 = joysticks.Count;
            for (int m = 0; m < num2; m++)
            {
                if (joysticks[m] != null && !ContainsDeviceGuid(devices, joysticks[m].instanceGuid))
                {
                    return true;
                }
            }
            return false;
        }
    }

    private bool ContainsJoystickGuid(Guid instanceGuid)
    {
        // Re-entering syncLock from HasDeviceChanges is allowed because C# lock is re-entrant on
        // the same thread.
        lock (syncLock)
        {
            int count = this.joysticks.Count;
            for (int i = 0; i < count; i++)
            {
                if (this.joysticks[i] != null && this.joysticks[i].instanceGuid == instanceGuid)
                {
                    return true;
                }
            }
            return false;
        }
    }

    private bool ContainsDeviceGuid(IList<IDirectInputDevice> devices, Guid instanceGuid)
    {
        int count = devices.Count;
        for (int i = 0; i < count; i++)
        {
            if (devices[i] != null && devices[i].InstanceGuid == instanceGuid)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Raises one event per non-null joystick in sources whose instance GUID is missing from
    /// otherSources. A null otherSources makes every joystick count as missing.
    /// </summary>
    private void SyncJoystickLists(List<DeviceInputEvent> sources, List<DeviceInputEvent> otherSources, bool connected)
    {
        if (sources == null)
        {
            return;
        }

        int count = sources.Count;
        int otherCount = otherSources != null ? otherSources.Count : 0;
        for (int i = 0; i < count; i++)
        {
            DeviceInputEvent joystick = sources[i];
            if (joystick == null) continue;

            bool found = false;
            if (otherSources != null)
            {
                for (int j = 0; j < otherCount; j++)
                {
                    DeviceInputEvent other = otherSources[j];
                    if (other != null && joystick.instanceGuid == other.instanceGuid)
                    {
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                RaiseDeviceEvent(sources[i], connected);
            }
        }
    }

    private void RaiseDeviceEvent(DeviceInputEvent joystick, bool connected)
    {
        if (connected)
        {
            if (_DeviceConnectedEvent != null)
            {
                _DeviceConnectedEvent(joystick.ToBridgedController());
            }
            return;
        }

        if (_DeviceDisconnectedEvent != null)
        {
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }
}
