/*
 * Tracks the set of attached DirectInput game controllers and keeps stable ids for them across
 * rescans. A pending change flag starts a background device query. When its result shows a
 * different set of instance GUIDs, RefreshControllers builds a new device list.
 * AssignControllerIds then gives each device ids: first from matching devices in the previous
 * list, then from change-tracker records, then fresh ones. Connect and disconnect events are
 * raised from the difference between the two lists, and then the list is swapped in. Every read or
 * write of the shared controllers list and controllerCount goes through syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Rewired.Libraries.SharpDX.DirectInput;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource
{
    private void RefreshControllers(List<ConnectedJoystick> connectedJoysticks)
    {
        // The new list is built outside the lock so that device initialization does not block
        // UpdateAllControllers; only the swap and id assignment run under syncRoot.
        List<JoystickDevice> newList = new List<JoystickDevice>();
        // addedCount counts the Bluetooth devices in this pass, and HasDeviceCountChanged reads it
        // to decide whether to watch deviceListLock.
        addedCount = 0;
        int connectedCount = (connectedJoysticks != null) ? connectedJoysticks.Count : 0;
        for (int i = 0; i < connectedCount; i++)
        {
            // Null or invalid entries are skipped; a device whose Initialize2 throws is left out
            // of the new list, so it counts as disconnected if it was present before.
            if (connectedJoysticks[i] == null || !connectedJoysticks[i].IsValid) continue;
            try
            {
                JoystickDevice device = connectedJoysticks[i].Joystick;
                device.Initialize2();
                if (device.IsBluetooth) addedCount++;
                newList.Add(device);
            }
            catch (Exception)
            {
            }
        }

        // With no Bluetooth devices found, the pending scan state is reset; the count is recorded
        // either way so a later HasStateChanged can compare against it.
        if (addedCount == 0) deviceScanPending.Reset();
        deviceListLock.SetLastState(addedCount);

        lock (syncRoot)
        {
            List<JoystickDevice> previousList = controllers;
            int previousCount = controllerCount;
            int newCount = newList.Count;
            // Ids must be assigned before the events below, so that handlers see each device's
            // final inputManagerId and rewiredId.
            AssignControllerIds(previousCount, newCount, previousList, newList);
            for (int i = 0; i < newCount; i++)
            {
                if (_UpdateControllerInfoEvent == null) continue;
                _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(newList[i]));
            }
            // Devices in the previous list whose instance GUID is absent from the new list raise
            // disconnect events, and the reverse comparison raises connect events.
            SyncControllerLists(previousList, newList, false); // removed devices
            SyncControllerLists(newList, previousList, true); // added devices
            DisposeJoysticksInList(newList, previousList);
            controllers = newList;
            controllerCount = newList.Count;
        }
    }

    /// <summary>
    /// identifier stays empty unless the layout's device file loads and parses. Any exception is
    /// swallowed, which leaves the device's Bluetooth fields untouched if the failure comes before
    /// they are set.
    /// </summary>
    private void ApplyControllerLayout(JoystickDevice device, ControllerLayout layout, out string identifier)
    {
        identifier = string.Empty;
        if (device == null || layout == null) return;
        string fileName = PathHelper.GetFileName(layout.DevicePath);
        if (string.IsNullOrEmpty(fileName)) return;

        try
        {
            // The file name is lowercased with the invariant culture so that the lookup key does
            // not vary with the user's locale.
            HidDevice hidDevice = MapLoader.Load(fileName.ToLower(CultureInfo.InvariantCulture));
            if (hidDevice == null) return;
            device.IsBluetooth = hidDevice.IsBluetooth;
            device.BluetoothName = hidDevice.BluetoothName;
            identifier = MapParser.Parse(hidDevice, device.DeviceGuid, device.ProductName, device.BluetoothName);
            hidDevice.Dispose();
        }
        catch (Exception)
        {
            // ignore lookup errors - a fallback will be used
        }
    }

    /// <summary>
    /// Runs under syncRoot so a concurrent RefreshControllers cannot swap the list mid-loop. A
    /// failure in one device is swallowed so the remaining devices still update.
    /// </summary>
    private void UpdateAllControllers()
    {
        lock (syncRoot)
        {
            for (int i = 0; i < controllerCount; i++)
            {
                try
                {
                    JoystickDevice device = controllers[i];
                    if (device == null) continue;
                    if (!device.TryStart()) continue;
                    // While ignoreInput is set, XInput-backed devices are started but not updated.
                    if (ignoreInput && device.IsXInputDevice) continue;
                    device.Update();
                }
                catch
                {
                }
            }
        }
    }

    private IList<DeviceInfo> GetDirectInputDevices()
    {
        try
        {
            IList<DeviceInfo> devices = directInput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);
            // The count is cached in deviceCount2 and becomes the baseline HasDeviceCountChanged
            // compares against. On failure the cache is set to 0 and an empty list is returned
            // instead of throwing.
            deviceCount2 = (devices != null) ? devices.Count : 0;
            return devices;
        }
        catch
        {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            deviceCount2 = 0;
            return Rewired.Utils.EmptyObjects<DeviceInfo>.EmptyReadOnlyIListT;
        }
    }

    private void RequestDeviceEnumeration()
    {
        directInput.GetDevices();
    }

    private void AssignControllerIds(int previousCount, int newCount, List<JoystickDevice> previousList, List<JoystickDevice> newList)
    {
        // Sorting by priority first means higher-priority devices claim matching previous devices
        // and tracker records before lower-priority ones. The final sort restores display order.
        if (newCount > 0) newList.Sort(JoystickDevice.CompareByPriority);

        // Previous-list matching needs both lists non-empty. Exact instance-GUID matches run
        // before the looser type-GUID pass so that an exact match is not taken by a look-alike
        // device.
        if (previousCount > 0 && newCount > 0)
        {
            AssignNewControllers(newCount, newList, previousCount, previousList, ControllerChangeTracker.ChangeKind.ByInstanceGuid);
            AssignNewControllers(newCount, newList, previousCount, previousList, ControllerChangeTracker.ChangeKind.ByTypeGuid);
        }

        MapControllersFromPool(newCount, newList, ControllerChangeTracker.ChangeKind.ByInstanceGuid);
        MapControllersFromPool(newCount, newList, ControllerChangeTracker.ChangeKind.ByTypeGuid);

        // Anything left over gets new ids
        for (int i = 0; i < newCount; i++)
        {
            JoystickDevice device = newList[i];
            // Devices still unassigned after both matching stages get the lowest free
            // inputManagerId and a new rewiredId, and are recorded in the change tracker.
            if (device == null || device.inputManagerId >= 0) continue;
            device.inputManagerId = GetNextInputManagerId(newList);
            device.rewiredId = getNewJoystickId();
            changeTracker.Upsert(device);
        }

        newList.Sort(JoystickDevice.CompareBySortOrder);
    }

    // Returns true if not in the list; false if in the list
    private bool IsIdAvailable(List<JoystickDevice> list, int inputManagerId)
    {
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            if (list[i] == null) continue;
            if (list[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    // Returns a new unused inputManagerId for this device
    private int GetNextInputManagerId(List<JoystickDevice> list)
    {
        // Find the first instance that has an empty slot as the ID
        int index = 0;
        // Finds the smallest non-negative id not used in the list by rescanning from the start
        // after each conflict. For ids {0, 2, 1}, index goes 0→1→2→3, and the scan at 3 finds no
        // match, so 3 is returned.
        bool isConflict = false;
        while (true)
        {
            isConflict = false;
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                if (list[i] == null) continue;
                if (list[i].inputManagerId != index) continue;

                index++;
                isConflict = true;
                break;
            }

            if (!isConflict) break;
        }

        return index;
    }

    /// <summary>
    /// Used to stop a previous device or tracker record from being matched once its rewiredId is
    /// already held by a device in the new list.
    /// </summary>
    private bool ContainsRewiredId(List<JoystickDevice> list, int id)
    {
        if (list == null) return false;
        for (int j = 0; j < list.Count; j++)
        {
            if (list[j].rewiredId != id) continue;
            return true;
        }
        return false;
    }

    private void AssignNewControllers(int newCount, List<JoystickDevice> newList, int previousCount, List<JoystickDevice> previousList, ControllerChangeTracker.ChangeKind kind)
    {
        // x is the minimum MatchLevel required: 2 for the instance-GUID pass and 1 for the
        // type-GUID pass.
        int x = (kind == ControllerChangeTracker.ChangeKind.ByInstanceGuid) ? 2 : 1;

        for (int i = 0; i < newCount; i++)
        {
            var best = newList[i];
            if (best == null || best.inputManagerId >= 0) continue;
            // The inner loop does not break after a match; each later previous device that still
            // passes the checks is copied onto the same new device and upserted again.
            for (int y = 0; y < previousCount; y++)
            {
                var current = previousList[y];
                if (current == null) continue;
                if (ContainsRewiredId(newList, current.rewiredId)) continue;
                if (best.MatchLevel(current) < x) continue;

                best.CopyStateFrom(current);
                changeTracker.Upsert(best);
            }
        }
    }

    private void MapControllersFromPool(int count, List<JoystickDevice> list, ControllerChangeTracker.ChangeKind kind)
    {
        for (int i = 0; i < count; i++)
        {
            var device = list[i];
            if (device == null || device.inputManagerId >= 0) continue;
            ControllerChangeTracker.ControllerAssignment record = changeTracker.FindRecord(device, kind);
            // A record whose rewiredId is already in use in this list is skipped, so two devices
            // never receive the same rewiredId from the pool.
            if (record == null || ContainsRewiredId(list, record.RewiredId)) continue;
            int inputManagerId = record.LastInputManagerId;
            if (inputManagerId < 0) continue;
            // If the remembered inputManagerId is taken, the device gets the next free one and the
            // record is updated, so later lookups return the new id.
            if (!IsIdAvailable(list, inputManagerId))
            {
                inputManagerId = GetNextInputManagerId(list);
                record.LastInputManagerId = inputManagerId;
            }
            device.inputManagerId = inputManagerId;
            device.rewiredId = record.RewiredId;
            changeTracker.Upsert(device);
        }
    }

    private void ProcessPendingChanges()
    {
        // A set flag takes precedence: it is cleared and the background query is started if not
        // already running. The query's result is only consumed on a later call when no new change
        // is flagged.
        if (deviceListChanged)
        {
            ClearPendingChangeFlag();
        }
        else if (deviceRecordsLazy.IsRunning && deviceRecordsLazy.IsCompleted())
        {
            RefreshControllerList(deviceRecordsLazy.Result);
        }
    }

    private void ClearPendingChangeFlag()
    {
        deviceListChanged = false;
        if (deviceRecordsLazy.IsRunning) return;
        deviceRecordsLazy.Start();
    }

    private void RefreshControllerList(List<ConnectedJoystick> connectedJoysticks)
    {
        // The full refresh, with id assignment and events, only happens when the set of instance
        // GUIDs differs from the current controllers.
        if (HasDeviceChanges(ConnectedJoystick.GetDeviceInstances(connectedJoysticks)))
        {
            RefreshControllers(connectedJoysticks);
        }
    }

    private bool HasDeviceChanges(IList<DeviceInfo> currentDeviceList)
    {
        // The first pass catches newly attached devices and the second catches removed ones;
        // either returns true at the first difference. ContainsInstanceGuid takes syncRoot again,
        // which is allowed because C# locks are re-entrant on the same thread.
        lock (syncRoot)
        {
            for (int i = 0; i < currentDeviceList.Count; i++)
            {
                if (currentDeviceList[i] == null) continue;
                if (ContainsInstanceGuid(currentDeviceList[i].InstanceGuid)) continue;
                return true;
            }

            for (int i = 0; i < controllers.Count; i++)
            {
                if (controllers[i] == null) continue;
                if (ContainsDeviceGuid(currentDeviceList, controllers[i].instanceGuid)) continue;
                return true;
            }
            return false;
        }
    }

    private bool ContainsInstanceGuid(Guid instanceGuid)
    {
        lock (syncRoot)
        {
            int controllerCount = controllers.Count;
            for (int i = 0; i < controllerCount; i++)
            {
                if (controllers[i] == null) continue;
                if (controllers[i].instanceGuid != instanceGuid) continue;
                return true;
            }
            return false;
        }
    }

    private bool ContainsDeviceGuid(IList<DeviceInfo> deviceList, Guid theGuid)
    {
        for (int i = 0, ilen = deviceList.Count; i < ilen; i++)
        {
            if (deviceList[i] == null) continue;
            if (deviceList[i].InstanceGuid == theGuid) return true;
        }
        return false;
    }

    // Raises an event for each device in the first list that is not in the second list
    private void SyncControllerLists(List<JoystickDevice> source, List<JoystickDevice> other, bool connected)
    {
        if (source == null) return;
        // Matching is by instance GUID only, so a device that reappears with the same GUID raises
        // no event.
        int sourceCount = (source != null) ? source.Count : 0;
        int otherCount = (other != null) ? other.Count : 0;
        for (int i = 0; i < sourceCount; i++)
        {
            var device = source[i];
            if (device == null) continue;
            bool found = false;
            if (other != null)
            {
                for (int j = 0; j < otherCount; j++)
                {
                    var match = other[j];
                    if (match == null || device.instanceGuid != match.instanceGuid) continue;
                    found = true;
                    break;
                }
            }
            if (!found) RaiseConnectionEvent(source[i], connected);
        }
    }

    private void RaiseConnectionEvent(JoystickDevice device, bool connected)
    {
        if (connected)
        {
            if (_DeviceConnectedEvent != null) _DeviceConnectedEvent(device.ToBridgedController());
        }
        else
        {
            if (_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
        }
    }

    private bool HasDeviceCountChanged()
    {
        // A change in the attached count updates the cache and reports true. With Bluetooth
        // devices present, a state change in deviceListLock also reports true even when the count
        // is the same.
        int deviceCount = directInput.GetDeviceCount(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);
        if (deviceCount2 != deviceCount)
        {
            deviceCount2 = deviceCount;
            return true;
        }
        if (addedCount > 0 && deviceListLock.HasStateChanged()) return true;
        return false;
    }
}
