/*
 * Keeps the list of DirectInput joysticks in step with the attached hardware and gives each device
 * ids that carry over when the list is rebuilt. ProcessPendingRefresh starts a listing through
 * deviceListGate when devicesChanged is set, and once that listing completes, ApplyBatchIfChanged
 * compares its instance GUIDs with the current controllers and, on any difference,
 * ProcessControllerBatch builds a new list. The new devices take ids from matching old devices
 * first, then from idPool records, then fresh ones, before connect and disconnect events are
 * raised and the list is swapped in. The controllers list and controllerCount are read and
 * replaced under deviceLock, which UpdateDevices also holds while polling.
 */
using System;
using System.Collections.Generic;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {

    /// <summary>
    /// Entries that are null, not linked, or that throw while initializing are left out of the new
    /// list, so a failing device simply drops out and is reported as disconnected further down.
    /// </summary>
    private void ProcessControllerBatch(List<ControllerBatch> batch) {
        List<JoystickDevice> newList = new List<JoystickDevice>();

        // The Bluetooth count is rebuilt from zero for every batch, so it reflects only the
        // devices that made it into this list.
        bluetoothDeviceCount = 0;
        int count = (batch != null) ? batch.Count : 0;

        for (int i = 0; i < count; i++) {
            if(batch[i] == null) continue;
            if(!batch[i].IsLinked) continue;
            try {
                JoystickDevice controller = batch[i].Joystick;
                controller.Initialize();

                if(controller.IsBluetooth)
                    bluetoothDeviceCount++;

                newList.Add(controller);
            } catch(Exception) {
                // Device is changed or no longer working
            }
        }

        if(bluetoothDeviceCount == 0) changeFlag.Reset();
        flagSource.SetLastValue(bluetoothDeviceCount);

        // The whole comparison and swap runs under deviceLock, so UpdateDevices never polls a list
        // whose ids are only partly assigned.
        lock(deviceLock) {
            var oldList = controllers;
            int oldCount = controllerCount;
            int newCount = newList.Count;

            // Ids are settled before any event is raised, so handlers see the ids the devices will
            // keep.
            SortAndAssignIds(oldCount, newCount, oldList, newList);

            for(int i = 0; i < newCount; i++) {
                if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(newList[i]));
            }

            // Raise events and update device count
            NotifyConnectionChanges(oldList, newList, false);
            // With the lists swapped, this call raises connected for new devices whose instance
            // GUID is not in the old list, after the line above raised disconnected for old
            // devices missing from the new one; for old {A,B} and new {B,C}, A is disconnected, C
            // is connected and B raises nothing.
            NotifyConnectionChanges(newList, oldList, true);
            DisposeRemovedJoysticks(newList, oldList);

            // controllerCount is set together with the list because UpdateDevices loops to
            // controllerCount rather than to the list's Count.
            controllers = newList; // Update the controllers with the new list
            controllerCount = newList.Count;
        }
    }


    /// <summary>
    /// The out string stays empty on every early return and whenever the catalog lookup throws, so
    /// callers get an empty identifier for devices with no profile.
    /// </summary>
    private void ApplyProfile(JoystickDevice joystick, DeviceDescriptor deviceInfoConfig, out string hardwareIdentifierString) {
        hardwareIdentifierString = string.Empty;

        if(joystick == null || deviceInfoConfig == null) return;

        string hardwareIdentifierLookup = PathUtility.GetFileName(deviceInfoConfig.DevicePath);
        if(string.IsNullOrEmpty(hardwareIdentifierLookup)) return;

        try {
            // The invariant-culture lowercasing keeps the lookup key the same whatever the current
            // culture is.
            DeviceCapabilities2 device = CapabilityCatalog.FindFirstDevice(hardwareIdentifierLookup.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if(device == null) return;
            joystick.IsBluetooth = device.IsBluetooth;
            joystick.BluetoothDeviceName = device.BluetoothName;
            hardwareIdentifierString = HidDeviceIdentifier.Create(device, joystick.HardwareGuid, joystick.ProductName, joystick.BluetoothDeviceName);
            device.Dispose();
        } catch(Exception) {
            // Unsupported device
        }
    }

    /// <summary>
    /// Each device is polled inside its own try, so one device throwing does not stop the rest from
    /// updating this frame.
    /// </summary>
    private void UpdateDevices() {
        lock(deviceLock) {
            for(int i = 0; i < controllerCount; i++) {
                try {
                    var controller = controllers[i];
                    if(controller == null) continue;

                    // Devices whose source cannot be brought to the foreground are not polled this frame.
                    if(!controller.TryForceForeground()) continue;
                    // While XInput is in use, XInput devices are skipped.
                    if(useXInput && controller.IsXInputDevice) continue;

                    // Update the device
                    controller.Update();
                } catch(Exception) {
                    // Device no longer being polled correctly
                }
            }
        }
    }


    /// <summary>
    /// On failure the error is logged and an empty list is returned, so callers can loop over the
    /// result without a null check.
    /// </summary>
    private IList<DeviceInstanceInfo> GetDirectInputDevices() {
        try {
            return directInput.GetDevices(DeviceClass.GameControl, EnumerationFlags.AllDevices);
        } catch(Exception) {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            return new List<DeviceInstanceInfo>();
        }
    }

    private void RefreshDevices() {
        directInput.GetDevices();
    }



    /// <summary>
    /// Matching passes walk newList in order and the first match wins, so the priority sort decides
    /// which device gets a contested id; the list is then put back in sequence order.
    /// </summary>
    private void SortAndAssignIds(int oldCount, int newCount, List<JoystickDevice> oldList, List<JoystickDevice> newList) {

        if(newCount > 0) {
            newList.Sort(JoystickDevice.CompareByPriority);
        }

        // Matching against the old list is only possible when both lists have devices; the
        // instance pass runs before the type pass so exact matches claim ids first.
        bool areListsNotEmpty = oldCount > 0 && newCount > 0;
        if(areListsNotEmpty) {
            AssignIdsFromOldList(newCount, newList, oldCount, oldList, ControllerIdPool.AssignmentPass.ByInstanceGuid);
            AssignIdsFromOldList(newCount, newList, oldCount, oldList, ControllerIdPool.AssignmentPass.ByTypeGuid);
        }

        AssignIdsFromPool(newCount, newList, ControllerIdPool.AssignmentPass.ByInstanceGuid);
        AssignIdsFromPool(newCount, newList, ControllerIdPool.AssignmentPass.ByTypeGuid);

        // Find the devices whose IDs haven't been assigned yet
        for(int i = 0; i < newCount; i++) {
            var newDevice = newList[i];
            if(newDevice == null || newDevice.inputManagerId >= 0) continue;

            // Devices still unassigned get the lowest input manager id not used in newList and a
            // new Rewired id, and are recorded in idPool so later rebuilds can find them.
            newDevice.inputManagerId = NextFreeInputManagerId(newList); // find an unused input manager id
            newDevice.rewiredId = nextJoystickId();
            idPool.AddOrUpdate(newDevice);
        }

        newList.Sort(JoystickDevice.CompareBySequence);
    }

    /// <summary>
    /// Null entries are ignored, so they never block an id.
    /// </summary>
    private bool IsIdAvailable(List<JoystickDevice> list, int inputManagerId) {
        int count = list.Count;
        for(int i = 0; i < count; i++) {
            if(list[i] == null) continue;
            if(list[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }


    /// <summary>
    /// Gets a currently unused integer ID for use as an input manager ID for a device.
    /// </summary>
    private int NextFreeInputManagerId(List<JoystickDevice> list) {
        // Counts up from zero and returns the first value no device holds; with ids 0, 1 and 3 in
        // use it returns 2. The loop ends because a finite list can hold only finitely many ids.
        int inputManagerId = 0;
        while(true) {
            bool success = true;
            int count = list.Count;
            for(int i = 0; i < count; i++) {
                if(list[i] == null) continue;
                if(list[i].inputManagerId == inputManagerId) {
                    success = false;
                    break;
                }
            }
            if(success) return inputManagerId;
            inputManagerId++;
        }
    }


    /// <summary>
    /// Used to keep one Rewired id from being given to two devices in the same list.
    /// </summary>
    private bool ContainsRewiredId(List<JoystickDevice> list, int rewiredId) {
        if(list == null) return false;
        int count = list.Count;
        for(int i = 0; i < count; i++) {
            if(list[i].rewiredId == rewiredId) return true;
        }
        return false;
    }


    private void AssignIdsFromOldList(int newDeviceCount, List<JoystickDevice> newDevices, int oldDeviceCount, List<JoystickDevice> oldDevices, ControllerIdPool.AssignmentPass pass) {
        // The instance pass demands a CompareWith score of at least 2, while the type pass accepts
        // 1.
        int minScore = (pass == ControllerIdPool.AssignmentPass.ByInstanceGuid) ? 2 : 1;

        for(int i = 0; i < newDeviceCount; i++) {
            JoystickDevice newDevice = newDevices[i];
            if(newDevice == null) continue;
            if(newDevice.inputManagerId >= 0) continue;

            for(int j = 0; j < oldDeviceCount; j++) {
                JoystickDevice oldDevice = oldDevices[j];
                if(oldDevice == null) continue;
                // Old devices whose Rewired id already appears in the new list are passed over,
                // and the break below lets each new device take state from at most one old device.
                if(ContainsRewiredId(newDevices, oldDevice.rewiredId)) continue;
                if(newDevice.CompareWith(oldDevice) < minScore) continue;

                newDevice.CopyStateFrom(oldDevice);
                idPool.AddOrUpdate(newDevice);
                break;
            }
        }
    }

    /// <summary>
    /// Only devices still without an input manager id are considered, so ids from the old-list
    /// passes are never overwritten.
    /// </summary>
    private void AssignIdsFromPool(int count, List<JoystickDevice> list, ControllerIdPool.AssignmentPass pass) {
        for(int i = 0; i < count; i++) {
            JoystickDevice device = list[i];
            if(device == null) continue;
            if(device.inputManagerId >= 0) continue;

            ControllerIdPool.InputSnapshot record = idPool.Find(device, pass);
            if(record == null) continue;
            if(ContainsRewiredId(list, record.rewiredId)) continue;

            int inputManagerId = record.lastInputManagerId;
            // A negative remembered id means the record has no usable id, so the device is left
            // for later assignment.
            if(inputManagerId < 0) continue;

            // The remembered id is reused unless another device already holds it. If it is taken,
            // a free id is chosen and saved back into the record.
            if(!IsIdAvailable(list, inputManagerId)) {
                inputManagerId = NextFreeInputManagerId(list);
                record.lastInputManagerId = inputManagerId;
            }

            device.inputManagerId = inputManagerId;
            device.rewiredId = record.rewiredId;
            idPool.AddOrUpdate(device);
        }
    }

    private void ProcessPendingRefresh() {
        // A pending change starts the gate once it is not running. A change flagged while it runs
        // stays flagged and starts a new listing after this one is taken.
        if(devicesChanged) {
            StartPendingRefresh();
        }
        // The result is read only after TryComplete reports success, so an unfinished listing is
        // left for a later call.
        if(deviceListGate.IsStarted && deviceListGate.TryComplete()) {
            ApplyBatchIfChanged(deviceListGate.Result);
        }
    }

    private void StartPendingRefresh() {
        // Returning while the gate runs leaves devicesChanged set, which is what lets a change
        // flagged mid-listing start another one afterwards.
        if(deviceListGate.IsStarted) return;
        // The flag is cleared before starting, so a change flagged after this point is not lost.
        devicesChanged = false;
        deviceListGate.Start();
    }

    private void ApplyBatchIfChanged(List<ControllerBatch> batch) {
        if(HasDeviceListChanged(ControllerBatch.GetDeviceInstances(batch))) {
            ProcessControllerBatch(batch);
        }
    }

    /// <summary>
    /// The check runs both ways: any listed GUID missing from controllers, or any controller GUID
    /// missing from the listing, counts as a change. The same set in another order returns false.
    /// The nested lock taken in ContainsInstanceGuid is allowed because C# locks can be re-entered
    /// by the same thread.
    /// </summary>
    private bool HasDeviceListChanged(IList<DeviceInstanceInfo> devices) {
        lock(deviceLock) {
            int count = devices.Count;
            for(int i = 0; i < count; i++) {
                if(devices[i] != null && !ContainsInstanceGuid(devices[i].InstanceGuid)) return true;
            }
            int controllersCount = controllers.Count;
            for(int i = 0; i < controllersCount; i++) {
                if(controllers[i] != null && !HasDeviceWithGuid(devices, controllers[i].instanceGuid)) return true;
            }
        }
        return false;
    }

    private bool ContainsInstanceGuid(Guid instanceGuid) {
        lock(deviceLock) {
            int count = controllers.Count;
            for(int i = 0; i < count; i++) {
                if(controllers[i] == null) continue;
                if(controllers[i].instanceGuid == instanceGuid) return true;
            }
        }
        return false;
    }

    private bool HasDeviceWithGuid(IList<DeviceInstanceInfo> devices, Guid instanceGuid) {
        int count = devices.Count;
        for(int i = 0; i < count; i++) {
            if(devices[i] != null && devices[i].InstanceGuid == instanceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// A device is reported only when no entry in otherList has the same instance GUID; a null
    /// otherList reports every device in list.
    /// </summary>
    private void NotifyConnectionChanges(List<JoystickDevice> list, List<JoystickDevice> otherList, bool connected) {
        if(list == null) return;
        int count = list.Count;
        int otherCount = (otherList != null) ? otherList.Count : 0;

        for(int i = 0; i < count; i++) {
            JoystickDevice device = list[i];
            if(device == null) continue;

            bool found = false;
            if(otherList != null) {
                for(int j = 0; j < otherCount; j++) {
                    JoystickDevice other = otherList[j];
                    if(other == null) continue;
                    if(device.instanceGuid == other.instanceGuid) {
                        found = true;
                        break;
                    }
                }
            }
            if(found) continue;

            RaiseConnectionEvent(list[i], connected);
        }
    }

    /// <summary>
    /// Connected events receive the bridged controller, and disconnected events receive event args
    /// built from the device.
    /// </summary>
    private void RaiseConnectionEvent(JoystickDevice device, bool connected) {
        if(connected) {
            // Send device connected event
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(device.ToBridgedController());
            return;
        }

        // Send device disconnected event
        if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
    }
}
