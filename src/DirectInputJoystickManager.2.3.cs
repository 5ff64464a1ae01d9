/*
 * Keeps a locked list of DirectInput joystick records in step with the devices found on each scan,
 * and updates each record. A pending device list is taken in PollDeviceChanges and compared with
 * the current list by instance GUID; only a difference leads to RefreshJoysticks. RefreshJoysticks
 * builds a new list, gives it ids through ReconcileJoystickIds, compares it with the old one, and
 * swaps it in under syncLock. devices and joystickCount are the shared state, written during the
 * swap and read by UpdateJoysticks and the GUID checks while holding the same lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickSource
{
    // private

    private void RefreshJoysticks(List<DetectedDevice> list)
    {
        var controllers = new List<DeviceInfo>();

        // knownJoystickCount is rebuilt from zero on every refresh and counts only devices whose
        // useProductNameFallback is set after Initialize2.
        knownJoystickCount = 0;

        int numControllers = list != null ? list.Count : 0;

        for (int i = 0; i < numControllers; i++)
        {
            // Incomplete or null entries are dropped before any work. If Initialize2 throws, the
            // device never reaches Add, so one faulty device leaves out only itself.
            if (list[i] == null || !list[i].IsComplete) continue;

            try
            {
                DeviceInfo controller = list[i].Joystick;
                controller.Initialize2();

                if (controller.useProductNameFallback)
                {
                    knownJoystickCount++;
                }

                controllers.Add(controller);
            }
            catch (Exception)
            {
            }
        }

        if (knownJoystickCount == 0)
        {
            pollGate.Reset();
        }

        changeNotifier.SetLastValue(knownJoystickCount);

        // Everything from here on reads the old list and replaces it as one step under syncLock.
        // UpdateJoysticks and the GUID lookups therefore never see ids that are only half
        // assigned.
        lock (syncLock)
        {
            List<DeviceInfo> previousControllers = devices;
            int previousCount = joystickCount;

            int controllerCount = controllers.Count;

            // This runs before the event and the list comparisons, so handlers and
            // CompareJoystickLists see final inputManagerId and rewiredId values.
            ReconcileJoystickIds(previousCount, controllerCount, previousControllers, controllers);

            for (int i = 0; i < controllerCount; i++)
            {
                if (_UpdateControllerInfoEvent != null)
                {
                    _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(controllers[i]));
                }
            }

            // Two passes, one each way: old against new with false, then new against old with
            // true.
            CompareJoystickLists(previousControllers, controllers, false);
            CompareJoystickLists(controllers, previousControllers, true);

            ResetJoystickList(controllers, previousControllers);

            devices = controllers;

            joystickCount = controllers.Count;
        }
    }

    private void LoadJoystickProfile(DeviceInfo controller, DeviceCapabilities2 deviceInstance, out string idStr)
    {
        // idStr stays empty on every early return and on a caught exception. Callers can test it
        // with string.IsNullOrEmpty.
        idStr = string.Empty;

        if (controller == null || deviceInstance == null) return;

        var guidStr = MessageTranslator.GetProductGuidString(deviceInstance.ProductGuid);

        if (string.IsNullOrEmpty(guidStr)) return;

        try
        {
            // The GUID string is lowercased with the invariant culture, so the lookup key does not
            // depend on the current culture.
            var csvData = NativeHid.GetDeviceInfo(guidStr.ToLower(CultureInfo.InvariantCulture));

            if (csvData == null) return;

            controller.useProductNameFallback = csvData.UseProductNameFallback;
            controller.productNameFallback = csvData.ProductNameFallback;

            idStr = ProfileApplier.GetProfile(csvData, controller.productGuid, controller.defaultName, controller.productNameFallback);

            csvData.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private void UpdateJoysticks()
    {
        lock (syncLock)
        {
            // The loop is bounded by joystickCount, which RefreshJoysticks sets from the same list
            // it assigns to devices while holding the same lock.
            for (int i = 0; i < joystickCount; i++)
            {
                try
                {
                    DeviceInfo controller = devices[i];

                    if (controller == null) continue;
                    if (!controller.TryOpenSource()) continue;
                    // Virtual devices are skipped only while updatesEnabled is true. Otherwise
                    // they are updated like any other device.
                    if (updatesEnabled && controller.isVirtual) continue;

                    controller.Update();
                }
                catch
                {
                }
            }
        }
    }

    private IList<DeviceInstance> GetDirectInputDevices()
    {
        try
        {
            IList<DeviceInstance> devices = this.directInput.GetDevices(DeviceClass.GameControl, DeviceEnumFlags.AttachedOnly);

            // connectionCounter follows the size of the last enumeration and becomes 0 when the
            // result is null.
            this.connectionCounter = devices != null ? devices.Count : 0;

            return (devices);
        }
        catch
        {
            Logger.LogError("Error getting devices from Direct Input!");
            this.connectionCounter = 0;
            // On failure the caller gets an empty read-only list, not an exception.
            return (EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT);
        }
    }

    private void EnumerateDevices()
    {
        this.directInput.GetDevices();
    }

    private void ReconcileJoystickIds(int previousCount, int newCount, List<DeviceInfo> previousControllers, List<DeviceInfo> controllers)
    {
        if (newCount > 0)
        {
            // Sorting by the secondary index first makes both matching passes go through the
            // devices in a fixed order, so the same hardware tends to claim the same ids. The list
            // is put back in primary-index order at the end.
            controllers.Sort(DeviceInfo.CompareBySecondaryIndex);
        }

        if (previousCount > 0 && newCount > 0)
        {
            MatchJoysticksToDevices(newCount, controllers, previousCount, previousControllers, DeviceRegistry.MatchMode.ByInstanceGuid);
        }

        AssignUnmatchedJoysticks(newCount, controllers, DeviceRegistry.MatchMode.ByInstanceGuid);

        for (int i = 0; i < newCount; i++)
        {
            DeviceInfo controller = controllers[i];

            // An inputManagerId of zero or more counts as already assigned by the two earlier
            // passes. Only devices still below zero get fresh ids here.
            if (controller == null || controller.inputManagerId >= 0) continue;

            controller.inputManagerId = FindFreeInputManagerId(controllers);
            controller.rewiredId = newJoystickIdProvider();

            idAssigner.AddOrUpdate(controller);
        }

        controllers.Sort(DeviceInfo.CompareByPrimaryIndex);
    }

    /// <summary>
    /// Sets inputManagerId to -1 on every other entry that shares inputManagerId, leaving the entry
    /// at index as the only holder.
    /// </summary>
    private void ClearInputManagerIds(List<DeviceInfo> controllerList, int index, int inputManagerId)
    {
        int count = controllerList.Count;

        for (int j = 0; j < count; j++)
        {
            if (j == index) continue;
            if (controllerList[j] == null) continue;
            if (controllerList[j].inputManagerId != inputManagerId) continue;

            controllerList[j].inputManagerId = -1;
        }
    }

    private bool IsInputManagerIdFree(List<DeviceInfo> controllerList, int id)
    {
        int count = controllerList.Count;

        for (int j = 0; j < count; j++)
        {
            if (controllerList[j] != null && controllerList[j].inputManagerId == id) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id that no entry holds. For held ids {0, 1, 3}: 0 and 1
    /// are found, 2 is not, so it returns 2. The list is rescanned for each candidate, so the cost
    /// grows with the square of the list size.
    /// </summary>
    private int FindFreeInputManagerId(List<DeviceInfo> controllerList)
    {
        int nextId = 0;

        while (true)
        {
            bool usedId = false;
            int size = controllerList.Count;

            for (int indexJ = 0; indexJ < size; indexJ++)
            {
                if (controllerList[indexJ] == null) continue;
                if (controllerList[indexJ].inputManagerId != nextId) continue;

                usedId = true;
                break;
            }

            if (!usedId) return (nextId);

            nextId++;
        }
    }

    private bool ContainsRewiredId(List<DeviceInfo> controllerList, int rewiredId)
    {
        // A null list counts as containing no id.
        if (controllerList == null) return false;

        for (int controllerId = 0; controllerId < controllerList.Count; controllerId++)
        {
            if (controllerList[controllerId].rewiredId == rewiredId) return true;
        }

        return false;
    }

    private void MatchJoysticksToDevices(int newCount, List<DeviceInfo> controllers, int previousCount, List<DeviceInfo> previousControllers, DeviceRegistry.MatchMode mode)
    {
        // The default mode needs an identity score of 2 and any other mode needs 1.
        int requiredScore = mode == default(DeviceRegistry.MatchMode) ? 2 : 1;

        for (int i = 0; i < newCount; i++)
        {
            DeviceInfo controller = controllers[i];

            if (controller == null || controller.inputManagerId >= 0) continue;

            for (int j = 0; j < previousCount; j++)
            {
                DeviceInfo previous = previousControllers[j];

                if (previous == null) continue;
                // A previous record whose rewiredId already appears in the new list is passed
                // over, so an id that has been handed on is not given out again.
                if (ContainsRewiredId(controllers, previous.rewiredId)) continue;
                if (controller.CompareIdentity(previous) < requiredScore) continue;

                controller.CopyFrom(previous);
                idAssigner.AddOrUpdate(controller);
                // The first previous record that qualifies wins. Later candidates are not
                // compared.
                break;
            }
        }
    }

    private void AssignUnmatchedJoysticks(int count, List<DeviceInfo> controllers, DeviceRegistry.MatchMode mode)
    {
        for (int i = 0; i < count; i++)
        {
            DeviceInfo controller = controllers[i];

            if (controller == null || controller.inputManagerId >= 0) continue;

            DeviceRegistry.DeviceEntry entry = null;

            foreach (DeviceRegistry.DeviceEntry candidate in idAssigner.EnumerateMatches(controller, mode))
            {
                // The first registry candidate is taken when its RewiredId is not in use and it
                // has a recorded LastInputManagerId of zero or more.
                if (!ContainsRewiredId(controllers, candidate.RewiredId) && candidate.LastInputManagerId >= 0)
                {
                    entry = candidate;
                    break;
                }
            }

            if (entry == null) continue;

            int inputManagerId = entry.LastInputManagerId;

            // Example: the entry last had id 1, but ids 0 and 1 are held in this list. It gets 2,
            // and the entry is updated so that later lookups remember 2.
            if (!IsInputManagerIdFree(controllers, inputManagerId))
            {
                inputManagerId = FindFreeInputManagerId(controllers);
                entry.LastInputManagerId = inputManagerId;
            }

            controller.inputManagerId = inputManagerId;
            controller.rewiredId = entry.RewiredId;

            idAssigner.AddOrUpdate(controller);
        }
    }

    private void PollDeviceChanges()
    {
        if (deviceChangePending)
        {
            ResetDeviceChangeFlag();
        }

        // Pending devices are handled only when the cache holds a value and TryConsume succeeds.
        if (deviceListCache.HasValue && deviceListCache.TryConsume())
        {
            ProcessPendingDevices(deviceListCache.Value);
        }
    }

    private void ResetDeviceChangeFlag()
    {
        deviceChangePending = false;

        // The cache is cleared only when it holds no value, so a list that is waiting is kept for
        // the next poll.
        if (deviceListCache.HasValue) return;

        deviceListCache.Clear();
    }

    private void ProcessPendingDevices(List<DetectedDevice> list)
    {
        // The refresh is skipped when the instance GUID sets match. A change in order, or in a
        // device's IsComplete state, does not trigger one.
        if (HasDeviceChanges(DetectedDevice.GetDeviceInstances(list)))
        {
            RefreshJoysticks(list);
        }
    }

    private bool HasDeviceChanges(IList<DeviceInstance> availableDevices)
    {
        // The check runs both ways: a GUID that is new in the scan, or a stored device missing
        // from the scan. ContainsJoystickGuid takes syncLock again, which a C# lock allows on the
        // same thread.
        lock (syncLock)
        {
            int count = availableDevices.Count;

            for (int i = 0; i < count; i++)
            {
                if (availableDevices[i] != null && !ContainsJoystickGuid(availableDevices[i].InstanceGuid))
                {
                    return true;
                }
            }

            int controllerCount = devices.Count;

            for (int i = 0; i < controllerCount; i++)
            {
                if (devices[i] != null && !ContainsDeviceGuid(availableDevices, devices[i].instanceGuid))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool ContainsJoystickGuid(Guid guid)
    {
        lock (syncLock)
        {
            int count = devices.Count;

            for (int i = 0; i < count; i++)
            {
                if (devices[i] != null && devices[i].instanceGuid == guid)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool ContainsDeviceGuid(IList<DeviceInstance> availableDevices, Guid guid)
    {
        // No lock is needed here, because only the list passed in is read.
        int count = availableDevices.Count;

        for (int i = 0; i < count; i++)
        {
            if (availableDevices[i] != null && availableDevices[i].InstanceGuid == guid)
            {
                return true;
            }
        }

        return false;
    }
}
