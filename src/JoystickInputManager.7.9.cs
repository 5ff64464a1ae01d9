/*
 * Keeps a list of known joystick records and turns each controller's latest sample into
 * per-element change values. ControllerRegistry.Register either refreshes the first record that
 * matches an incoming BridgedJoystick by instance or appends a new one, and then calls
 * RemoveRecords. ControllerStateBuffer.ComputeDelta subtracts PreviousState from CurrentState into
 * DeltaState and sets HasChanged. It moves PreviousState forward only when something changed.
 * ApplyDelta copies another buffer's timing, baseline and delta into this one without touching
 * CurrentState.
 */
using System.Collections.Generic;
using Rewired;

internal partial class JoystickInputManager : PlatformInputManager, IInputSource2
{
    private partial class ControllerRegistry
    {
        /// <summary>
        /// Records are found by scanning this list in order, so Register touches only the first one
        /// that matches.
        /// </summary>
        private List<ControllerRecord> Entries;

        public ControllerRegistry()
        {
            Entries = new List<ControllerRecord>();
        }

        public void Register(BridgedJoystick overrideSettings)
        {
            // A null joystick is ignored and leaves the list unchanged.
            if (overrideSettings == null) return;

            int len = Entries.Count;
            for (int i = 0; i < len; i++)
            {
                // Only the first record that matches by instance is refreshed. Every field is
                // overwritten, including the Rewired id and the axis, button and hat counts.
                if (!(Entries[i].Matches(overrideSettings, AssignmentMode.ByInstance))) continue;
                Entries[i].RewiredId = overrideSettings.rewiredId;
                Entries[i].InstanceGuid = overrideSettings.instanceGuid;
                Entries[i].TypeIdentifierGuid = overrideSettings.PersistentGuidHash;
                Entries[i].LastInputManagerId = overrideSettings.inputManagerId;
                Entries[i].HardwareAxisCount = overrideSettings.BaseAxisCount;
                Entries[i].HardwareButtonCount = overrideSettings.BaseButtonCount;
                Entries[i].HardwareHatCount = overrideSettings.HatCount;
                // The index passed is the position of the record just refreshed, so RemoveRecords
                // receives the kept entry's slot along with the device's ids.
                RemoveRecords(overrideSettings.rewiredId, overrideSettings.instanceGuid, i);
                return;
            }
            Entries.Add(new ControllerRecord()
            {
                RewiredId = overrideSettings.rewiredId,
                InstanceGuid = overrideSettings.instanceGuid,
                TypeIdentifierGuid = overrideSettings.PersistentGuidHash,
                LastInputManagerId = overrideSettings.inputManagerId,
                HardwareAxisCount = overrideSettings.BaseAxisCount,
                HardwareButtonCount = overrideSettings.BaseButtonCount,
                HardwareHatCount = overrideSettings.HatCount
            });
            // Count - 1 is the slot of the record just appended, matching the index convention of
            // the refresh branch above.
            RemoveRecords(overrideSettings.rewiredId, overrideSettings.instanceGuid, Entries.Count - 1);
            return;
        }
    }

    private partial class ControllerStateBuffer
    {
        /// <summary>
        /// Every loop runs to the length of CurrentState's array, so DeltaState and PreviousState
        /// must have arrays at least that long or indexing throws.
        /// </summary>
        public void ComputeDelta(double k)
        {
            SampleTime = k;
            for (int i = 0; i < CurrentState.ValuesA.Length; i++)
            {
                // Deltas are current minus previous, so a rise from 0.2 to 0.5 stores 0.3 and a
                // fall stores a negative value.
                DeltaState.ValuesA[i] = CurrentState.ValuesA[i] - PreviousState.ValuesA[i];
            }

            for (int j = 0; j < CurrentState.ValuesB.Length; j++)
            {
                DeltaState.ValuesB[j] = CurrentState.ValuesB[j] - PreviousState.ValuesB[j];
            }

            for (int k2 = 0; k2 < CurrentState.ButtonStates.Length; k2++)
            {
                // Buttons cannot be subtracted, so their delta is a flag that is true when the
                // pressed state differs from the baseline in either direction.
                DeltaState.ButtonStates[k2] = (CurrentState.ButtonStates[k2] != PreviousState.ButtonStates[k2]);
            }

            for (int l = 0; l < CurrentState.ValuesC.Length; l++)
            {
                DeltaState.ValuesC[l] = CurrentState.ValuesC[l] - PreviousState.ValuesC[l];
            }

            for (int m = 0; m < CurrentState.ValuesD.Length; m++)
            {
                DeltaState.ValuesD[m] = CurrentState.ValuesD[m] - PreviousState.ValuesD[m];
            }

            for (int n = 0; n < CurrentState.ValuesE.Length; n++)
            {
                DeltaState.ValuesE[n] = CurrentState.ValuesE[n] - PreviousState.ValuesE[n];
            }

            DeltaState.Value01 = CurrentState.Value01 - PreviousState.Value01;
            DeltaState.Value02 = CurrentState.Value02 - PreviousState.Value02;
            DeltaState.Value03 = CurrentState.Value03 - PreviousState.Value03;
            DeltaState.Value04 = CurrentState.Value04 - PreviousState.Value04;
            DeltaState.Value05 = CurrentState.Value05 - PreviousState.Value05;
            DeltaState.Value06 = CurrentState.Value06 - PreviousState.Value06;
            DeltaState.Value07 = CurrentState.Value07 - PreviousState.Value07;
            DeltaState.Value08 = CurrentState.Value08 - PreviousState.Value08;
            DeltaState.Value09 = CurrentState.Value09 - PreviousState.Value09;
            DeltaState.Value10 = CurrentState.Value10 - PreviousState.Value10;
            DeltaState.Value11 = CurrentState.Value11 - PreviousState.Value11;
            DeltaState.Value12 = CurrentState.Value12 - PreviousState.Value12;
            DeltaState.Value13 = CurrentState.Value13 - PreviousState.Value13;
            DeltaState.Value14 = CurrentState.Value14 - PreviousState.Value14;
            DeltaState.Value15 = CurrentState.Value15 - PreviousState.Value15;
            DeltaState.Value16 = CurrentState.Value16 - PreviousState.Value16;
            DeltaState.Value17 = CurrentState.Value17 - PreviousState.Value17;
            DeltaState.Value18 = CurrentState.Value18 - PreviousState.Value18;
            DeltaState.Value19 = CurrentState.Value19 - PreviousState.Value19;
            DeltaState.Value20 = CurrentState.Value20 - PreviousState.Value20;
            DeltaState.Value21 = CurrentState.Value21 - PreviousState.Value21;
            DeltaState.Value22 = CurrentState.Value22 - PreviousState.Value22;
            DeltaState.Value23 = CurrentState.Value23 - PreviousState.Value23;
            DeltaState.Value24 = CurrentState.Value24 - PreviousState.Value24;
            // HasChanged is true only when at least one delta is non-zero. Otherwise PreviousState
            // and ReportedTime keep their last values.
            HasChanged = HasNonZeroDelta();
            if (HasChanged)
            {
                ReportedTime = k;
                // The baseline advances only on change. If nothing changed, CurrentState already
                // equals PreviousState, so the next call still measures against the last reported
                // state. Example: ValuesA[0] going 0.2 then 0.5 reports 0.3, and the baseline
                // becomes 0.5.
                PreviousState.CopyFrom(CurrentState);
            }
        }

        /// <summary>
        /// Takes SampleTime, PreviousState and DeltaState from the other buffer but leaves
        /// CurrentState, HasChanged and ReportedTime as they were.
        /// </summary>
        public void ApplyDelta(ControllerStateBuffer k)
        {
            SampleTime = k.SampleTime;
            PreviousState.CopyFrom(k.PreviousState);
            DeltaState.CopyFrom(k.DeltaState);
        }

        private bool HasNonZeroDelta()
        {
            // Values are compared with exact inequality, so any non-zero difference, however
            // small, counts as a change. Checks stop at the first non-zero value, and the order of
            // the checks does not affect the result.
            if (DeltaState.Value15 != 0 || DeltaState.Value16 != 0 || DeltaState.Value17 != 0 || DeltaState.Value19 != 0 || DeltaState.Value20 != 0 || DeltaState.Value04 != 0 || DeltaState.Value01 != 0 || DeltaState.Value05 != 0 || DeltaState.Value08 != 0 || DeltaState.Value06 != 0
                || DeltaState.Value02 != 0 || DeltaState.Value03 != 0 || DeltaState.Value07 != 0 || DeltaState.Value09 != 0 || DeltaState.Value10 != 0 || DeltaState.Value11 != 0 || DeltaState.Value12 != 0 || DeltaState.Value13 != 0 || DeltaState.Value14 != 0
                || DeltaState.Value18 != 0 || DeltaState.Value21 != 0 || DeltaState.Value22 != 0 || DeltaState.Value23 != 0 || DeltaState.Value24 != 0)
            {
                return true;
            }
            // The array loops are bounded by CurrentState's lengths, the same bounds ComputeDelta
            // used to fill DeltaState.
            for (int i = 0; i < CurrentState.ValuesD.Length; i++)
            {
                if (DeltaState.ValuesD[i] != 0) return true;
            }

            for (int j = 0; j < CurrentState.ValuesA.Length; j++)
            {
                if (DeltaState.ValuesA[j] != 0) return true;
            }

            for (int k2 = 0; k2 < CurrentState.ValuesC.Length; k2++)
            {
                if (DeltaState.ValuesC[k2] != 0) return true;
            }

            for (int l = 0; l < CurrentState.ValuesB.Length; l++)
            {
                if (DeltaState.ValuesB[l] != 0) return true;
            }

            for (int m = 0; m < CurrentState.ButtonStates.Length; m++)
            {
                if (DeltaState.ButtonStates[m]) return true;
            }

            for (int n = 0; n < CurrentState.ValuesE.Length; n++)
            {
                if (DeltaState.ValuesE[n] != 0) return true;
            }

            // Reached only when every scalar, array element and button flag in DeltaState is zero
            // or false.
            return false;
        }
    }
}
