/*
 * Keeps a list of device entries keyed by connection arguments, and computes per-frame input
 * changes for a controller. ControllerAssigner.RegisterOrUpdate overwrites the first entry that
 * matches by instance GUID, or appends a new one, then hands the rewired id, the GUID and that
 * entry's index to RemoveRecords. InputState.ComputeDelta subtracts pendingState from current for
 * every axis, stick, button and slider field, then asks HasAnyChange whether any difference is
 * nonzero. Only when something changed does pendingState catch up to current, so pendingState
 * holds the last snapshot that differed rather than the previous frame.
 */
using System.Collections.Generic;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager,
    IControllerInput
{
    private partial class ControllerAssigner
    {
        /// <summary>
        /// Starts empty and is only written by RegisterOrUpdate, so at most one entry is added per
        /// call.
        /// </summary>
        private List<DeviceEntry> entries;

        public ControllerAssigner()
        {
            this.entries = new List<DeviceEntry>();
        }

        public void RegisterOrUpdate(ControllerConnectionArgs a)
        {
            // A null argument is ignored silently, so the list is left unchanged.
            if (a == null)
                return;
            // The count is read once, which is safe because the loop returns before changing the
            // list.
            int length = this.entries.Count;
            for (int i = 0; i < length; i++)
            {
                // The ByInstanceGuid kind decides the match, and only the first matching entry is
                // updated because the loop returns after it.
                if (!this.entries[i].Matches(a, AssignmentKind.ByInstanceGuid))
                    continue;
                this.entries[i].RewiredId = a.rewiredId;
                this.entries[i].InstanceGuid = a.instanceGuid;
                // The entry's TypeIdentifierGuid is filled from identityHash, not from a separate
                // GUID field.
                this.entries[i].TypeIdentifierGuid = a.identityHash;
                this.entries[i].LastInputManagerId = a.inputManagerId;
                this.entries[i].HardwareAxisCount = a.sourceAxisCount;
                this.entries[i].HardwareButtonCount = a.ButtonCount;
                this.entries[i].HardwareHatCount = a.HatCount;
                // The index of the entry just refreshed is passed along with its id and GUID.
                RemoveRecords(a.rewiredId, a.instanceGuid, i);
                return;
            }
            // Reached only when no entry matched, so the device gets a fresh entry with the same
            // fields set as in the update branch.
            List<DeviceEntry> list = this.entries;
            DeviceEntry j = new DeviceEntry();
            j.RewiredId = a.rewiredId;
            j.InstanceGuid = a.instanceGuid;
            j.TypeIdentifierGuid = a.identityHash;
            j.LastInputManagerId = a.inputManagerId;
            j.HardwareAxisCount = a.sourceAxisCount;
            j.HardwareButtonCount = a.ButtonCount;
            j.HardwareHatCount = a.HatCount;
            list.Add(j);
            // The new entry is last in the list, so its index is Count - 1, for example 3 when the
            // list grew from three to four entries.
            RemoveRecords(a.rewiredId, a.instanceGuid, this.entries.Count - 1);
        }
    }
    private partial class InputState
    {
        /// <summary>
        /// The parameter is stored as DeltaTime on every call, but is copied into bufferWindow only
        /// when a change is found.
        /// </summary>
        public void ComputeDelta(double a)
        {
            this.DeltaTime = a;
            this.delta.AxisTwentyTwo = this.current.AxisTwentyTwo - this.pendingState.AxisTwentyTwo;
            this.delta.AxisTwentyThree = this.current.AxisTwentyThree - this.pendingState.AxisTwentyThree;
            this.delta.AxisTwentyFour = this.current.AxisTwentyFour - this.pendingState.AxisTwentyFour;
            this.delta.AxisThirteen = this.current.AxisThirteen - this.pendingState.AxisThirteen;
            this.delta.AxisFourteen = this.current.AxisFourteen - this.pendingState.AxisFourteen;
            this.delta.AxisFifteen = this.current.AxisFifteen - this.pendingState.AxisFifteen;
            // Every loop takes its bound from the array in current, so the matching arrays in
            // delta and pendingState must be at least that long or indexing throws.
            int length = this.current.StickAxesC.Length;
            for (int i = 0; i < length; i++)
                this.delta.StickAxesC[i] = this.current.StickAxesC[i] - this.pendingState.StickAxesC[i];
            // ButtonBits are subtracted like axes, whereas ButtonStates below are compared with
            // inequality, so a button's delta is true whenever its state flipped.
            int j = this.current.ButtonBits.Length;
            for (int k = 0; k < j; k++)
                this.delta.ButtonBits[k] = this.current.ButtonBits[k] - this.pendingState.ButtonBits[k];
            int l = this.current.ButtonStates.Length;
            for (int m = 0; m < l; m++)
                this.delta.ButtonStates[m] = this.current.ButtonStates[m] != this.pendingState.ButtonStates[m];
            this.delta.AxisNineteen = this.current.AxisNineteen - this.pendingState.AxisNineteen;
            this.delta.AxisTwenty = this.current.AxisTwenty - this.pendingState.AxisTwenty;
            this.delta.AxisTwentyOne = this.current.AxisTwentyOne - this.pendingState.AxisTwentyOne;
            this.delta.AxisSeven = this.current.AxisSeven - this.pendingState.AxisSeven;
            this.delta.AxisEight = this.current.AxisEight - this.pendingState.AxisEight;
            this.delta.AxisNine = this.current.AxisNine - this.pendingState.AxisNine;
            int n = this.current.StickAxesD.Length;
            for (int o = 0; o < n; o++)
                this.delta.StickAxesD[o] = this.current.StickAxesD[o] - this.pendingState.StickAxesD[o];
            this.delta.AxisOne = this.current.AxisOne - this.pendingState.AxisOne;
            this.delta.Accel = this.current.Accel - this.pendingState.Accel;
            this.delta.AxisThree = this.current.AxisThree - this.pendingState.AxisThree;
            this.delta.AxisFour = this.current.AxisFour - this.pendingState.AxisFour;
            this.delta.AxisFive = this.current.AxisFive - this.pendingState.AxisFive;
            this.delta.AxisSix = this.current.AxisSix - this.pendingState.AxisSix;
            int p = this.current.ExtraAxes.Length;
            for (int q = 0; q < p; q++)
                this.delta.ExtraAxes[q] = this.current.ExtraAxes[q] - this.pendingState.ExtraAxes[q];
            this.delta.AxisTen = this.current.AxisTen - this.pendingState.AxisTen;
            this.delta.AxisEleven = this.current.AxisEleven - this.pendingState.AxisEleven;
            this.delta.AxisTwelve = this.current.AxisTwelve - this.pendingState.AxisTwelve;
            this.delta.AxisSixteen = this.current.AxisSixteen - this.pendingState.AxisSixteen;
            this.delta.AxisSeventeen = this.current.AxisSeventeen - this.pendingState.AxisSeventeen;
            this.delta.AxisEighteen = this.current.AxisEighteen - this.pendingState.AxisEighteen;
            int r = this.current.Sliders.Length;
            for (int s = 0; s < r; s++)
                this.delta.Sliders[s] = this.current.Sliders[s] - this.pendingState.Sliders[s];
            // Example: AxisOne is 5 in current and 3 in pendingState, giving a delta of 2, so
            // anyChanged becomes true and pendingState takes 5. If the next call also sees 5 and
            // every other field is steady, all deltas are 0 and pendingState stays put.
            this.anyChanged = this.HasAnyChange();
            if (this.anyChanged)
            {
                this.bufferWindow = a;
                // This must come after every delta is computed, since it overwrites the baseline
                // the subtractions read.
                this.pendingState.CopyFrom(this.current);
            }
        }

        /// <summary>
        /// Copies DeltaTime, pendingState and delta from the other state, but leaves current,
        /// anyChanged and bufferWindow as they were.
        /// </summary>
        public void CopyFrom(InputState a)
        {
            this.DeltaTime = a.DeltaTime;
            this.pendingState.CopyFrom(a.pendingState);
            this.delta.CopyFrom(a.delta);
        }

        /// <summary>
        /// Checks the same fields ComputeDelta writes and returns true at the first nonzero delta
        /// or flipped button, so its result is only meaningful after ComputeDelta has filled delta.
        /// </summary>
        private bool HasAnyChange()
        {
            if (this.delta.AxisTwentyTwo != 0 || this.delta.AxisTwentyThree != 0)
                return true;
            if (this.delta.AxisTwentyFour != 0 ||
                this.delta.AxisThirteen != 0 ||
                this.delta.AxisFourteen != 0 ||
                this.delta.AxisFifteen != 0)
                return true;
            // Array lengths again come from current, which matches the bounds ComputeDelta used
            // when filling delta.
            int stickCount = this.current.StickAxesC.Length;
            for (int i = 0; i < stickCount; i++)
            {
                if (this.delta.StickAxesC[i] != 0)
                    return true;
            }
            int bitCount = this.current.ButtonBits.Length;
            for (int j = 0; j < bitCount; j++)
            {
                if (this.delta.ButtonBits[j] != 0)
                    return true;
            }
            int buttonCount = this.current.ButtonStates.Length;
            for (int k = 0; k < buttonCount; k++)
            {
                if (this.delta.ButtonStates[k])
                    return true;
            }
            if (this.delta.AxisNineteen != 0)
                return true;
            if (this.delta.AxisTwenty != 0)
                return true;
            if (this.delta.AxisTwentyOne != 0)
                return true;
            if (this.delta.AxisSeven != 0)
                return true;
            if (this.delta.AxisEight != 0)
                return true;
            if (this.delta.AxisNine != 0)
                return true;
            int stickCountD = this.current.StickAxesD.Length;
            for (int num = 0; num < stickCountD; num++)
            {
                if (this.delta.StickAxesD[num] != 0)
                    return true;
            }
            if (this.delta.AxisOne != 0)
                return true;
            if (this.delta.Accel != 0)
                return true;
            if (this.delta.AxisThree != 0)
                return true;
            if (this.delta.AxisFour != 0)
                return true;
            if (this.delta.AxisFive != 0)
                return true;
            if (this.delta.AxisSix != 0)
                return true;
            int extraCount = this.current.ExtraAxes.Length;
            for (int m = 0; m < extraCount; m++)
            {
                if (this.delta.ExtraAxes[m] != 0)
                    return true;
            }
            if (this.delta.AxisTen != 0)
                return true;
            if (this.delta.AxisEleven != 0)
                return true;
            if (this.delta.AxisTwelve != 0 ||
                this.delta.AxisSixteen != 0 ||
                this.delta.AxisSeventeen != 0 ||
                this.delta.AxisEighteen != 0)
                return true;
            int sliderCount = this.current.Sliders.Length;
            for (int n = 0; n < sliderCount; n++)
            {
                if (this.delta.Sliders[n] != 0)
                    return true;
            }
            // Reached only when every scalar, array element and button delta is zero.
            return false;
        }
    }
}
