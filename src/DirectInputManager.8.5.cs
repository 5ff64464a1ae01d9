/*
 * Holds two nested helpers of the DirectInput manager. InputStateDelta subtracts a stored previous
 * controller state from the current one, field by field, and records whether anything moved. Only
 * when something moved does it take the current state as the new baseline and record the change
 * time. ControllerMappingStore keeps a list of joystick records. It updates the first record
 * matched by instance GUID, or appends a new one built from the device's ids and hardware counts,
 * then hands the ids and that record's index to RemoveRecords. Lookups by match mode go through a
 * MatchEnumerator that carries the store, the joystick and the mode.
 */
using System.Collections.Generic;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager {

    private partial class InputStateDelta {

        /// <summary>
        /// ElapsedTime is set on every call, but ChangeTime and PreviousState move only when some
        /// delta is nonzero, so repeated calls with an unchanged CurrentState2 leave both
        /// untouched. Example: PreviousState.AxisB of 3 and CurrentState2.AxisB of 5 give a delta
        /// of 2. HasChanges then becomes true, ChangeTime takes time, and CurrentState2 is copied
        /// into PreviousState for the next call.
        /// </summary>
        public void ComputeDelta(double time) {
            ElapsedTime = time;
            DeltaState.AxisA = CurrentState2.AxisA - PreviousState.AxisA;
            DeltaState.AxisB = CurrentState2.AxisB - PreviousState.AxisB;
            DeltaState.AxisC = CurrentState2.AxisC - PreviousState.AxisC;
            DeltaState.AxisD = CurrentState2.AxisD - PreviousState.AxisD;
            DeltaState.AxisE = CurrentState2.AxisE - PreviousState.AxisE;
            DeltaState.AxisF = CurrentState2.AxisF - PreviousState.AxisF;

            // Each array loop is bounded by the CurrentState2 array's length, so the matching
            // DeltaState and PreviousState arrays must be at least as long, or indexing throws
            // IndexOutOfRangeException.
            for (int i = 0; i < CurrentState2.StickValues.Length; i++) {
                DeltaState.StickValues[i] = CurrentState2.StickValues[i] - PreviousState.StickValues[i];
            }

            for (int i = 0; i < CurrentState2.ButtonWords.Length; i++) {
                DeltaState.ButtonWords[i] = CurrentState2.ButtonWords[i] - PreviousState.ButtonWords[i];
            }

            // Button flags are booleans, so their delta is true wherever the flag differs, whether
            // it went on or off, rather than a numeric difference.
            for (int i = 0; i < CurrentState2.ButtonFlags.Length; i++) {
                DeltaState.ButtonFlags[i] = CurrentState2.ButtonFlags[i] != PreviousState.ButtonFlags[i];
            }

            DeltaState.TriggerLeft = CurrentState2.TriggerLeft - PreviousState.TriggerLeft;
            DeltaState.AxisThreeY = CurrentState2.AxisThreeY - PreviousState.AxisThreeY;
            DeltaState.AxisFourX = CurrentState2.AxisFourX - PreviousState.AxisFourX;
            DeltaState.AxisFourY = CurrentState2.AxisFourY - PreviousState.AxisFourY;
            DeltaState.AxisFiveX = CurrentState2.AxisFiveX - PreviousState.AxisFiveX;
            DeltaState.AxisFiveY = CurrentState2.AxisFiveY - PreviousState.AxisFiveY;

            for (int i = 0; i < CurrentState2.ShoulderAxes.Length; i++) {
                DeltaState.ShoulderAxes[i] = CurrentState2.ShoulderAxes[i] - PreviousState.ShoulderAxes[i];
            }

            DeltaState.AxisSixX = CurrentState2.AxisSixX - PreviousState.AxisSixX;
            DeltaState.AxisSixY = CurrentState2.AxisSixY - PreviousState.AxisSixY;
            DeltaState.AxisSixZ = CurrentState2.AxisSixZ - PreviousState.AxisSixZ;
            DeltaState.AxisSevenX = CurrentState2.AxisSevenX - PreviousState.AxisSevenX;
            DeltaState.AxisSevenY = CurrentState2.AxisSevenY - PreviousState.AxisSevenY;
            DeltaState.AxisSevenZ = CurrentState2.AxisSevenZ - PreviousState.AxisSevenZ;

            for (int i = 0; i < CurrentState2.BallValues.Length; i++) {
                DeltaState.BallValues[i] = CurrentState2.BallValues[i] - PreviousState.BallValues[i];
            }

            DeltaState.AxisEightX = CurrentState2.AxisEightX - PreviousState.AxisEightX;
            DeltaState.AxisEightY = CurrentState2.AxisEightY - PreviousState.AxisEightY;
            DeltaState.AxisNineX = CurrentState2.AxisNineX - PreviousState.AxisNineX;
            DeltaState.AccelX = CurrentState2.AccelX - PreviousState.AccelX;
            DeltaState.AccelY = CurrentState2.AccelY - PreviousState.AccelY;
            DeltaState.AccelZ = CurrentState2.AccelZ - PreviousState.AccelZ;

            for (int i = 0; i < CurrentState2.HatValues.Length; i++) {
                DeltaState.HatValues[i] = CurrentState2.HatValues[i] - PreviousState.HatValues[i];
            }

            // Every field's difference is written before this test, so DeltaState is complete even
            // on the early return.
            HasChanges = HasDeltaChanges();
            if (!HasChanges) return;

            ChangeTime = time;
            PreviousState.CopyFrom(CurrentState2);
        }

        /// <summary>
        /// Copies only ElapsedTime, PreviousState and DeltaState from other; CurrentState2,
        /// HasChanges and ChangeTime keep this instance's own values.
        /// </summary>
        public void CopyFrom(InputStateDelta other) {
            ElapsedTime = other.ElapsedTime;
            PreviousState.CopyFrom(other.PreviousState);
            DeltaState.CopyFrom(other.DeltaState);
        }

        /// <summary>
        /// Returns true at the first nonzero field, checked in the same order ComputeDelta fills
        /// them, with the array loops again bounded by CurrentState2 lengths. When every field is
        /// zero or false, including when the arrays are empty, the result is false.
        /// </summary>
        private bool HasDeltaChanges() {
            // AxisA is tested like every other field, so a change on that axis alone sets
            // HasChanges and advances PreviousState.
            if (DeltaState.AxisA != 0) return true;
            if (DeltaState.AxisB != 0) return true;
            if (DeltaState.AxisC != 0) return true;
            if (DeltaState.AxisD != 0) return true;
            if (DeltaState.AxisE != 0) return true;
            if (DeltaState.AxisF != 0) return true;

            for (int i = 0; i < CurrentState2.StickValues.Length; i++) {
                if (DeltaState.StickValues[i] != 0) return true;
            }
            for (int i = 0; i < CurrentState2.ButtonWords.Length; i++) {
                if (DeltaState.ButtonWords[i] != 0) return true;
            }
            for (int i = 0; i < CurrentState2.ButtonFlags.Length; i++) {
                if (DeltaState.ButtonFlags[i]) return true;
            }

            if (DeltaState.TriggerLeft != 0) return true;
            if (DeltaState.AxisThreeY != 0) return true;
            if (DeltaState.AxisFourX != 0) return true;
            if (DeltaState.AxisFourY != 0) return true;
            if (DeltaState.AxisFiveX != 0) return true;
            if (DeltaState.AxisFiveY != 0) return true;

            for (int i = 0; i < CurrentState2.ShoulderAxes.Length; i++) {
                if (DeltaState.ShoulderAxes[i] != 0) return true;
            }

            if (DeltaState.AxisSixX != 0) return true;
            if (DeltaState.AxisSixY != 0) return true;
            if (DeltaState.AxisSixZ != 0) return true;
            if (DeltaState.AxisSevenX != 0) return true;
            if (DeltaState.AxisSevenY != 0) return true;
            if (DeltaState.AxisSevenZ != 0) return true;

            for (int i = 0; i < CurrentState2.BallValues.Length; i++) {
                if (DeltaState.BallValues[i] != 0) return true;
            }

            if (DeltaState.AxisEightX != 0) return true;
            if (DeltaState.AxisEightY != 0) return true;
            if (DeltaState.AxisNineX != 0) return true;
            if (DeltaState.AccelX != 0) return true;
            if (DeltaState.AccelY != 0) return true;
            if (DeltaState.AccelZ != 0) return true;

            for (int i = 0; i < CurrentState2.HatValues.Length; i++) {
                if (DeltaState.HatValues[i] != 0) return true;
            }

            return false;
        }
    }

    private partial class ControllerMappingStore {
        /// <summary>
        /// Joystick records kept in insertion order; new records are appended at the end.
        /// </summary>
        private List<JoystickRecord> Entries;

        public ControllerMappingStore() {
            Entries = new List<JoystickRecord>();
        }

        public void AddOrUpdate(JoystickDevice joystick) {
            // A null joystick is ignored and the list is left as it was.
            if (joystick == null) return;

            // The count is read once, and the loop returns right after its first match, so the
            // list is never changed while it is being walked.
            int count = Entries.Count;
            for (int i = 0; i < count; i++) {
                if (!Entries[i].IsMatch(joystick, MatchMode.ByInstanceGuid)) continue;

                // The matched record is overwritten in place with the device's current ids and
                // hardware counts rather than replaced by a new object.
                Entries[i].RewiredId = joystick.rewiredId;
                Entries[i].InstanceGuid = joystick.instanceGuid;
                Entries[i].TypeIdentifierGuid = joystick.stableGuid;
                Entries[i].LastInputManagerId = joystick.inputManagerId;
                Entries[i].HardwareAxisCount = joystick.hardwareAxisCount;
                Entries[i].HardwareButtonCount = joystick.ButtonCount;
                Entries[i].HardwareHatCount = joystick.HatCount;
                // RemoveRecords receives the ids just written and the index of the record that
                // holds them.
                RemoveRecords(joystick.rewiredId, joystick.instanceGuid, i);
                return;
            }

            // Reached only when no existing record matched by instance GUID.
            Entries.Add(new JoystickRecord() {
                RewiredId = joystick.rewiredId,
                InstanceGuid = joystick.instanceGuid,
                TypeIdentifierGuid = joystick.stableGuid,
                LastInputManagerId = joystick.inputManagerId,
                HardwareAxisCount = joystick.hardwareAxisCount,
                HardwareButtonCount = joystick.ButtonCount,
                HardwareHatCount = joystick.HatCount
            });
            // After Add, the new record sits at Count - 1; with three earlier records, that is
            // index 3.
            RemoveRecords(joystick.rewiredId, joystick.instanceGuid, Entries.Count - 1);
        }

        /// <summary>
        /// No matching happens in this method; it only builds a MatchEnumerator, passing -2 to its
        /// constructor and giving it this store, the joystick and the match mode.
        /// </summary>
        public IEnumerable<JoystickRecord> EnumerateMatches(JoystickDevice joystick, MatchMode matchMode) {
            MatchEnumerator enumerator = new MatchEnumerator(-2);
            enumerator.Owner = this;
            enumerator.SourceJoystick = joystick;
            enumerator.SourceMatchMode = matchMode;
            return enumerator;
        }
    }
}
