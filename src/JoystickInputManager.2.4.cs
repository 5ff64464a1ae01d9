/*
 * Keeps the joystick list in step with devices found by a background scan. PollDeviceChanges
 * starts a scan when devicesChanged is set; when the scan finishes, HasDeviceChanges compares its
 * results with the current devices by instance GUID, and RefreshJoysticks runs only if they
 * differ. The refresh initializes each complete device and then, under syncLock, gives it ids
 * through MergeJoystickLists, raises the update event, syncs and disposes, and swaps the list.
 * UpdateJoysticks polls the controllers under the same lock, so it never sees a list that is only
 * half built.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Globalization;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputManager
{
    #region Private Functions
    private void RefreshJoysticks(List<DeviceInfo> deviceInfoList)
    {
        // A null list counts as empty, so the refresh ends with an empty device list and a reset
        // readyState.
        int deviceInfoCount = (deviceInfoList == null) ? 0 : deviceInfoList.Count;
        List<ControllerMapRequest> newControllerList = new List<ControllerMapRequest>();
        // Counts only controllers that report IsBluetoothDevice after Initialize succeeds, not
        // every controller added.
        lastDeviceCount = 0;

        // Go through the device list and initialize all controllers in it
        for (int i = 0; i < deviceInfoCount; i++) {
            if (deviceInfoList[i] == null) continue;
            // Incomplete entries never reach the new list, so a previously connected device with
            // an incomplete entry is treated as removed.
            if (!deviceInfoList[i].IsComplete) continue;
            // A device whose Initialize throws is left out of the new list, and the loop moves on
            // to the rest.
            try
            {
                var controller = deviceInfoList[i].joystick;
                controller.Initialize();
                if (controller.IsBluetoothDevice) lastDeviceCount++;
                newControllerList.Add(controller);
            }
            catch (Exception) // Catch any exceptions the driver wants to throw
            {
            }
        }
        if (lastDeviceCount == 0) readyState.Reset();
        sharedState.SetLastValue(lastDeviceCount);

        // Connect the controllers
        lock (syncLock) { // lock since this might change data being enumerated
            // The old list and count are captured before the merge, which reads the old
            // controllers and writes ids onto the new ones.
            var oldControllerList = devices;
            var oldControllerListCount = deviceTotal;
            var newControllerListCount = newControllerList.Count;
            // Must run before the event loop so handlers see the assigned ids and the final sort
            // order.
            MergeJoystickLists(oldControllerListCount, newControllerListCount, oldControllerList, newControllerList);
            for (int i = 0; i < newControllerListCount; i++)
            {
                // A null event means there are no subscribers, so nothing is raised.
                if (_UpdateControllerInfoEvent == null) continue;
                _UpdateControllerInfoEvent.Invoke(new Rewired.UpdateControllerInfoEventArgs(newControllerList[i]));
            }
            // Runs old-to-new with the flag false, then new-to-old with it true, before disposal
            // and before devices is replaced, while both lists are still in hand.
            SyncDeviceLists(oldControllerList, newControllerList, false);
            SyncDeviceLists(newControllerList, oldControllerList, true);
            DisposeRemovedDevices(newControllerList, oldControllerList);
            // Replaced last and inside the lock, with deviceTotal set to match, because
            // UpdateJoysticks indexes devices up to deviceTotal.
            devices = newControllerList;
            deviceTotal = newControllerList.Count;
        }
    }

    private void LoadJoystickInfo(ControllerMapRequest joystick, DeviceHandle handle, out string name)
    {
        // Set first so that name is empty after every early return or exception.
        name = string.Empty;
        if (joystick == null || handle == null) return;

        string devicePath = DeviceNameResolver.GetDevicePath(handle.DeviceId);
        if (string.IsNullOrEmpty(devicePath)) return;

        try
        {
            // Lowercasing with the invariant culture makes the path the same on every system
            // locale.
            HidDevice hidDevice = RawInputNative.OpenHidDevice(devicePath.ToLower(CultureInfo.InvariantCulture));
            if (hidDevice == null) return;
            // These properties are written to the joystick before the name is built, so they stay
            // set even if building the name throws.
            joystick.IsBluetoothDevice = hidDevice.IsBluetooth;
            joystick.BluetoothDeviceName = hidDevice.BluetoothName;
            name = DeviceNameBuilder.BuildName(hidDevice, joystick.PidVidGuid, joystick.ProductName, joystick.BluetoothDeviceName);
            hidDevice.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private void UpdateJoysticks()
    {
        lock (syncLock)
        {
            // Loop through all the connected controllers and update them
            for (int i = 0; i < deviceTotal; i++)
            {
                try
                {
                    // The index is valid because deviceTotal is always set to devices.Count when
                    // the list is swapped.
                    var controller = devices[i];
                    if (controller == null) continue;
                    // A controller whose source can't be initialized is skipped on this call and
                    // tried again on the next one.
                    if (!controller.TryInitializeSource()) continue;
                    if (useXInput && controller.IsXInputDevice) continue;
                    // An exception from one controller skips only that controller; the others
                    // still update.
                    controller.Update();
                }
                catch { }
            }
        }
    }

    private IList<DeviceInstance> GetDirectInputDevices()
    {
        try
        {
            var devices = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumFlags.AllDevices);
            // reconnectCount holds the number of devices found, or 0 on a null result or a
            // failure.
            reconnectCount = (devices != null) ? devices.Count : 0;
            return devices;
        }
        catch
        {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            reconnectCount = 0;
            // Returns a shared empty list rather than null, so callers can read Count without a
            // check.
            return Rewired.Utils.EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT;
        }
    }

    private void EnumerateDevices()
    {
        directInput.GetDevices();
    }

    private void PollDeviceChanges()
    {
        // BeginDeviceScan clears the flag even when a scan is already running, and then starts no
        // second scan.
        if (devicesChanged) BeginDeviceScan();
        // TryFinish is called only while a scan runs, so each finished result is processed once.
        if (deviceListState.IsRunning && deviceListState.TryFinish())
        {
            ProcessDeviceGroup(deviceListState.Result);
        }
    }

    private void BeginDeviceScan()
    {
        devicesChanged = false;
        if (deviceListState.IsRunning) return;
        deviceListState.Start();
    }

    private void ProcessDeviceGroup(List<DeviceInfo> deviceInfoList)
    {
        // Only instance GUIDs are compared; a device whose GUID is in both sets doesn't trigger a
        // refresh.
        if (HasDeviceChanges(DeviceInfo.ToDeviceInstances(deviceInfoList)))
        {
            RefreshJoysticks(deviceInfoList);
        }
    }

    #region Coordinating and Ensuring Data Stability
    private void MergeJoystickLists(int oldControllerListCount, int newControllerListCount, List<ControllerMapRequest> oldControllerList, List<ControllerMapRequest> newControllerList)
    {
        if (newControllerListCount > 0) newControllerList.Sort(ControllerMapRequest.CompareByDeviceIndex);

        if (oldControllerListCount > 0 && newControllerListCount > 0)
        {
            // The order is: match a previous controller, then a cache record, then a fresh id in
            // the loop below.
            AssignExistingIds(newControllerListCount, newControllerList, oldControllerListCount, oldControllerList, ControllerMapRegistry.MatchCriteria.InstanceGuid);
        }
        AssignNewIds(newControllerListCount, newControllerList, ControllerMapRegistry.MatchCriteria.InstanceGuid);

        // Any controller still without an Input Manager id is brand new
        ControllerMapRequest ctrl;
        for (int i = 0; i < newControllerListCount; i++)
        {
            ctrl = newControllerList[i];
            // An inputManagerId of -1 or lower means no id yet; controllers that already have one
            // keep it.
            if (ctrl == null || ctrl.inputManagerId >= 0) continue;
            // The search runs over the list being filled, so ids given out in this loop count:
            // with 0 and 2 taken, the first new controller gets 1 and the next gets 3.
            ctrl.inputManagerId = FindFreeInputManagerId(newControllerList);
            ctrl.rewiredId = newJoystickIdProvider();
            stateCache.Upsert(ctrl);
        }

        newControllerList.Sort(ControllerMapRequest.CompareBySortIndex);
    }

    /// <summary>
    /// Sets inputManagerId to -1 on every non-null controller except the one at skipIndex that
    /// holds the given id.
    /// </summary>
    private void ClearInputManagerIds(List<ControllerMapRequest> controllerList, int skipIndex, int inputManagerId)
    {
        int controllerListCount = controllerList.Count;
        for (int i = 0; i < controllerListCount; i++)
        {
            if (i == skipIndex || controllerList[i] == null) continue;
            if (controllerList[i].inputManagerId != inputManagerId) continue;
            controllerList[i].inputManagerId = -1;
        }
    }

    private bool IsInputManagerIdFree(List<ControllerMapRequest> controllerList, int inputManagerIndex)
    {
        int controllerListCount;

        controllerListCount = controllerList.Count;
        for (int i = 0; i < controllerListCount; i++)
        {
            if (controllerList[i] == null) continue;
            if (controllerList[i].inputManagerId == inputManagerIndex)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id that no controller holds; for ids {0,1,3} it tries 0
    /// and 1, finds both, and returns 2. The loop ends because the list is finite.
    /// </summary>
    private int FindFreeInputManagerId(List<ControllerMapRequest> controllerList)
    {
        bool foundIndex;
        int result, controllerListCount;

        result = 0;
        while (true)
        {
            foundIndex = false;
            controllerListCount = controllerList.Count;
            for (int i = 0; i < controllerListCount; i++)
            {
                if (controllerList[i] == null || controllerList[i].inputManagerId != result) continue;
                foundIndex = true;
                break;
            }
            if (!foundIndex) return result;
            result++;
        }
    }

    private bool ContainsRewiredId(List<ControllerMapRequest> controllerList, int rewiredId)
    {
        if (controllerList == null) return false;
        for (int i = 0; i < controllerList.Count; i++)
        {
            if (controllerList[i].rewiredId == rewiredId)
            {
                return true;
            }
        }
        return false;
    }

    private void AssignExistingIds(int newControllerListCount, List<ControllerMapRequest> newControllerList, int oldControllerListCount, List<ControllerMapRequest> oldControllerList, ControllerMapRegistry.MatchCriteria criteria)
    {
        // The default criteria needs a match score of at least 2, and any other criteria needs 1.
        int requiredScore = criteria == default(ControllerMapRegistry.MatchCriteria) ? 2 : 1;
        ControllerMapRequest ctrl, oldCtrl;

        for (int i = 0; i < newControllerListCount; i++)
        {
            ctrl = newControllerList[i];
            if (ctrl == null || ctrl.inputManagerId >= 0) continue;

            for (int j = 0; j < oldControllerListCount; j++)
            {
                oldCtrl = oldControllerList[j];
                if (oldCtrl == null) continue;
                // Old controllers whose rewired id already appears in the new list are skipped,
                // which keeps rewired ids unique in the new list.
                if (ContainsRewiredId(newControllerList, oldCtrl.rewiredId)) continue;
                if (ctrl.GetMatchScore(oldCtrl) < requiredScore) continue;
                ctrl.CopyStateFrom(oldCtrl);
                stateCache.Upsert(ctrl);
                // The first old controller that scores high enough wins.
                break;
            }
        }
    }

    private void AssignNewIds(int newControllerListCount, List<ControllerMapRequest> newControllerList, ControllerMapRegistry.MatchCriteria criteria)
    {
        // Find devices that were reconnected and handle them
        ControllerMapRequest ctrl;
        int inputManagerIndex;

        for (int i = 0; i < newControllerListCount; i++)
        {
            ctrl = newControllerList[i];
            if (ctrl == null || ctrl.inputManagerId >= 0) continue;

            // Check for devices that we have cached
            ControllerMapRegistry.ControllerMapEntry joyCache = null;
            // Takes the first cache record whose rewired id isn't in use and that has a valid last
            // input manager id.
            foreach (var cacheEntry in stateCache.GetRecords(ctrl, criteria))
            {
                if (ContainsRewiredId(newControllerList, cacheEntry.rewiredId)) continue;
                if (cacheEntry.lastInputManagerId < 0) continue;
                joyCache = cacheEntry;
                break;
            }

            // A controller with no usable record keeps -1 and gets fresh ids in
            // MergeJoystickLists.
            if (joyCache == null) continue;

            // The device is cached
            inputManagerIndex = joyCache.lastInputManagerId;

            // Make sure the cached device Input Manager index isn't already in use
            if (!IsInputManagerIdFree(newControllerList, inputManagerIndex))
            {
                // Cached device input manager index is already in use
                // Generate a new device index for it
                inputManagerIndex = FindFreeInputManagerId(newControllerList);
                // Update the cache
                joyCache.lastInputManagerId = inputManagerIndex;
            }
            // If the cached id was already taken, a free id has been found and written back to the
            // cache record before it is applied here.
            ctrl.inputManagerId = inputManagerIndex;
            ctrl.rewiredId = joyCache.rewiredId;
            stateCache.Upsert(ctrl);
        }
    }
    #endregion

    #region Device Information 
    private bool HasDeviceChanges(IList<DeviceInstance> deviceInstances)
    {
        // ContainsJoystickGuid locks syncLock again; C# lock is reentrant on the same thread, so
        // this nesting doesn't deadlock.
        lock (syncLock) {
            int deviceCount, i, ctrlCount;
            deviceCount = deviceInstances.Count;
            for (i = 0; i < deviceCount; i++)
            {
                // Any scanned GUID that no current controller has means a device was added.
                if (deviceInstances[i] == null || ContainsJoystickGuid(deviceInstances[i].InstanceGuid)) continue;
                return true;
            }

            ctrlCount = devices.Count;
            for (i = 0; i < ctrlCount; i++)
            {
                // Check null
                if (devices[i] == null) continue;
                // Any current controller missing from the scan means a device was removed.
                if (!ContainsDeviceGuid(deviceInstances, devices[i].instanceGuid)) return true;
            }
        }
        return false;
    }

    private bool ContainsJoystickGuid(Guid instanceGuid)
    {
        bool hasDevice;
        int controllerListCount;
        lock (syncLock) {
            hasDevice = false;
            controllerListCount = devices.Count;
            for (int i = 0; i < controllerListCount; i++)
            {
                if (devices[i] == null) continue;
                if (devices[i].instanceGuid == instanceGuid)
                {
                    hasDevice = true;
                    break;
                }
            }
        }
        return hasDevice;
    }

    /// <summary>
    /// A linear scan that skips null entries; it returns false for an empty list.
    /// </summary>
    private bool ContainsDeviceGuid(IList<DeviceInstance> list, Guid id)
    {
        int devicesCount = list.Count;
        for (int i = 0; i < devicesCount; i++)
        {
            if (list[i] == null || list[i].InstanceGuid != id) continue;
            return true;
        }

        return false;
    }
    #endregion
    #endregion
}
