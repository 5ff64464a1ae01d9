/*
 * Tracks joystick input state per controller and keeps a registry of known controllers. Each
 * ControllerSnapshot subtracts its PreviousState from its CurrentState field by field into
 * DeltaState. HasNonZeroDelta then decides whether anything moved, and only then does the baseline
 * advance to the current reading. ControllerMapRegistry holds a list of ControllerIdPair records.
 * AddOrUpdate writes into that list, matching existing records under ControllerSortPhase.Standard,
 * and HasMatchingEntry searches it under whatever phase the caller passes.
 */
using Rewired;
using System.Collections.Generic;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource {
    private partial class ControllerSnapshot {
        /// <summary>
        /// Call this only after CurrentState holds the new reading, because every delta is computed
        /// from CurrentState against the stored PreviousState.
        /// </summary>
        public void ComputeDelta(float time) {
            // UpdateTime is stamped on every call, whether or not anything changed. LastChangeTime
            // further down is set only when a change is found.
            UpdateTime = time;
            DeltaState.X = CurrentState.X - PreviousState.X;
            DeltaState.Y = CurrentState.Y - PreviousState.Y;
            DeltaState.Z = CurrentState.Z - PreviousState.Z;
            DeltaState.RotationX = CurrentState.RotationX - PreviousState.RotationX;
            DeltaState.RotationY = CurrentState.RotationY - PreviousState.RotationY;
            DeltaState.RotationZ = CurrentState.RotationZ - PreviousState.RotationZ;
            // Each array loop takes its bound from CurrentState, so the matching DeltaState and
            // PreviousState arrays must be at least as long, or the indexing throws
            // IndexOutOfRangeException.
            for (int i = 0; i < CurrentState.Sliders.Length; i++) {
                DeltaState.Sliders[i] = CurrentState.Sliders[i] - PreviousState.Sliders[i];
            }
            for (int i = 0; i < CurrentState.PointOfViewControllers.Length; i++) {
                DeltaState.PointOfViewControllers[i] = CurrentState.PointOfViewControllers[i] - PreviousState.PointOfViewControllers[i];
            }
            // A button delta is true whenever the button flipped in either direction, so it shows
            // that a press or release happened but not which one.
            for (int i = 0; i < CurrentState.Buttons.Length; i++) {
                DeltaState.Buttons[i] = CurrentState.Buttons[i] != PreviousState.Buttons[i];
            }
            DeltaState.VelocityX = CurrentState.VelocityX - PreviousState.VelocityX;
            DeltaState.VelocityY = CurrentState.VelocityY - PreviousState.VelocityY;
            DeltaState.VelocityZ = CurrentState.VelocityZ - PreviousState.VelocityZ;
            DeltaState.AngularVelocityX = CurrentState.AngularVelocityX - PreviousState.AngularVelocityX;
            DeltaState.AngularVelocityY = CurrentState.AngularVelocityY - PreviousState.AngularVelocityY;
            DeltaState.AngularVelocityZ = CurrentState.AngularVelocityZ - PreviousState.AngularVelocityZ;
            for (int i = 0; i < CurrentState.VelocitySliders.Length; i++) {
                DeltaState.VelocitySliders[i] = CurrentState.VelocitySliders[i] - PreviousState.VelocitySliders[i];
            }
            DeltaState.AccelerationX = CurrentState.AccelerationX - PreviousState.AccelerationX;
            DeltaState.AccelerationY = CurrentState.AccelerationY - PreviousState.AccelerationY;
            DeltaState.AccelerationZ = CurrentState.AccelerationZ - PreviousState.AccelerationZ;
            DeltaState.AngularAccelerationX = CurrentState.AngularAccelerationX - PreviousState.AngularAccelerationX;
            DeltaState.AngularAccelerationY = CurrentState.AngularAccelerationY - PreviousState.AngularAccelerationY;
            DeltaState.AngularAccelerationZ = CurrentState.AngularAccelerationZ - PreviousState.AngularAccelerationZ;
            for (int i = 0; i < CurrentState.AccelerationSliders.Length; i++) {
                DeltaState.AccelerationSliders[i] = CurrentState.AccelerationSliders[i] - PreviousState.AccelerationSliders[i];
            }
            DeltaState.ForceX = CurrentState.ForceX - PreviousState.ForceX;
            DeltaState.ForceY = CurrentState.ForceY - PreviousState.ForceY;
            DeltaState.ForceZ = CurrentState.ForceZ - PreviousState.ForceZ;
            DeltaState.TorqueX = CurrentState.TorqueX - PreviousState.TorqueX;
            DeltaState.TorqueY = CurrentState.TorqueY - PreviousState.TorqueY;
            DeltaState.TorqueZ = CurrentState.TorqueZ - PreviousState.TorqueZ;
            for (int i = 0; i < CurrentState.ForceSliders.Length; i++) {
                DeltaState.ForceSliders[i] = CurrentState.ForceSliders[i] - PreviousState.ForceSliders[i];
            }
            // For example, with X at 100 before and 120 now, DeltaState.X becomes 20 and
            // HasChanges is true. On the next call with X still at 120 and nothing else moving,
            // every delta is 0 and HasChanges is false.
            HasChanges = HasNonZeroDelta();
            // An early return leaves PreviousState untouched. With every delta zero it already
            // equals CurrentState in each compared field, so skipping the copy loses nothing.
            if (!HasChanges) {
                return;
            }
            LastChangeTime = time;
            // The copy must come after the subtractions; done earlier, every delta would read
            // zero. It moves the baseline so the next call measures from this reading.
            PreviousState.CopyFrom(CurrentState);
        }
        /// <summary>
        /// Copies only UpdateTime, PreviousState and DeltaState from the other snapshot. This
        /// snapshot's CurrentState, HasChanges and LastChangeTime keep their own values.
        /// </summary>
        public void CopyFrom(JoystickInputManager.ControllerSnapshot other) {
            UpdateTime = other.UpdateTime;
            PreviousState.CopyFrom(other.PreviousState);
            DeltaState.CopyFrom(other.DeltaState);
        }
        /// <summary>
        /// Checks the fields in the same order ComputeDelta fills them and returns true at the
        /// first nonzero one. A NaN delta compares unequal to 0, so it also counts as a change.
        /// </summary>
        private bool HasNonZeroDelta() {
            if (DeltaState.X != 0) {
                return true;
            }
            if (DeltaState.Y != 0) {
                return true;
            }
            if (DeltaState.Z != 0) {
                return true;
            }
            if (DeltaState.RotationX != 0) {
                return true;
            }
            if (DeltaState.RotationY != 0) {
                return true;
            }
            if (DeltaState.RotationZ != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.Sliders.Length; i++) {
                if (DeltaState.Sliders[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < CurrentState.PointOfViewControllers.Length; i++) {
                if (DeltaState.PointOfViewControllers[i] != 0) {
                    return true;
                }
            }
            // Buttons hold booleans rather than differences, so any true entry, meaning any
            // toggled button, counts as a change.
            for (int i = 0; i < CurrentState.Buttons.Length; i++) {
                if (DeltaState.Buttons[i]) {
                    return true;
                }
            }
            if (DeltaState.VelocityX != 0) {
                return true;
            }
            if (DeltaState.VelocityY != 0) {
                return true;
            }
            if (DeltaState.VelocityZ != 0) {
                return true;
            }
            if (DeltaState.AngularVelocityX != 0) {
                return true;
            }
            if (DeltaState.AngularVelocityY != 0) {
                return true;
            }
            if (DeltaState.AngularVelocityZ != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.VelocitySliders.Length; i++) {
                if (DeltaState.VelocitySliders[i] != 0) {
                    return true;
                }
            }
            if (DeltaState.AccelerationX != 0) {
                return true;
            }
            if (DeltaState.AccelerationY != 0) {
                return true;
            }
            if (DeltaState.AccelerationZ != 0) {
                return true;
            }
            if (DeltaState.AngularAccelerationX != 0) {
                return true;
            }
            if (DeltaState.AngularAccelerationY != 0) {
                return true;
            }
            if (DeltaState.AngularAccelerationZ != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.AccelerationSliders.Length; i++) {
                if (DeltaState.AccelerationSliders[i] != 0) {
                    return true;
                }
            }
            if (DeltaState.ForceX != 0) {
                return true;
            }
            if (DeltaState.ForceY != 0) {
                return true;
            }
            if (DeltaState.ForceZ != 0) {
                return true;
            }
            if (DeltaState.TorqueX != 0) {
                return true;
            }
            if (DeltaState.TorqueY != 0) {
                return true;
            }
            if (DeltaState.TorqueZ != 0) {
                return true;
            }
            for (int i = 0; i < CurrentState.ForceSliders.Length; i++) {
                if (DeltaState.ForceSliders[i] != 0) {
                    return true;
                }
            }
            // This is reached only when every scalar delta, every array element and every button
            // flag is zero or false.
            return false;
        }
    }
    private partial class ControllerMapRegistry {
        /// <summary>
        /// One record per known controller, searched linearly by both AddOrUpdate and
        /// HasMatchingEntry.
        /// </summary>
        private System.Collections.Generic.List<JoystickInputManager.ControllerMapRegistry.ControllerIdPair> Entries;
        public ControllerMapRegistry() {
            Entries = new System.Collections.Generic.List<JoystickInputManager.ControllerMapRegistry.ControllerIdPair>();
        }
        /// <summary>
        /// A null entry is ignored. Otherwise the first record that matches is overwritten in
        /// place, and if none matches a new record is appended, so a matching controller never gets
        /// a second record from this method.
        /// </summary>
        public void AddOrUpdate(JoystickInputManager.ControllerEntry entry) {
            if (entry == null) {
                return;
            }
            int count = Entries.Count;
            for (int i = 0; i < count; i++) {
                // Matching here always uses the Standard phase, whatever phase callers later query
                // with through HasMatchingEntry.
                if (!Entries[i].Matches(entry, ControllerSortPhase.Standard)) {
                    continue;
                }
                Entries[i].RewiredId = entry.rewiredId;
                Entries[i].InstanceGuid = entry.instanceGuid;
                Entries[i].TypeIdentifierGuid = entry.hashedGuid;
                Entries[i].LastInputManagerId = entry.inputManagerId;
                // HardwareAxisCount is filled from the entry's baseAxisIndex, not from an axis
                // count field. Keep this the same in the append branch below.
                Entries[i].HardwareAxisCount = entry.baseAxisIndex;
                Entries[i].HardwareButtonCount = entry.RawButtonCount;
                Entries[i].HardwareHatCount = entry.HatCount;
                // RemoveRecords receives the controller's ids together with the index of the
                // record just written. The method returns straight after, so the cached count is
                // never used on a changed list.
                RemoveRecords(entry.rewiredId, entry.instanceGuid, i);
                return;
            }
            // Taken before Add, so it is the index the new record lands at; for example, a
            // registry holding 3 records appends at index 3.
            int newIndex = Entries.Count;
            Entries.Add(new ControllerIdPair());
            Entries[newIndex].RewiredId = entry.rewiredId;
            Entries[newIndex].InstanceGuid = entry.instanceGuid;
            Entries[newIndex].TypeIdentifierGuid = entry.hashedGuid;
            Entries[newIndex].LastInputManagerId = entry.inputManagerId;
            Entries[newIndex].HardwareAxisCount = entry.baseAxisIndex;
            Entries[newIndex].HardwareButtonCount = entry.RawButtonCount;
            Entries[newIndex].HardwareHatCount = entry.HatCount;
            // Entries.Count - 1 is the same value as newIndex here, the position of the record
            // just appended.
            RemoveRecords(entry.rewiredId, entry.instanceGuid, Entries.Count - 1);
        }
        /// <summary>
        /// Returns at the first record that matches under the given phase. On an empty registry the
        /// loop does not run and the result is false.
        /// </summary>
        public bool HasMatchingEntry(JoystickInputManager.ControllerEntry entry, ControllerSortPhase phase) {
            int count = Entries.Count;
            for (int i = 0; i < count; i++) {
                if (Entries[i].Matches(entry, phase)) {
                    return true;
                }
            }
            return false;
        }
    }
}
