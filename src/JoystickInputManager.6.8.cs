/*
 * Tracks how a joystick input snapshot has changed since the last time a change was seen.
 * AxisReader keeps a live reference to a source ButtonSnapshot, a baseline copy of it and a
 * per-field difference between the two. ComputeDelta fills the difference, asks ContainsChanges
 * whether anything moved, and moves the baseline up to the source when something did. As a result,
 * a change shows up in one call and then reads as zero until the source moves again.
 * DeltaRecordStore only starts an empty list of AssignmentSlot entries here.
 */
using System;
using System.Collections.Generic;
using Rewired;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform
{
    /// <summary>
    /// Compares a source snapshot against its last changed state; ComputeDelta must run before
    /// DeltaState, HasChanges or ChangeTime hold anything meaningful.
    /// </summary>
    private class AxisReader
    {
        /// <summary>
        /// Set on every ComputeDelta call, whether or not anything changed, and carried over by
        /// CopyFrom.
        /// </summary>
        private float timestamp;
        private ButtonSnapshot sourceState;
        /// <summary>
        /// The source state as it was at the last call that found a change; it only moves inside
        /// ComputeDelta or CopyFrom.
        /// </summary>
        private ButtonSnapshot baseline;
        /// <summary>
        /// Numeric fields hold source minus baseline; Buttons holds true where the button differs
        /// from the baseline.
        /// </summary>
        private ButtonSnapshot deltaState;
        private bool hasChanges;
        /// <summary>
        /// Only updated when a change is found, so it can lag behind timestamp across calls with no
        /// change.
        /// </summary>
        private float changeTime;
        public ButtonSnapshot SourceState { get { return sourceState; } }
        public ButtonSnapshot DeltaState { get { return deltaState; } }
        public bool HasChanges { get { return hasChanges; } }
        public float ChangeTime { get { return changeTime; } }
        /// <summary>
        /// The source is kept by reference, not copied, so later edits to it are seen by the next
        /// ComputeDelta.
        /// </summary>
        public AxisReader(
            ButtonSnapshot sourceState)
        {
            this.sourceState = sourceState;
            baseline = new ButtonSnapshot();
            deltaState = new ButtonSnapshot();
        }
        /// <summary>
        /// Example: baseline Value01 is 0 and the source is 5, so the delta is 5, hasChanges is
        /// true and the baseline becomes 5. On the next call with the source still 5, the delta is
        /// 0 and changeTime keeps its old value.
        /// </summary>
        public void ComputeDelta(
            float time)
        {
            Int32 index1;
            Int32 index2;
            Int32 buttonIndex;
            Int32 index3;
            Int32 index4;
            Int32 index5;
            timestamp = time;
            deltaState.Value01 =
                sourceState.Value01 -
                    baseline.Value01;
            deltaState.Value02 =
                sourceState.Value02 -
                    baseline.Value02;
            // Loop bounds come from the source arrays, so the baseline and delta arrays must be at
            // least as long, or an IndexOutOfRangeException is thrown.
            for (index1 = 0; index1 < sourceState.ValueArray1.Length;
                index1++)
            {
                deltaState.ValueArray1[index1] =
                    sourceState.ValueArray1[index1] -
                        baseline.ValueArray1[index1];
            }
            for (index2 = 0; index2 < sourceState.ValueArray2.Length;
                index2++)
            {
                deltaState.ValueArray2[index2] =
                    sourceState.ValueArray2[index2] -
                        baseline.ValueArray2[index2];
            }
            // Buttons are compared for inequality rather than subtracted, so a press and a release
            // both give true.
            for (buttonIndex = 0; buttonIndex < sourceState.Buttons.Length;
                buttonIndex++)
            {
                deltaState.Buttons[buttonIndex] =
                    sourceState.Buttons[buttonIndex] !=
                        baseline.Buttons[buttonIndex];
            }
            for (index3 = 0; index3 < sourceState.ValueArray3.Length;
                index3++)
            {
                deltaState.ValueArray3[index3] =
                    sourceState.ValueArray3[index3] -
                        baseline.ValueArray3[index3];
            }
            for (index4 = 0; index4 < sourceState.ValueArray4.Length;
                index4++)
            {
                deltaState.ValueArray4[index4] =
                    sourceState.ValueArray4[index4] -
                        baseline.ValueArray4[index4];
            }
            for (index5 = 0; index5 < sourceState.ValueArray5.Length;
                index5++)
            {
                deltaState.ValueArray5[index5] =
                    sourceState.ValueArray5[index5] -
                        baseline.ValueArray5[index5];
            }
            // The scalar fields are written in a different order from the checks in
            // ContainsChanges. Each is independent, so order does not matter, but a newly added
            // field must be handled in both methods.
            deltaState.Value07 =
                sourceState.Value07 -
                    baseline.Value07;
            deltaState.Value06 =
                sourceState.Value06 -
                    baseline.Value06;
            deltaState.Value08 =
                sourceState.Value08 -
                    baseline.Value08;
            deltaState.Value09 =
                sourceState.Value09 -
                    baseline.Value09;
            deltaState.Value03 =
                sourceState.Value03 -
                    baseline.Value03;
            deltaState.Value19 =
                sourceState.Value19 -
                    baseline.Value19;
            deltaState.Value20 =
                sourceState.Value20 -
                    baseline.Value20;
            deltaState.Value04 =
                sourceState.Value04 -
                    baseline.Value04;
            deltaState.Value05 =
                sourceState.Value05 -
                    baseline.Value05;
            deltaState.Value14 =
                sourceState.Value14 -
                    baseline.Value14;
            deltaState.Value15 =
                sourceState.Value15 -
                    baseline.Value15;
            deltaState.Value16 =
                sourceState.Value16 -
                    baseline.Value16;
            deltaState.Value17 =
                sourceState.Value17 -
                    baseline.Value17;
            deltaState.Value18 =
                sourceState.Value18 -
                    baseline.Value18;
            deltaState.Value10 =
                sourceState.Value10 -
                    baseline.Value10;
            deltaState.Value11 =
                sourceState.Value11 -
                    baseline.Value11;
            deltaState.Value21 =
                sourceState.Value21 -
                    baseline.Value21;
            deltaState.Value22 =
                sourceState.Value22 -
                    baseline.Value22;
            deltaState.Value23 =
                sourceState.Value23 -
                    baseline.Value23;
            deltaState.Value24 =
                sourceState.Value24 -
                    baseline.Value24;
            deltaState.Value12 =
                sourceState.Value12 -
                    baseline.Value12;
            deltaState.Value13 =
                sourceState.Value13 -
                    baseline.Value13;
            // Must follow every subtraction above, since ContainsChanges reads only deltaState.
            hasChanges = ContainsChanges();
            if (hasChanges)
            {
                changeTime = time;
                // Done only on change, so the next call measures against this state. Unchanged
                // calls keep the older baseline and the older changeTime.
                baseline.CopyFrom(sourceState);
            }
        }
        /// <summary>
        /// Copies timestamp, baseline and deltaState. The source reference, hasChanges and
        /// changeTime of this instance are left as they were.
        /// </summary>
        public void CopyFrom(
            AxisReader other)
        {
            timestamp = other.timestamp;
            baseline.CopyFrom(
                other.baseline);
            deltaState.CopyFrom(
                other.deltaState);
        }
        /// <summary>
        /// Returns true at the first nonzero delta or set button flag. Comparison is exact against
        /// zero, so any nonzero difference counts, and an all-zero delta, including empty arrays,
        /// gives false.
        /// </summary>
        private Boolean ContainsChanges()
        {
            Int32 index1;
            Int32 index2;
            Int32 buttonIndex;
            Int32 index3;
            Int32 index4;
            Int32 index5;
            if (deltaState.Value01 != 0) return true;
            if (deltaState.Value02 != 0) return true;
            if (deltaState.Value07 != 0) return true;
            if (deltaState.Value06 != 0) return true;
            if (deltaState.Value03 != 0) return true;
            if (deltaState.Value19 != 0) return true;
            if (deltaState.Value20 != 0) return true;
            if (deltaState.Value04 != 0) return true;
            if (deltaState.Value05 != 0) return true;
            if (deltaState.Value15 != 0) return true;
            if (deltaState.Value16 != 0) return true;
            if (deltaState.Value17 != 0) return true;
            if (deltaState.Value18 != 0) return true;
            if (deltaState.Value08 != 0) return true;
            if (deltaState.Value09 != 0) return true;
            if (deltaState.Value10 != 0) return true;
            if (deltaState.Value11 != 0) return true;
            if (deltaState.Value21 != 0) return true;
            if (deltaState.Value22 != 0) return true;
            if (deltaState.Value23 != 0) return true;
            if (deltaState.Value24 != 0) return true;
            if (deltaState.Value12 != 0) return true;
            if (deltaState.Value13 != 0) return true;
            if (deltaState.Value14 != 0) return true;
            // Array loops again use source lengths, relying on deltaState arrays being no shorter.
            for (index1 = 0; index1 < sourceState.ValueArray1.Length;
                index1++)
            {
                if (deltaState.ValueArray1[index1] != 0)
                    return true;
            }
            for (index2 = 0; index2 < sourceState.ValueArray2.Length;
                index2++)
            {
                if (deltaState.ValueArray2[index2] != 0)
                    return true;
            }
            for (buttonIndex = 0; buttonIndex < sourceState.Buttons.Length;
                buttonIndex++)
            {
                if (deltaState.Buttons[buttonIndex])
                    return true;
            }
            for (index3 = 0; index3 < sourceState.ValueArray3.Length;
                index3++)
            {
                if (deltaState.ValueArray3[index3] != 0)
                    return true;
            }
            for (index4 = 0; index4 < sourceState.ValueArray4.Length;
                index4++)
            {
                if (deltaState.ValueArray4[index4] != 0)
                    return true;
            }
            for (index5 = 0; index5 < sourceState.ValueArray5.Length;
                index5++)
            {
                if (deltaState.ValueArray5[index5] != 0)
                    return true;
            }
            // Reached only when every scalar, array element and button delta is zero.
            return false;
        }
    }
    private partial class DeltaRecordStore
    {
        /// <summary>
        /// Starts empty in the constructor; nothing shown here adds entries.
        /// </summary>
        private List<AssignmentSlot> records;
        public DeltaRecordStore()
        {
            records = new List<AssignmentSlot>();
        }
    }
}
