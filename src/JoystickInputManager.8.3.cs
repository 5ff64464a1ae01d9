/*
 * Tracks how a controller's input changes between polls and keeps a list of known controllers.
 * InputStateDiff subtracts the previous snapshot from the current one into deltaState, counts any
 * nonzero axis difference or flipped button as a change, and only then records changedAt and moves
 * previousState forward. ControllerMapRegistry holds one entry per matched controller instance:
 * Upsert refreshes the first entry whose instance guid matches or appends a new one, and in both
 * cases then calls RemoveRecords with that entry's index. ContainsEntry answers lookups against
 * the same list using whatever match criteria the caller picks.
 */
using Rewired;
using System.Collections.Generic;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputManager {

    private partial class InputStateDiff {

        /// <summary>
        /// currentState must already hold the newest reading. lastTimestamp is set on every call,
        /// but changedAt only when something moved. Each array loop runs to the length of
        /// currentState's array, so deltaState and previousState need arrays at least that long.
        /// </summary>
        public void ComputeDelta(double timestamp) {
            lastTimestamp = timestamp;

            // Compute diff (subtract most values)
            deltaState.AxisLeftTrigger = currentState.AxisLeftTrigger - previousState.AxisLeftTrigger;
            deltaState.AxisMisc12 = currentState.AxisMisc12 - previousState.AxisMisc12;
            deltaState.AxisMisc9 = currentState.AxisMisc9 - previousState.AxisMisc9;
            deltaState.AxisMisc10 = currentState.AxisMisc10 - previousState.AxisMisc10;
            deltaState.AxisMisc11 = currentState.AxisMisc11 - previousState.AxisMisc11;
            // Stick, trigger, hat and slider arrays are differenced element by element; for
            // example a previous value of 0.25 and a current value of 0.75 give a delta of 0.5,
            // and a stick returning to rest gives a negative delta.
            for(int i = 0; i < currentState.RightStickAxes.Length; i++) deltaState.RightStickAxes[i] = currentState.RightStickAxes[i] - previousState.RightStickAxes[i];
            for(int i = 0; i < currentState.LeftStickAxes.Length; i++) deltaState.LeftStickAxes[i] = currentState.LeftStickAxes[i] - previousState.LeftStickAxes[i];
            deltaState.AxisMisc14 = currentState.AxisMisc14 - previousState.AxisMisc14;
            deltaState.AxisMisc15 = currentState.AxisMisc15 - previousState.AxisMisc15;
            deltaState.AxisMisc16 = currentState.AxisMisc16 - previousState.AxisMisc16;
            deltaState.AxisMisc17 = currentState.AxisMisc17 - previousState.AxisMisc17;
            deltaState.AxisMisc19 = currentState.AxisMisc19 - previousState.AxisMisc19;
            for(int i = 0; i < currentState.TriggerAxes.Length; i++) deltaState.TriggerAxes[i] = currentState.TriggerAxes[i] - previousState.TriggerAxes[i];
            for(int i = 0; i < currentState.HatValues.Length; i++) deltaState.HatValues[i] = currentState.HatValues[i] - previousState.HatValues[i];
            deltaState.AxisMisc13 = currentState.AxisMisc13 - previousState.AxisMisc13;
            deltaState.AxisLeftStickY = currentState.AxisLeftStickY - previousState.AxisLeftStickY;
            deltaState.AxisRightStickX = currentState.AxisRightStickX - previousState.AxisRightStickX;
            deltaState.AxisDpadX = currentState.AxisDpadX - previousState.AxisDpadX;
            deltaState.AxisDpadY = currentState.AxisDpadY - previousState.AxisDpadY;
            deltaState.AxisMisc18 = currentState.AxisMisc18 - previousState.AxisMisc18;
            deltaState.AxisMisc1 = currentState.AxisMisc1 - previousState.AxisMisc1;
            // Buttons are booleans, so the delta marks a press or a release rather than a
            // difference: previous false and current true gives true, and two equal states give
            // false.
            for(int i = 0; i < currentState.ButtonStates.Length; i++) deltaState.ButtonStates[i] = currentState.ButtonStates[i] != previousState.ButtonStates[i];
            for(int i = 0; i < currentState.SliderAxes.Length; i++) deltaState.SliderAxes[i] = currentState.SliderAxes[i] - previousState.SliderAxes[i];
            deltaState.AxisMisc8 = currentState.AxisMisc8 - previousState.AxisMisc8;
            deltaState.AxisMisc2 = currentState.AxisMisc2 - previousState.AxisMisc2;
            deltaState.AxisMisc3 = currentState.AxisMisc3 - previousState.AxisMisc3;
            deltaState.AxisMisc4 = currentState.AxisMisc4 - previousState.AxisMisc4;
            deltaState.AxisMisc5 = currentState.AxisMisc5 - previousState.AxisMisc5;
            deltaState.AxisMisc6 = currentState.AxisMisc6 - previousState.AxisMisc6;
            deltaState.AxisMisc7 = currentState.AxisMisc7 - previousState.AxisMisc7;

            // Check for changes
            hasChanges = DetectChanges();

            // Because previousState only advances here, a poll with no change leaves it where it
            // was. When every delta is zero the two snapshots already hold equal values, so
            // skipping the copy loses nothing.
            if(hasChanges) {
                changedAt = timestamp; // set event time
                previousState.CopyFrom(currentState); // copy current to last
            }
        }

        /// <summary>
        /// Copies lastTimestamp, previousState and deltaState from the other instance;
        /// currentState, changedAt and hasChanges keep this instance's own values.
        /// </summary>
        public void CopyFrom(InputStateDiff other) {
            lastTimestamp = other.lastTimestamp;
            previousState.CopyFrom(other.previousState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Returns true at the first nonzero axis delta or set button flag, so the order of the
        /// checks affects only how soon it stops, not the result. A NaN delta compares unequal to
        /// zero and also counts as a change.
        /// </summary>
        private bool DetectChanges() {
            if(deltaState.AxisLeftTrigger != 0.0f) return true;
            if(deltaState.AxisMisc12 != 0.0f) return true;
            if(deltaState.AxisMisc9 != 0.0f) return true;
            if(deltaState.AxisMisc10 != 0.0f) return true;
            if(deltaState.AxisMisc11 != 0.0f) return true;
            for(int i = 0; i < currentState.RightStickAxes.Length; i++) if(deltaState.RightStickAxes[i] != 0.0f) return true;
            for(int i = 0; i < currentState.LeftStickAxes.Length; i++) if(deltaState.LeftStickAxes[i] != 0.0f) return true;
            if(deltaState.AxisMisc14 != 0.0f) return true;
            if(deltaState.AxisMisc15 != 0.0f) return true;
            if(deltaState.AxisMisc16 != 0.0f) return true;
            if(deltaState.AxisMisc17 != 0.0f) return true;
            if(deltaState.AxisMisc19 != 0.0f) return true;
            for(int i = 0; i < currentState.TriggerAxes.Length; i++) if(deltaState.TriggerAxes[i] != 0.0f) return true;
            for(int i = 0; i < currentState.HatValues.Length; i++) if(deltaState.HatValues[i] != 0.0f) return true;
            if(deltaState.AxisMisc13 != 0.0f) return true;
            if(deltaState.AxisLeftStickY != 0.0f) return true;
            if(deltaState.AxisRightStickX != 0.0f) return true;
            if(deltaState.AxisDpadX != 0.0f) return true;
            if(deltaState.AxisDpadY != 0.0f) return true;
            if(deltaState.AxisMisc18 != 0.0f) return true;
            if(deltaState.AxisMisc1 != 0.0f) return true;
            for(int i = 0; i < currentState.ButtonStates.Length; i++) if(deltaState.ButtonStates[i]) return true;
            for(int i = 0; i < currentState.SliderAxes.Length; i++) if(deltaState.SliderAxes[i] != 0.0f) return true;
            if(deltaState.AxisMisc8 != 0.0f) return true;
            if(deltaState.AxisMisc2 != 0.0f) return true;
            if(deltaState.AxisMisc3 != 0.0f) return true;
            if(deltaState.AxisMisc4 != 0.0f) return true;
            if(deltaState.AxisMisc5 != 0.0f) return true;
            if(deltaState.AxisMisc6 != 0.0f) return true;
            if(deltaState.AxisMisc7 != 0.0f) return true;

            // nothing changed
            return false;
        }
    }

    private partial class ControllerMapRegistry {

        /// <summary>
        /// Entries stay in insertion order, and an entry's position in this list is the index that
        /// Upsert passes to RemoveRecords.
        /// </summary>
        private List<ControllerMapEntry> entries;

        public ControllerMapRegistry() {
            entries = new System.Collections.Generic.List<ControllerMapEntry>();
        }

        /// <summary>
        /// A null request is ignored without touching the list. Matching uses only
        /// MatchCriteria.InstanceGuid, so an entry with the same rewiredId but a different instance
        /// is not updated here and gets a new entry appended instead.
        /// </summary>
        public void Upsert(ControllerMapRequest request) {
            if(request == null) return;

            // The count is read once; the loop returns as soon as it updates a match, so the list
            // is not resized while the loop runs.
            int count = entries.Count;
            for(int i = 0; i < count; i++) {
                if(!entries[i].Matches(request, MatchCriteria.InstanceGuid)) continue;

                // Found an existing entry
                entries[i].rewiredId = request.rewiredId;
                entries[i].instanceGuid2 = request.instanceGuid;
                entries[i].typeIdentifierGuid = request.TypeIdentifierGuid;
                entries[i].lastInputManagerId = request.inputManagerId;
                entries[i].hardwareAxisCount = request.HardwareAxisCount;
                entries[i].hardwareButtonCount = request.ButtonCount;
                entries[i].hardwareHatCount = request.HardwareHatCount;
                // Receives the index of the entry just refreshed, the same arguments the append
                // path below passes with the new entry's index.
                RemoveRecords(request.rewiredId, request.instanceGuid, i);
                return;
            }

            // Entry not found, add a new one
            ControllerMapEntry e = new ControllerMapEntry();
            e.rewiredId = request.rewiredId;
            e.instanceGuid2 = request.instanceGuid;
            e.typeIdentifierGuid = request.TypeIdentifierGuid;
            e.lastInputManagerId = request.inputManagerId;
            e.hardwareAxisCount = request.HardwareAxisCount;
            e.hardwareButtonCount = request.ButtonCount;
            e.hardwareHatCount = request.HardwareHatCount;

            // A new entry is always appended to the end, so its index is Count - 1; with three
            // existing entries it lands at index 3.
            entries.Add(e);

            RemoveRecords(request.rewiredId, request.instanceGuid, entries.Count - 1);
        }

        /// <summary>
        /// Linear scan using whichever criteria the caller gives; it returns true on the first
        /// match and false for an empty list.
        /// </summary>
        public bool ContainsEntry(ControllerMapRequest request, MatchCriteria criteria) {
            int count = entries.Count;
            for(int i = 0; i < count; i++) {
                if(entries[i].Matches(request, criteria)) return true;
            }
            return false;
        }
    }
}
