/*
 * Tracks how a device's input changed between samples, and keeps a record of which devices have
 * been assigned. InputStateDelta.ComputeDelta subtracts the previous snapshot from CurrentState2,
 * one field at a time, into DeltaState. HasAnyChange then sets HasChanges from that delta. Only
 * when something changed does it store PendingValue and move PreviousState forward, so an
 * unchanged sample leaves the baseline where it was. DeviceClassFilter keeps a list of
 * AssignmentState entries. RegisterDevice either refreshes the entry that matches by instance guid
 * or appends a new one, then hands the kept entry's index to RemoveMatching. HasMatchingDevice
 * scans those entries under a caller-chosen class.
 */
using System.Collections.Generic;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IDirectInputManager {

    private partial class InputStateDelta {

        /// <summary>
        /// InputValue is always overwritten, but PendingValue and PreviousState change only when
        /// some delta is nonzero. For example, if PrimaryAxisX is 0.2 in PreviousState and 0.5 in
        /// CurrentState2, the delta is 0.3, HasChanges becomes true, and PreviousState.PrimaryAxisX
        /// becomes 0.5.
        /// </summary>
        public void ComputeDelta(float value) {
            InputValue = value;

            DeltaState.PrimaryAxisW = CurrentState2.PrimaryAxisW - PreviousState.PrimaryAxisW;
            DeltaState.SecondaryAxisX = CurrentState2.SecondaryAxisX - PreviousState.SecondaryAxisX;
            DeltaState.SecondaryAxisY = CurrentState2.SecondaryAxisY - PreviousState.SecondaryAxisY;
            DeltaState.AuxAxisX = CurrentState2.AuxAxisX - PreviousState.AuxAxisX;
            DeltaState.AuxAxisY = CurrentState2.AuxAxisY - PreviousState.AuxAxisY;
            DeltaState.AuxAxisZ = CurrentState2.AuxAxisZ - PreviousState.AuxAxisZ;

            // Every array loop takes its bound from CurrentState2, so the matching arrays in
            // DeltaState and PreviousState must be at least as long. Otherwise indexing throws.
            for(int i = 0; i < CurrentState2.AxisValues.Length; i++) {
                DeltaState.AxisValues[i] = CurrentState2.AxisValues[i] - PreviousState.AxisValues[i];
            }

            for(int i = 0; i < CurrentState2.ButtonWords.Length; i++) {
                // Equal words give a zero delta, and HasAnyChange treats any nonzero word as a
                // change.
                DeltaState.ButtonWords[i] = CurrentState2.ButtonWords[i] - PreviousState.ButtonWords[i];
            }

            for(int i = 0; i < CurrentState2.ButtonStates.Length; i++) {
                // Button states are booleans, so the delta is a changed flag rather than a
                // difference: true when the button was pressed or released since the baseline.
                DeltaState.ButtonStates[i] = CurrentState2.ButtonStates[i] != PreviousState.ButtonStates[i];
            }

            DeltaState.PrimaryAxisX = CurrentState2.PrimaryAxisX - PreviousState.PrimaryAxisX;
            DeltaState.PrimaryAxisY = CurrentState2.PrimaryAxisY - PreviousState.PrimaryAxisY;
            DeltaState.PrimaryAxisZ = CurrentState2.PrimaryAxisZ - PreviousState.PrimaryAxisZ;
            DeltaState.ExtraAxisX = CurrentState2.ExtraAxisX - PreviousState.ExtraAxisX;
            DeltaState.ExtraAxisY = CurrentState2.ExtraAxisY - PreviousState.ExtraAxisY;
            DeltaState.ExtraAxisZ = CurrentState2.ExtraAxisZ - PreviousState.ExtraAxisZ;

            for(int i = 0; i < CurrentState2.HatValues.Length; i++) {
                DeltaState.HatValues[i] = CurrentState2.HatValues[i] - PreviousState.HatValues[i];
            }

            DeltaState.GyroX = CurrentState2.GyroX - PreviousState.GyroX;
            DeltaState.GyroY = CurrentState2.GyroY - PreviousState.GyroY;
            DeltaState.GyroZ = CurrentState2.GyroZ - PreviousState.GyroZ;
            DeltaState.GyroW = CurrentState2.GyroW - PreviousState.GyroW;
            DeltaState.AccelX = CurrentState2.AccelX - PreviousState.AccelX;
            DeltaState.AccelY = CurrentState2.AccelY - PreviousState.AccelY;

            for(int i = 0; i < CurrentState2.MotionValues.Length; i++) {
                DeltaState.MotionValues[i] = CurrentState2.MotionValues[i] - PreviousState.MotionValues[i];
            }

            DeltaState.Slider0 = CurrentState2.Slider0 - PreviousState.Slider0;
            DeltaState.Slider1 = CurrentState2.Slider1 - PreviousState.Slider1;
            DeltaState.Slider2 = CurrentState2.Slider2 - PreviousState.Slider2;
            DeltaState.Slider3 = CurrentState2.Slider3 - PreviousState.Slider3;
            DeltaState.Slider4 = CurrentState2.Slider4 - PreviousState.Slider4;
            DeltaState.Slider5 = CurrentState2.Slider5 - PreviousState.Slider5;

            for(int i = 0; i < CurrentState2.SliderValues.Length; i++) {
                DeltaState.SliderValues[i] = CurrentState2.SliderValues[i] - PreviousState.SliderValues[i];
            }

            // This must come after every DeltaState field has been written, because HasAnyChange
            // reads only DeltaState.
            HasChanges = HasAnyChange();
            if(!HasChanges) return;

            PendingValue = value;
            // Copying only on change keeps the baseline fixed across samples that report nothing
            // new.
            PreviousState.CopyFrom(CurrentState2);
        }

        /// <summary>
        /// Copies InputValue and the previous and delta snapshots only. CurrentState2, HasChanges
        /// and PendingValue keep this instance's own values.
        /// </summary>
        public void CopyFrom(InputStateDelta other) {
            InputValue = other.InputValue;
            PreviousState.CopyFrom(other.PreviousState);
            DeltaState.CopyFrom(other.DeltaState);
        }

        /// <summary>
        /// Returns true at the first nonzero scalar, nonzero array element or set button flag,
        /// checking in the same order ComputeDelta writes them. It returns false only when every
        /// field is zero and no button flag is set.
        /// </summary>
        private bool HasAnyChange() {
            if(DeltaState.PrimaryAxisW != 0) return true;
            if(DeltaState.SecondaryAxisX != 0) return true;
            if(DeltaState.SecondaryAxisY != 0) return true;
            if(DeltaState.AuxAxisX != 0) return true;
            if(DeltaState.AuxAxisY != 0) return true;
            if(DeltaState.AuxAxisZ != 0) return true;

            for(int i = 0; i < CurrentState2.AxisValues.Length; i++) {
                if(DeltaState.AxisValues[i] != 0) return true;
            }

            for(int i = 0; i < CurrentState2.ButtonWords.Length; i++) {
                if(DeltaState.ButtonWords[i] != 0) return true;
            }

            for(int i = 0; i < CurrentState2.ButtonStates.Length; i++) {
                if(DeltaState.ButtonStates[i]) return true;
            }

            if(DeltaState.PrimaryAxisX != 0) return true;
            if(DeltaState.PrimaryAxisY != 0) return true;
            if(DeltaState.PrimaryAxisZ != 0) return true;
            if(DeltaState.ExtraAxisX != 0) return true;
            if(DeltaState.ExtraAxisY != 0) return true;
            if(DeltaState.ExtraAxisZ != 0) return true;

            for(int i = 0; i < CurrentState2.HatValues.Length; i++) {
                if(DeltaState.HatValues[i] != 0) return true;
            }

            if(DeltaState.GyroX != 0) return true;
            if(DeltaState.GyroY != 0) return true;
            if(DeltaState.GyroZ != 0) return true;
            if(DeltaState.GyroW != 0) return true;
            if(DeltaState.AccelX != 0) return true;
            if(DeltaState.AccelY != 0) return true;

            for(int i = 0; i < CurrentState2.MotionValues.Length; i++) {
                if(DeltaState.MotionValues[i] != 0) return true;
            }

            if(DeltaState.Slider0 != 0) return true;
            if(DeltaState.Slider1 != 0) return true;
            if(DeltaState.Slider2 != 0) return true;
            if(DeltaState.Slider3 != 0) return true;
            if(DeltaState.Slider4 != 0) return true;
            if(DeltaState.Slider5 != 0) return true;

            for(int i = 0; i < CurrentState2.SliderValues.Length; i++) {
                if(DeltaState.SliderValues[i] != 0) return true;
            }

            return false;
        }
    }

    private partial class DeviceClassFilter {

        /// <summary>
        /// Holds one AssignmentState per registered device. It is created empty in the constructor,
        /// so it is never null.
        /// </summary>
        private List<AssignmentState> Entries;

        public DeviceClassFilter() {
            Entries = new List<AssignmentState>();
        }

        /// <summary>
        /// A null device is ignored. Only the first entry that matches by instance guid is updated,
        /// and the method returns right after it. Both paths copy the same seven device fields and
        /// pass the kept entry's index to RemoveMatching.
        /// </summary>
        public void RegisterDevice(DeviceIdentity device) {
            if(device == null) return;

            // The count is read once; the loop adds nothing, so the bound stays valid.
            int count = Entries.Count;
            for(int i = 0; i < count; i++) {
                if(!Entries[i].Matches(device, DeviceClass.ByInstanceGuid)) continue;

                Entries[i].RewiredId = device.rewiredId;
                Entries[i].InstanceGuid = device.instanceGuid;
                Entries[i].TypeIdentifierGuid = device.identityHash;
                Entries[i].LastInputManagerId = device.inputManagerId;
                Entries[i].HardwareAxisCount = device.HardwareAxisCount;
                Entries[i].HardwareButtonCount = device.ButtonCount;
                Entries[i].HardwareHatCount = device.HatCount;
                RemoveMatching(device.rewiredId, device.instanceGuid, i);
                return;
            }

            AssignmentState entry = new AssignmentState();
            entry.RewiredId = device.rewiredId;
            entry.InstanceGuid = device.instanceGuid;
            entry.TypeIdentifierGuid = device.identityHash;
            entry.LastInputManagerId = device.inputManagerId;
            entry.HardwareAxisCount = device.HardwareAxisCount;
            entry.HardwareButtonCount = device.ButtonCount;
            entry.HardwareHatCount = device.HatCount;
            Entries.Add(entry);
            // After Add, Count - 1 is the new entry's position.
            RemoveMatching(device.rewiredId, device.instanceGuid, Entries.Count - 1);
        }

        /// <summary>
        /// Returns true at the first entry whose Matches succeeds for the given class, and false
        /// for an empty list. Unlike RegisterDevice, there is no null check here; the device goes
        /// straight to Matches.
        /// </summary>
        public bool HasMatchingDevice(DeviceIdentity device, DeviceClass deviceClass) {
            int count = Entries.Count;
            for(int i = 0; i < count; i++) {
                if(Entries[i].Matches(device, deviceClass)) return true;
            }
            return false;
        }
    }
}
