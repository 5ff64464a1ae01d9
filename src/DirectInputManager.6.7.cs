/*
 * Tracks input state for DirectInput devices in two parts. InputStateDiff diffs a current state
 * against a stored baseline and raises a change flag. ComputeDelta fills deltaState field by field
 * and asks HasAnyChange whether any entry is nonzero or true. Only when it is does the baseline
 * move forward and eventTimeout take the passed value. ControllerRegistry keeps slots in insertion
 * order: Register updates a slot found by instance GUID or appends a new one, and FindEntry
 * returns the first slot matching a given mode.
 */
using System.Collections.Generic;
using Rewired;

internal partial class DirectInputManager : PlatformInputManager, IInputManagerPlatform {

    private partial class InputStateDiff {
        /// <summary>
        /// Each delta is currentState minus pendingState, so pendingState is the baseline that
        /// changes are measured from. For example, LeftStickX 120 now against 100 in the baseline
        /// gives a delta of 20 and a change. The baseline then becomes 120, so an identical next
        /// sample gives 0.
        /// </summary>
        public void ComputeDelta(float value) {
// currentValue is stored on every call, while eventTimeout below gets the value only when
// something changed.
currentValue = value;
            // Array loops run to currentState's lengths, so the deltaState and pendingState arrays
            // must be at least as long or indexing throws.
            for (int i = 0; i < currentState.SecondaryAxes.Length; i++) {
                deltaState.SecondaryAxes[i] = currentState.SecondaryAxes[i] - pendingState.SecondaryAxes[i];
            }
            deltaState.GyroX = currentState.GyroX - pendingState.GyroX;
            for (int i = 0; i < currentState.ButtonWords.Length; i++) {
                deltaState.ButtonWords[i] = currentState.ButtonWords[i] - pendingState.ButtonWords[i];
            }
            // Buttons have no numeric difference; a delta entry is true when the pressed state
            // differs from the baseline, whichever way it flipped.
            for (int i = 0; i < currentState.ButtonStates.Length; i++) {
                deltaState.ButtonStates[i] = !(currentState.ButtonStates[i] == pendingState.ButtonStates[i]);
            }
            for (int i = 0; i < currentState.QuaternaryAxes.Length; i++) {
                deltaState.QuaternaryAxes[i] = currentState.QuaternaryAxes[i] - pendingState.QuaternaryAxes[i];
            }
            for (int i = 0; i < currentState.PrimaryAxes.Length; i++) {
                deltaState.PrimaryAxes[i] = currentState.PrimaryAxes[i] - pendingState.PrimaryAxes[i];
            }
            deltaState.Dial3 = currentState.Dial3 - pendingState.Dial3;
            for (int i = 0; i < currentState.Rotations.Length; i++) {
                deltaState.Rotations[i] = currentState.Rotations[i] - pendingState.Rotations[i];
            }
            deltaState.Accelerator = currentState.Accelerator - pendingState.Accelerator;
            deltaState.Clutch = currentState.Clutch - pendingState.Clutch;
            deltaState.Handle = currentState.Handle - pendingState.Handle;
            deltaState.LeftStickX = currentState.LeftStickX - pendingState.LeftStickX;
            deltaState.LeftStickY = currentState.LeftStickY - pendingState.LeftStickY;
            deltaState.RightStickX = currentState.RightStickX - pendingState.RightStickX;
            deltaState.LeftTrigger = currentState.LeftTrigger - pendingState.LeftTrigger;
            deltaState.RightTrigger = currentState.RightTrigger - pendingState.RightTrigger;
            deltaState.GyroY = currentState.GyroY - pendingState.GyroY;
            deltaState.GyroZ = currentState.GyroZ - pendingState.GyroZ;
            deltaState.AccelX = currentState.AccelX - pendingState.AccelX;
            deltaState.AccelY = currentState.AccelY - pendingState.AccelY;
            deltaState.AccelZ = currentState.AccelZ - pendingState.AccelZ;
            deltaState.Aileron = currentState.Aileron - pendingState.Aileron;
            deltaState.Elevator = currentState.Elevator - pendingState.Elevator;
            deltaState.Brake = currentState.Brake - pendingState.Brake;
            deltaState.PadX = currentState.PadX - pendingState.PadX;
            deltaState.PadY = currentState.PadY - pendingState.PadY;
            deltaState.PadZ = currentState.PadZ - pendingState.PadZ;
            deltaState.BatteryLevel = currentState.BatteryLevel - pendingState.BatteryLevel;
            deltaState.Dial2 = currentState.Dial2 - pendingState.Dial2;
            deltaState.ThumbLeftX = currentState.ThumbLeftX - pendingState.ThumbLeftX;
            // HasAnyChange tests every field filled above, so a difference in any single axis,
            // button, sensor or battery value counts as a change.
            changeDetected = HasAnyChange();
            if (changeDetected) {
                eventTimeout = value;
                // Copying only on change is enough: when nothing changed, every delta is zero and
                // current already equals the baseline.
                pendingState.CopyFrom(currentState);
            }

        }

        /// <summary>
        /// Takes currentValue and deep-copies the baseline and delta from the other diff through
        /// their own CopyFrom. It leaves this instance's currentState, changeDetected and
        /// eventTimeout as they were.
        /// </summary>
        public void CopyFrom(DirectInputManager.InputStateDiff other) {
            currentValue = other.currentValue;
            pendingState.CopyFrom(other.pendingState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Returns true at the first nonzero delta or flipped button; the order of the checks only
        /// affects how early it returns, not the result. It reads deltaState as ComputeDelta just
        /// left it, so it must run after all deltas are filled.
        /// </summary>
        private bool HasAnyChange() {
            if (deltaState.LeftStickX != 0) {
                return true;
            }
            if (deltaState.LeftStickY != 0) {
                return true;
            }
            if (deltaState.RightStickX != 0) {
                return true;
            }
            // Bounds come from currentState, matching the loops in ComputeDelta.
            for (int i = 0; i < currentState.SecondaryAxes.Length; i++) {
                if (deltaState.SecondaryAxes[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < currentState.ButtonWords.Length; i++) {
                if (deltaState.ButtonWords[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < currentState.ButtonStates.Length; i++) {
                if (deltaState.ButtonStates[i]) {
                    return true;
                }
            }
            if (deltaState.GyroX != 0) {
                return true;
            }
            if (deltaState.GyroY != 0) {
                return true;
            }
            if (deltaState.GyroZ != 0) {
                return true;
            }
            if (deltaState.AccelX != 0) {
                return true;
            }
            if (deltaState.AccelY != 0) {
                return true;
            }
            if (deltaState.AccelZ != 0) {
                return true;
            }
            for (int i = 0; i < currentState.QuaternaryAxes.Length; i++) {
                if (deltaState.QuaternaryAxes[i] != 0) {
                    return true;
                }
            }
            if (deltaState.Aileron != 0) {
                return true;
            }
            if (deltaState.Elevator != 0) {
                return true;
            }
            if (deltaState.Brake != 0) {
                return true;
            }
            for (int i = 0; i < currentState.PrimaryAxes.Length; i++) {
                if (deltaState.PrimaryAxes[i] != 0) {
                    return true;
                }
            }
            if (deltaState.PadX != 0) {
                return true;
            }
            if (deltaState.PadY != 0) {
                return true;
            }
            if (deltaState.PadZ != 0) {
                return true;
            }
            if (deltaState.BatteryLevel != 0) {
                return true;
            }
            if (deltaState.Dial2 != 0) {
                return true;
            }
            if (deltaState.Dial3 != 0) {
                return true;
            }
            for (int i = 0; i < currentState.Rotations.Length; i++) {
                if (deltaState.Rotations[i] != 0) {
                    return true;
                }
            }
            if (deltaState.Accelerator != 0) {
                return true;
            }
            if (deltaState.Clutch != 0) {
                return true;
            }
            if (deltaState.Handle != 0) {
                return true;
            }
            if (deltaState.LeftTrigger != 0) {
                return true;
            }
            if (deltaState.RightTrigger != 0) {
                return true;
            }
            if (deltaState.ThumbLeftX != 0) {
                return true;
            }
            return false;
        }
    }

    private partial class ControllerRegistry {
        /// <summary>
        /// Slots in insertion order; FindEntry returns the earliest match, so order decides which
        /// slot wins when several match.
        /// </summary>
        private List<ControllerSlot> entries;
        public ControllerRegistry() {
            entries = new List<ControllerSlot>();
        }

        /// <summary>
        /// A null device is ignored. A device whose instance GUID matches an existing slot
        /// refreshes that slot in place instead of adding a second one for the same instance.
        /// </summary>
        public void Register(DeviceInputEvent device) {
            if (device == null)
                return;
            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                // The first slot matching by instance GUID wins; later matches are not looked at.
                if (entries[i].Matches(device, EntryMatchMode.ByInstanceGuid)) {
                    // Every stored field is overwritten, so the slot reflects the latest report
                    // for that instance, including its Rewired id and hardware counts.
                    entries[i].RewiredId = device.rewiredId;
                    entries[i].InstanceGuid = device.instanceGuid;
                    entries[i].TypeIdentifierGuid = device.stableGuid;
                    entries[i].LastInputManagerId = device.inputManagerId;
                    entries[i].HardwareAxisCount = device.hardwareAxisCount;
                    entries[i].HardwareButtonCount = device.ButtonCount;
                    entries[i].HardwareHatCount = device.HatCount;
                    // The index of the slot just updated is passed along with the id and GUID, so
                    // RemoveRecords can tell the kept slot apart from other records.
                    RemoveRecords(device.rewiredId, device.instanceGuid, i);
                    return;
                }
            }
            // No slot matched, so a new one is built from the same device fields and appended at
            // the end.
            List<DirectInputManager.ControllerRegistry.ControllerSlot> list = entries;
            DirectInputManager.ControllerRegistry.ControllerSlot slot = new DirectInputManager.ControllerRegistry.ControllerSlot();
            slot.RewiredId = device.rewiredId;
            slot.InstanceGuid = device.instanceGuid;
            slot.TypeIdentifierGuid = device.stableGuid;
            slot.LastInputManagerId = device.inputManagerId;
            slot.HardwareAxisCount = device.hardwareAxisCount;
            slot.HardwareButtonCount = device.ButtonCount;
            slot.HardwareHatCount = device.HatCount;
            list.Add(slot);
            // The new slot is last, so its index is Count - 1; RemoveRecords receives it as in the
            // update branch.
            RemoveRecords(device.rewiredId, device.instanceGuid, entries.Count - 1);
        }

        /// <summary>
        /// Matching rules depend on mode, and the first slot in list order that satisfies them is
        /// returned.
        /// </summary>
        public ControllerSlot FindEntry(DeviceInputEvent device, EntryMatchMode mode) {
            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                if (entries[i].Matches(device, mode)) {
                    return entries[i];
                }
            }
            // Null means no slot matched; callers must check before using the result.
            return null;
        }
    }
}
