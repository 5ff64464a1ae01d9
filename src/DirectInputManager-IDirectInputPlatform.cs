/*
 * Tracks changes in joystick input and keeps a list of joysticks that have been seen.
 * InputStateDelta compares CurrentState with PreviousState field by field and writes the
 * differences into DeltaState. After that it moves PreviousState forward only when something
 * differed, so the next call compares against the last state that actually changed.
 * DeviceAssignmentMode keeps one InputRecord per joystick instance GUID: it refreshes the record
 * if one exists, or adds one, and then hands the kept record's index to RemoveRecords.
 */
using System.Collections.Generic;
using Rewired;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputPlatform {

    private partial class InputStateDelta {

        /// <summary>
        /// Numeric fields become current minus previous; for example, AxisLeftX of 7 now and 3
        /// before gives 4. Each loop is bounded by the length of CurrentState's array, so the
        /// matching arrays in DeltaState and PreviousState must be at least that long or the
        /// indexing throws. ElapsedTime is set on every call, whether or not anything changed.
        /// </summary>
        public void ComputeDelta(double time) {
            ElapsedTime = time;

            DeltaState.AxisLeftX =
            CurrentState.AxisLeftX - PreviousState.AxisLeftX;
            DeltaState.AxisLeftY =
            CurrentState.AxisLeftY - PreviousState.AxisLeftY;
            DeltaState.AxisRightX =
            CurrentState.AxisRightX - PreviousState.AxisRightX;
            DeltaState.AxisRightY =
            CurrentState.AxisRightY - PreviousState.AxisRightY;
            DeltaState.AxisTriggerLeft =
            CurrentState.AxisTriggerLeft - PreviousState.AxisTriggerLeft;
            DeltaState.AxisTriggerRight =
            CurrentState.AxisTriggerRight - PreviousState.AxisTriggerRight;

            for (int i = 0; i < CurrentState.AxisValues.Length; i++) {
                DeltaState.AxisValues[i] =
                CurrentState.AxisValues[i] - PreviousState.AxisValues[i];
            }
            for (int i = 0; i < CurrentState.ButtonBits.Length; i++) {
                DeltaState.ButtonBits[i] =
                CurrentState.ButtonBits[i] - PreviousState.ButtonBits[i];
            }
            // Button states are booleans, so the delta records whether the state changed rather
            // than a difference: previous true and current false gives true, and an unchanged
            // button gives false.
            for (int i = 0; i < CurrentState.ButtonStates.Length; i++) {
                DeltaState.ButtonStates[i] =
                !(CurrentState.ButtonStates[i] == PreviousState.ButtonStates[i]);
            }

            DeltaState.Spinner =
            CurrentState.Spinner - PreviousState.Spinner;
            DeltaState.Dial =
            CurrentState.Dial - PreviousState.Dial;
            DeltaState.Slider =
            CurrentState.Slider - PreviousState.Slider;
            DeltaState.Lever =
            CurrentState.Lever - PreviousState.Lever;
            DeltaState.HatAxisX =
            CurrentState.HatAxisX - PreviousState.HatAxisX;
            DeltaState.HatAxisY =
            CurrentState.HatAxisY - PreviousState.HatAxisY;

            for (int i = 0; i < CurrentState.AxisDeltas.Length; i++) {
                DeltaState.AxisDeltas[i] =
                CurrentState.AxisDeltas[i] - PreviousState.AxisDeltas[i];
            }

            DeltaState.DpadX =
            CurrentState.DpadX - PreviousState.DpadX;
            DeltaState.DpadY =
            CurrentState.DpadY - PreviousState.DpadY;
            DeltaState.Brake =
            CurrentState.Brake - PreviousState.Brake;
            DeltaState.Clutch =
            CurrentState.Clutch - PreviousState.Clutch;
            DeltaState.MotionY =
            CurrentState.MotionY - PreviousState.MotionY;
            DeltaState.MotionZ =
            CurrentState.MotionZ - PreviousState.MotionZ;

            for (int i = 0; i < CurrentState.LeftStickAxes.Length; i++) {
                DeltaState.LeftStickAxes[i] =
                CurrentState.LeftStickAxes[i] - PreviousState.LeftStickAxes[i];
            }

            DeltaState.Fader =
            CurrentState.Fader - PreviousState.Fader;
            DeltaState.Gear =
            CurrentState.Gear - PreviousState.Gear;
            DeltaState.Accelerator =
            CurrentState.Accelerator - PreviousState.Accelerator;
            DeltaState.ExtraX =
            CurrentState.ExtraX - PreviousState.ExtraX;
            DeltaState.Accelerometer =
            CurrentState.Accelerometer - PreviousState.Accelerometer;
            DeltaState.Compass =
            CurrentState.Compass - PreviousState.Compass;

            for (int i = 0; i < CurrentState.ExtraAxes.Length; i++) {
                DeltaState.ExtraAxes[i] =
                CurrentState.ExtraAxes[i] - PreviousState.ExtraAxes[i];
            }

            // PreviousState is overwritten only when a change was found. If nothing changed,
            // current already equals previous, so skipping the copy loses nothing. LastElapsedTime
            // then keeps the time of the last real change while ElapsedTime moves on. For example,
            // calls at times 1.0 (change) and 2.0 (no change) leave LastElapsedTime at 1.0 and
            // ElapsedTime at 2.0.
            HasChanges = HasNonZeroDelta();
            if (HasChanges) {
                LastElapsedTime = time;
                PreviousState.CopyFrom(CurrentState);
            }
        }

        /// <summary>
        /// Copies only ElapsedTime, PreviousState and DeltaState from the other instance.
        /// CurrentState, HasChanges and LastElapsedTime are left exactly as this instance had them.
        /// </summary>
        public void CopyFrom(DirectInputManager.InputStateDelta other) {
            ElapsedTime = other.ElapsedTime;
            PreviousState.CopyFrom(other.PreviousState);
            DeltaState.CopyFrom(other.DeltaState);
        }

        /// <summary>
        /// Checks the DeltaState fields in the same order ComputeDelta fills them and returns true
        /// at the first nonzero value or changed button. It returns false only when every field and
        /// array element is zero or unchanged. Like ComputeDelta, the array loops use
        /// CurrentState's lengths as their bounds.
        /// </summary>
        private bool HasNonZeroDelta() {
            if (DeltaState.AxisLeftX != 0) {
                return true;
            }
            if (DeltaState.AxisLeftY != 0) {
                return true;
            }
            if (DeltaState.AxisRightX != 0) {
                return true;
            }
            if (DeltaState.AxisRightY != 0) {
                return true;
            }
            if (DeltaState.AxisTriggerLeft != 0) {
                return true;
            }
            if (DeltaState.AxisTriggerRight != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.AxisValues.Length; i++) {
                if (DeltaState.AxisValues[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < CurrentState.ButtonBits.Length; i++) {
                if (DeltaState.ButtonBits[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < CurrentState.ButtonStates.Length; i++) {
                if (DeltaState.ButtonStates[i]) {
                    return true;
                }
            }
            if (DeltaState.Spinner != 0) {
                return true;
            }
            if (DeltaState.Dial != 0) {
                return true;
            }
            if (DeltaState.Slider != 0) {
                return true;
            }
            if (DeltaState.Lever != 0) {
                return true;
            }
            if (DeltaState.HatAxisX != 0) {
                return true;
            }
            if (DeltaState.HatAxisY != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.AxisDeltas.Length; i++) {
                if (DeltaState.AxisDeltas[i] != 0) {
                    return true;
                }
            }
            if (DeltaState.DpadX != 0) {
                return true;
            }
            if (DeltaState.DpadY != 0) {
                return true;
            }
            if (DeltaState.Brake != 0) {
                return true;
            }
            if (DeltaState.Clutch != 0) {
                return true;
            }
            if (DeltaState.MotionY != 0) {
                return true;
            }
            if (DeltaState.MotionZ != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.LeftStickAxes.Length; i++) {
                if (DeltaState.LeftStickAxes[i] != 0) {
                    return true;
                }
            }
            if (DeltaState.Fader != 0) {
                return true;
            }
            if (DeltaState.Gear != 0) {
                return true;
            }
            if (DeltaState.Accelerator != 0) {
                return true;
            }
            if (DeltaState.ExtraX != 0) {
                return true;
            }
            if (DeltaState.Accelerometer != 0) {
                return true;
            }
            if (DeltaState.Compass != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.ExtraAxes.Length; i++) {
                if (DeltaState.ExtraAxes[i] != 0) {
                    return true;
                }
            }
            return false;
        }
    }

    private partial class DeviceAssignmentMode {
        /// <summary>
        /// Holds one entry per joystick seen by RecordInput, looked up by instance GUID. A new
        /// entry is added only when no existing entry matches.
        /// </summary>
        private List<InputRecord> records;

        public DeviceAssignmentMode() {
            records = new List<InputRecord>();
        }

        /// <summary>
        /// A null joystick is ignored, and the list is left as it was.
        /// </summary>
        public void RecordInput(DirectInputManager.JoystickDevice joystick) {
            if (joystick == null) {
                return;
            }
            // The count is read once before the loop. The loop returns as soon as it changes
            // anything, so the list never changes size while the loop is running.
            int count = records.Count;
            for (int i = 0; i < count; i++) {
                // The first record whose instance GUID matches is refreshed in place with the
                // joystick's current ids and hardware axis, button and hat counts. Its index i is
                // then passed to RemoveRecords along with the joystick's rewired id and instance
                // GUID.
                if (records[i].Matches(joystick, DirectInputManager.DeviceAssignmentMode.MatchMode.ByInstanceGuid)) {
                    records[i].RewiredId = joystick.rewiredId;
                    records[i].InstanceGuid = joystick.instanceGuid;
                    records[i].TypeIdentifierGuid = joystick.StableGuid;
                    records[i].LastInputManagerId = joystick.inputManagerId;
                    records[i].HardwareAxisCount = joystick.BaseAxisCount;
                    records[i].HardwareButtonCount = joystick.BaseButtonCount;
                    records[i].HardwareHatCount = joystick.HatCount;
                    RemoveRecords(joystick.rewiredId, joystick.instanceGuid, i);
                    return;
                }
            }
            // No record matched, so a new record is filled from the same joystick fields as in the
            // update branch above and appended to the list.
            List<InputRecord> list = records;
            InputRecord record = new InputRecord();
            record.RewiredId = joystick.rewiredId;
            record.InstanceGuid = joystick.instanceGuid;
            record.TypeIdentifierGuid = joystick.StableGuid;
            record.LastInputManagerId = joystick.inputManagerId;
            record.HardwareAxisCount = joystick.BaseAxisCount;
            record.HardwareButtonCount = joystick.BaseButtonCount;
            record.HardwareHatCount = joystick.HatCount;
            list.Add(record);
            // The new record sits at the end of the list, so its index is Count - 1, read after
            // the Add. With two earlier records, for example, that index is 2.
            RemoveRecords(joystick.rewiredId, joystick.instanceGuid, records.Count - 1);
        }
    }
}
