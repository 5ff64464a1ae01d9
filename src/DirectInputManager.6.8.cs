/*
 * Measures how a device's latest input state differs from the last accepted state, and keeps a
 * list of device records tied to DirectInput devices. StateBuffer.ComputeDelta subtracts the
 * filtered snapshot from the current one field by field and marks buttons as changed or unchanged.
 * Only when some difference exists does it record the time and promote the current state to
 * filtered. DeviceMapRegistry.Register either updates the entry that matches a device by instance
 * GUID or appends a new one, then passes that entry's index to RemoveMatching. FindEntry returns
 * the first entry that matches under a chosen mode.
 */
using System.Collections.Generic;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput {

    private partial class StateBuffer {

        /// <summary>
        /// lastTime is set on every call, even when nothing changed. Each numeric delta is current
        /// minus filtered: for example, a filtered LeftStickY of 0.25 and a current value of 0.75
        /// give a delta of 0.5.
        /// </summary>
        public void ComputeDelta(float time) {
            lastTime = time;

            deltaState.LeftStickX2 = currentState.LeftStickX2 - filteredState.LeftStickX2;
            deltaState.LeftStickY = currentState.LeftStickY - filteredState.LeftStickY;
            deltaState.RightStickX = currentState.RightStickX - filteredState.RightStickX;
            deltaState.LeftStickX = currentState.LeftStickX - filteredState.LeftStickX;
            deltaState.DPadX = currentState.DPadX - filteredState.DPadX;
            deltaState.DPadY = currentState.DPadY - filteredState.DPadY;

            // Every loop is bounded by the currentState array length, so the deltaState and
            // filteredState arrays must be at least as long or indexing throws.
            for (int i = 0; i < currentState.ExtraAxes.Length; i++) {
                deltaState.ExtraAxes[i] = currentState.ExtraAxes[i] - filteredState.ExtraAxes[i];
            }
            for (int i = 0; i < currentState.HatValues.Length; i++) {
                deltaState.HatValues[i] = currentState.HatValues[i] - filteredState.HatValues[i];
            }
            for (int i = 0; i < currentState.ButtonStates.Length; i++) {
                // Buttons hold a bool, where true means the state differs from filtered; a press
                // and a release look the same here.
                deltaState.ButtonStates[i] = currentState.ButtonStates[i] != filteredState.ButtonStates[i];
            }

            deltaState.PointerX = currentState.PointerX - filteredState.PointerX;
            deltaState.PointerY = currentState.PointerY - filteredState.PointerY;
            deltaState.ScrollX = currentState.ScrollX - filteredState.ScrollX;
            deltaState.ScrollY = currentState.ScrollY - filteredState.ScrollY;
            deltaState.DPadUp = currentState.DPadUp - filteredState.DPadUp;
            deltaState.DPadDown = currentState.DPadDown - filteredState.DPadDown;

            for (int i = 0; i < currentState.SliderValues.Length; i++) {
                deltaState.SliderValues[i] = currentState.SliderValues[i] - filteredState.SliderValues[i];
            }

            deltaState.AccelX = currentState.AccelX - filteredState.AccelX;
            deltaState.AccelY = currentState.AccelY - filteredState.AccelY;
            deltaState.AccelZ = currentState.AccelZ - filteredState.AccelZ;
            deltaState.Axis4 = currentState.Axis4 - filteredState.Axis4;
            deltaState.Axis5 = currentState.Axis5 - filteredState.Axis5;
            deltaState.Axis6 = currentState.Axis6 - filteredState.Axis6;

            for (int i = 0; i < currentState.TouchAxes.Length; i++) {
                deltaState.TouchAxes[i] = currentState.TouchAxes[i] - filteredState.TouchAxes[i];
            }

            deltaState.Axis7 = currentState.Axis7 - filteredState.Axis7;
            deltaState.Axis8 = currentState.Axis8 - filteredState.Axis8;
            deltaState.Axis9 = currentState.Axis9 - filteredState.Axis9;
            deltaState.Axis10 = currentState.Axis10 - filteredState.Axis10;
            deltaState.Axis11 = currentState.Axis11 - filteredState.Axis11;
            deltaState.Axis12 = currentState.Axis12 - filteredState.Axis12;

            for (int i = 0; i < currentState.MotionValues.Length; i++) {
                deltaState.MotionValues[i] = currentState.MotionValues[i] - filteredState.MotionValues[i];
            }

            // The result is kept in the hasChanges field so that it can be read after this call.
            hasChanges = HasChanges();
            // With no difference, filteredState and eventTimeout keep their earlier values.
            if (!hasChanges) return;

            eventTimeout = time;
            // After a change, the next call measures against this snapshot, so a value that is
            // held steady yields zero deltas on the following call.
            filteredState.CopyFrom(currentState);
        }

        /// <summary>
        /// Only lastTime, filteredState and deltaState are copied; currentState, hasChanges and
        /// eventTimeout keep this buffer's own values.
        /// </summary>
        public void CopyFrom(StateBuffer other) {
            lastTime = other.lastTime;
            filteredState.CopyFrom(other.filteredState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Reads only deltaState, which ComputeDelta must fill first. The comparison with zero is
        /// exact, so any nonzero float counts as a change. It returns at the first nonzero field,
        /// so the order of checks does not change the result.
        /// </summary>
        private bool HasChanges() {
            if (deltaState.LeftStickX2 != 0) return true;
            if (deltaState.LeftStickY != 0) return true;
            if (deltaState.RightStickX != 0) return true;
            if (deltaState.LeftStickX != 0) return true;
            if (deltaState.DPadX != 0) return true;
            if (deltaState.DPadY != 0) return true;

            for (int i = 0; i < currentState.ExtraAxes.Length; i++) {
                if (deltaState.ExtraAxes[i] != 0) return true;
            }
            for (int i = 0; i < currentState.HatValues.Length; i++) {
                if (deltaState.HatValues[i] != 0) return true;
            }
            for (int i = 0; i < currentState.ButtonStates.Length; i++) {
                if (deltaState.ButtonStates[i]) return true;
            }

            if (deltaState.PointerX != 0) return true;
            if (deltaState.PointerY != 0) return true;
            if (deltaState.ScrollX != 0) return true;
            if (deltaState.ScrollY != 0) return true;
            if (deltaState.DPadUp != 0) return true;
            if (deltaState.DPadDown != 0) return true;

            for (int i = 0; i < currentState.SliderValues.Length; i++) {
                if (deltaState.SliderValues[i] != 0) return true;
            }

            if (deltaState.AccelX != 0) return true;
            if (deltaState.AccelY != 0) return true;
            if (deltaState.AccelZ != 0) return true;
            if (deltaState.Axis4 != 0) return true;
            if (deltaState.Axis5 != 0) return true;
            if (deltaState.Axis6 != 0) return true;

            for (int i = 0; i < currentState.TouchAxes.Length; i++) {
                if (deltaState.TouchAxes[i] != 0) return true;
            }

            if (deltaState.Axis7 != 0) return true;
            if (deltaState.Axis8 != 0) return true;
            if (deltaState.Axis9 != 0) return true;
            if (deltaState.Axis10 != 0) return true;
            if (deltaState.Axis11 != 0) return true;
            if (deltaState.Axis12 != 0) return true;

            for (int i = 0; i < currentState.MotionValues.Length; i++) {
                if (deltaState.MotionValues[i] != 0) return true;
            }

            return false;
        }
    }

    private partial class DeviceMapRegistry {

        /// <summary>
        /// Order matters, because FindEntry returns the first entry that matches.
        /// </summary>
        private List<DeviceEntry> entries;

        public DeviceMapRegistry() {
            entries = new List<DeviceEntry>();
        }

        public void Register(DirectInputDevice device) {
            // A null device is ignored and the list is left untouched.
            if (device == null) return;

            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                // Lookup here always uses ByInstanceGuid, whatever mode later callers pass to
                // FindEntry.
                if (!entries[i].MatchesJoystick(device, DeviceSyncMode.ByInstanceGuid)) continue;
                entries[i].RewiredId = device.rewiredId;
                entries[i].InstanceGuid = device.instanceGuid;
                entries[i].TypeIdentifierGuid = device.persistentGuidValue;
                entries[i].LastInputManagerId = device.inputManagerId;
                entries[i].HardwareAxisCount = device.sourceAxisCount;
                entries[i].HardwareButtonCount = device.ButtonCount;
                entries[i].HardwareHatCount = device.HatCount;
                // The matched entry now carries the device's current ids and hardware counts. Its
                // index goes to RemoveMatching, and the early return means only the first match is
                // updated.
                RemoveMatching(device.rewiredId, device.instanceGuid, i);
                return;
            }

            // No entry matched, so a new one is filled from the device and appended at the end.
            // Its index is therefore entries.Count - 1 when it is passed on.
            DeviceEntry entry = new DeviceEntry();
            entry.RewiredId = device.rewiredId;
            entry.InstanceGuid = device.instanceGuid;
            entry.TypeIdentifierGuid = device.persistentGuidValue;
            entry.LastInputManagerId = device.inputManagerId;
            entry.HardwareAxisCount = device.sourceAxisCount;
            entry.HardwareButtonCount = device.ButtonCount;
            entry.HardwareHatCount = device.HatCount;
            entries.Add(entry);
            RemoveMatching(device.rewiredId, device.instanceGuid, entries.Count - 1);
        }

        /// <summary>
        /// Scans in list order under the given mode and returns null when the list is empty or
        /// nothing matches.
        /// </summary>
        public DeviceEntry FindEntry(DirectInputDevice device, DeviceSyncMode mode) {
            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                if (entries[i].MatchesJoystick(device, mode)) return entries[i];
            }
            return null;
        }
    }
}
