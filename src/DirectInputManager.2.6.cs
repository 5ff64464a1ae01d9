internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager {
    // Methods
    private void RebuildJoysticks(System.Collections.Generic.List<DeviceEnumerator> devices) {
        // Builds a fresh joystick list from the enumerated devices, then swaps it in under
        // syncLock. A null or invalid enumerator is skipped, and an exception while reading one
        // device drops only that device. Along the way, newCount counts how many of the kept
        // joysticks report IsBluetoothDevice.
        System.Collections.Generic.List<JoystickDevice> current = new System.Collections.Generic.List<JoystickDevice>();
        newCount = 0;
        int deviceCount = devices != null ? devices.Count : 0;
        for (int index = 0; index < deviceCount; index++) {
            if (devices[index] == null || !devices[index].IsValid) {
                continue;
            }
            try {
                JoystickDevice joystick = devices[index].Joystick;
                joystick.Initialize2();
                if (joystick.IsBluetoothDevice) {
                    newCount++;
                }
                current.Add(joystick);
            } catch (System.Exception) {
            }
        }
        // When no Bluetooth joystick was found, pendingChanges is reset. In either case the
        // Bluetooth count is stored in deviceChangeDetector.
        if (newCount == 0) {
            pendingChanges.Reset();
        }
        deviceChangeDetector.SetLastValue(newCount);
        lock (syncLock) {
            System.Collections.Generic.List<JoystickDevice> previous = joysticks;
            int previousCount = joystickCount;
            int currentCount = current.Count;
            // AssignJoystickIds sorts current in place and leaves it ordered by device index. It
            // also gives every entry ids before any event is raised, so handlers see final ids.
            AssignJoystickIds(previousCount, currentCount, previous, current);
            for (int index = 0; index < currentCount; index++) {
                if (_UpdateControllerInfoEvent != null) {
                    _UpdateControllerInfoEvent.Invoke(new Rewired.UpdateControllerInfoEventArgs(current[index]));
                }
            }
            // Sends a disconnection event for each previous joystick whose instanceGuid is absent
            // from current. The next call swaps the lists to send a connection event for each
            // joystick that is new in current.
            SendConnectionEvents(previous, current, false);
            SendConnectionEvents(current, previous, true);
            DisconnectMissingJoysticks(current, previous);
            // joysticks and joystickCount change together inside the lock, so UpdateJoysticks
            // never sees a count that disagrees with the list.
            joysticks = current;
            joystickCount = current.Count;
        }
    }
    /// <summary>
    /// Leaves name empty when the joystick, the descriptor or the hardware id is missing, when no
    /// config matches, or when any step throws.
    /// </summary>
    private void ReadDeviceConfig(JoystickDevice joystick, DeviceDescriptor descriptor, out string name) {
        name = string.Empty;
        if (joystick == null || descriptor == null) {
            return;
        }
        string hardwareId = InputCodeConverter.GetHardwareId(descriptor.DevicePath);
        if (string.IsNullOrEmpty(hardwareId)) {
            return;
        }
        try {
            // The hardware id is lowercased with the invariant culture, so the lookup key does not
            // depend on the machine's locale.
            DeviceConfig config = ConfigLookup.Find(hardwareId.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if (config == null) {
                return;
            }
            joystick.IsBluetoothDevice = config.IsBluetooth;
            joystick.bluetoothDeviceName = config.BluetoothName;
            name = ConfigFormatter.Format(config, joystick.hashSeed, joystick.fallbackName, joystick.bluetoothDeviceName);
            config.Dispose();
        } catch (System.Exception) {
        }
    }
    /// <summary>
    /// Holds syncLock for the whole pass, so RebuildJoysticks cannot replace the list mid-update. A
    /// joystick is updated only if TryStartSource succeeds. Virtual joysticks are also skipped
    /// while skipDisconnected is set. An exception from one joystick is swallowed so the others
    /// still update.
    /// </summary>
    private void UpdateJoysticks() {
        lock (syncLock) {
            for (int index = 0; index < joystickCount; index++) {
                try {
                    JoystickDevice joystick = joysticks[index];
                    if (joystick == null || !joystick.TryStartSource()) {
                        continue;
                    }
                    if (skipDisconnected && joystick.isVirtual) {
                        continue;
                    }
                    joystick.Update();
                } catch {
                }
            }
        }
    }
    /// <summary>
    /// On failure it logs the error, sets deviceCount2 to 0 and returns the shared empty read-only
    /// list. A null result from GetDevices also yields a count of 0.
    /// </summary>
    private System.Collections.Generic.IList<HardwareJoystickInfo> GetAttachedDevices() {
        try {
            System.Collections.Generic.IList<HardwareJoystickInfo> devices = directInput.GetDevices(PhaseKind.PhaseFour, DeviceFilter.AttachedOnly);
            deviceCount2 = devices != null ? devices.Count : 0;
            return devices;
        } catch {
            Rewired.Logger.LogError("Error getting devices from Direct Input!");
            deviceCount2 = 0;
            return Rewired.Utils.EmptyObjects<HardwareJoystickInfo>.EmptyReadOnlyIListT;
        }
    }
    private void PollDirectInputDevices() {
        // The returned list is discarded.
        directInput.GetDevices();
    }
    /// <summary>
    /// Assigns ids in three passes, and each pass touches only entries whose inputManagerId is
    /// still negative. The first reclaims ids from the previous list, the second restores them from
    /// stored records, and the last hands out the lowest free inputManagerId and a new rewiredId.
    /// </summary>
    private void AssignJoystickIds(int previousCount, int currentCount, System.Collections.Generic.List<JoystickDevice> previous, System.Collections.Generic.List<JoystickDevice> current) {
        if (currentCount > 0) {
            // Sorting by CompareBySortPriority first lets earlier entries claim reclaimed and free
            // ids before later ones.
            current.Sort(new System.Comparison<JoystickDevice>(JoystickDevice.CompareBySortPriority));
        }
        if (previousCount > 0 && currentCount > 0) {
            MatchPreviousJoysticks(currentCount, current, previousCount, previous, ControllerMappingStore.MatchMode.ByInstanceGuid);
        }
        MatchStoredJoysticks(currentCount, current, ControllerMappingStore.MatchMode.ByInstanceGuid);
        for (int index = 0; index < currentCount; index++) {
            JoystickDevice joystick = current[index];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            joystick.inputManagerId = GetNextFreeInputManagerId(current);
            joystick.rewiredId = newJoystickIdProvider.Invoke();
            inputState.AddOrUpdate(joystick);
        }
        // The final order by device index is what callers and the swapped-in list see.
        current.Sort(new System.Comparison<JoystickDevice>(JoystickDevice.CompareByDeviceIndex));
    }
    private bool IsInputManagerIdFree(System.Collections.Generic.List<JoystickDevice> list, int inputManagerId) {
        int count = list.Count;
        for (int index = 0; index < count; index++) {
            if (list[index] != null && list[index].inputManagerId == inputManagerId) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Scans upward from 0 for the first id that no non-null entry uses. For example, with ids {0,
    /// 1, 3} taken it returns 2, and with an empty list it returns 0. The cost grows with the
    /// square of the list size.
    /// </summary>
    private int GetNextFreeInputManagerId(System.Collections.Generic.List<JoystickDevice> list) {
        int id = 0;
        while (true) {
            bool used = false;
            int count = list.Count;
            for (int index = 0; index < count; index++) {
                if (list[index] != null && list[index].inputManagerId == id) {
                    used = true;
                    break;
                }
            }
            if (!used) {
                return id;
            }
            id++;
        }
    }
    /// <summary>
    /// Elements are not null-checked here, unlike IsInputManagerIdFree.
    /// </summary>
    private bool ContainsRewiredId(System.Collections.Generic.List<JoystickDevice> list, int rewiredId) {
        if (list == null) {
            return false;
        }
        for (int index = 0; index < list.Count; index++) {
            if (list[index].rewiredId == rewiredId) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Copies state from each previous joystick that scores high enough. A previous joystick is
    /// skipped if its rewiredId already appears in current, so the same rewiredId is not given out
    /// twice.
    /// </summary>
    private void MatchPreviousJoysticks(int currentCount, System.Collections.Generic.List<JoystickDevice> current, int previousCount, System.Collections.Generic.List<JoystickDevice> previous, ControllerMappingStore.MatchMode mode) {
        // The default MatchMode value requires a MatchScore of at least 2; any other mode accepts
        // a score of 1.
        int requiredScore = mode == default(ControllerMappingStore.MatchMode) ? 2 : 1;
        for (int currentIndex = 0; currentIndex < currentCount; currentIndex++) {
            JoystickDevice joystick = current[currentIndex];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            for (int previousIndex = 0; previousIndex < previousCount; previousIndex++) {
                JoystickDevice old = previous[previousIndex];
                if (old == null || ContainsRewiredId(current, old.rewiredId)) {
                    continue;
                }
                if (joystick.MatchScore(old) < requiredScore) {
                    continue;
                }
                joystick.CopyStateFrom(old);
                inputState.AddOrUpdate(joystick);
            }
        }
    }
    /// <summary>
    /// For each unassigned joystick, takes the first stored record from EnumerateMatches that has a
    /// non-negative LastInputManagerId and whose RewiredId is not yet used in current.
    /// </summary>
    private void MatchStoredJoysticks(int count, System.Collections.Generic.List<JoystickDevice> current, ControllerMappingStore.MatchMode mode) {
        for (int index = 0; index < count; index++) {
            JoystickDevice joystick = current[index];
            if (joystick == null || joystick.inputManagerId >= 0) {
                continue;
            }
            ControllerMappingStore.JoystickRecord match = null;
            foreach (ControllerMappingStore.JoystickRecord record in inputState.EnumerateMatches(joystick, mode)) {
                if (!ContainsRewiredId(current, record.RewiredId) && record.LastInputManagerId >= 0) {
                    match = record;
                    break;
                }
            }
            if (match == null) {
                continue;
            }
            int inputManagerId = match.LastInputManagerId;
            // If the remembered id is already held, the lowest free id is used and written back to
            // the record. For example, a record remembering 1 while ids 0 and 1 are taken gets 2.
            if (!IsInputManagerIdFree(current, inputManagerId)) {
                inputManagerId = GetNextFreeInputManagerId(current);
                match.LastInputManagerId = inputManagerId;
            }
            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = match.RewiredId;
            inputState.AddOrUpdate(joystick);
        }
    }
    /// <summary>
    /// Each call can start a refresh when needsRefresh is set. It applies the cached device list
    /// only once the running refresh reports complete.
    /// </summary>
    private void ProcessDeviceChanges() {
        if (needsRefresh) {
            BeginDeviceListRefresh();
        }
        if (deviceListCache.IsRunning && deviceListCache.IsComplete()) {
            ApplyDeviceList(deviceListCache.Result);
        }
    }
    private void BeginDeviceListRefresh() {
        // The flag is cleared before starting, and Start is skipped while a refresh is running, so
        // repeated requests never restart one in progress.
        needsRefresh = false;
        if (!deviceListCache.IsRunning) {
            deviceListCache.Start();
        }
    }
    private void ApplyDeviceList(System.Collections.Generic.List<DeviceEnumerator> devices) {
        // A rebuild happens only when the set of instance GUIDs differs from the current
        // joysticks. Order changes alone trigger nothing.
        if (HaveDevicesChanged(DeviceEnumerator.ToDeviceInfoList(devices))) {
            RebuildJoysticks(devices);
        }
    }
    /// <summary>
    /// Compares in both directions by instance GUID. A reported device that is unknown counts as a
    /// change, and so does a known joystick that was not reported. The nested locks in
    /// IsKnownJoystick are fine because a C# lock can be re-entered by the thread that holds it.
    /// </summary>
    private bool HaveDevicesChanged(System.Collections.Generic.IList<HardwareJoystickInfo> devices) {
        lock (syncLock) {
            int deviceCount = devices.Count;
            for (int index = 0; index < deviceCount; index++) {
                if (devices[index] != null && !IsKnownJoystick(devices[index].InstanceGuid)) {
                    return true;
                }
            }
            int count = joysticks.Count;
            for (int index = 0; index < count; index++) {
                if (joysticks[index] != null && !ContainsDevice(devices, joysticks[index].instanceGuid)) {
                    return true;
                }
            }
        }
        return false;
    }
    private bool IsKnownJoystick(System.Guid instanceGuid) {
        lock (syncLock) {
            int count = joysticks.Count;
            for (int index = 0; index < count; index++) {
                if (joysticks[index] != null && joysticks[index].instanceGuid == instanceGuid) {
                    return true;
                }
            }
        }
        return false;
    }
    private bool ContainsDevice(System.Collections.Generic.IList<HardwareJoystickInfo> devices, System.Guid instanceGuid) {
        int count = devices.Count;
        for (int index = 0; index < count; index++) {
            if (devices[index] != null && devices[index].InstanceGuid == instanceGuid) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Raises one event for each non-null joystick in source whose instanceGuid does not appear in
    /// other. A null other means every non-null joystick in source gets an event.
    /// </summary>
    private void SendConnectionEvents(System.Collections.Generic.List<JoystickDevice> source, System.Collections.Generic.List<JoystickDevice> other, bool connected) {
        if (source == null) {
            return;
        }
        int sourceCount = source.Count;
        int otherCount = other != null ? other.Count : 0;
        for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++) {
            JoystickDevice joystick = source[sourceIndex];
            if (joystick == null) {
                continue;
            }
            bool found = false;
            if (other != null) {
                for (int otherIndex = 0; otherIndex < otherCount; otherIndex++) {
                    JoystickDevice otherJoystick = other[otherIndex];
                    if (otherJoystick != null && joystick.instanceGuid == otherJoystick.instanceGuid) {
                        found = true;
                        break;
                    }
                }
            }
            if (!found) {
                SendConnectionEvent(source[sourceIndex], connected);
            }
        }
    }
    /// <summary>
    /// A connection passes the bridged controller to _DeviceConnectedEvent. A disconnection passes
    /// disconnection args to _DeviceDisconnectedEvent. Either event is skipped when it has no
    /// subscribers.
    /// </summary>
    private void SendConnectionEvent(JoystickDevice joystick, bool connected) {
        if (connected) {
            if (_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent.Invoke(joystick.ToBridgedController());
            }
            return;
        }
        if (_DeviceDisconnectedEvent != null) {
            _DeviceDisconnectedEvent.Invoke(joystick.ToControllerDisconnectedEventArgs());
        }
    }
}
