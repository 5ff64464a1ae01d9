using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
    #region Nested Classes

    /// <summary>
    /// This a helper class that handles the state array for a single controller
    /// </summary>
    private partial class ButtonStateReader : IDisposable
    {
        /// <summary>
        /// Copies from the incoming array to the dest structure
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        private unsafe void DeserializeState(byte[] src, InputReportState dest)
        {
            // The buffer layout is 128 one-byte flags followed by packed 32-bit ints, and it must
            // match SerializeState field for field, in the same order. Reading needs at least 264
            // bytes (128 + 34 ints × 4).
            fixed (byte* buffer = src)
            {
                // The int pointer starts at the buffer head and is advanced past the flag block
                // before the first read.
                int* p = (int*)buffer;

                fixed (bool* flags = dest.Buttons)
                {
                    // Each bool takes one byte here, so exactly 128 bytes of flags are copied and
                    // no padding sits between flags and ints.
                    Marshal.Copy(src, 0, (IntPtr)flags, 128);
                }
                // This skips the 128 flag bytes: 128 / 4 = 32 int slots, so the ints begin at byte
                // offset 128.
                p += 32; // 128 / 4

                // Every two-element array is read in index order. Changing any array length shifts
                // every later field.
                for (int i = 0; i < 2; i++)
                {
                    dest.AxisPair0[i] = *p; p++;
                }
                dest.Axis0 = *p; p++;
                dest.Axis1 = *p; p++;
                dest.Axis2 = *p; p++;
                dest.Axis3 = *p; p++;
                dest.Axis4 = *p; p++;
                dest.Axis5 = *p; p++;
                dest.Axis6 = *p; p++;
                dest.Axis7 = *p; p++;
                dest.Axis8 = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.AxisPair1[i] = *p; p++;
                }
                dest.Axis9 = *p; p++;
                dest.Axis10 = *p; p++;
                dest.Axis11 = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.Povs[i] = *p; p++;
                }
                dest.Axis12 = *p; p++;
                dest.Axis13 = *p; p++;
                dest.Axis14 = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.AxisPair2[i] = *p; p++;
                }
                dest.Axis15 = *p; p++;
                dest.Axis16 = *p; p++;
                dest.Axis17 = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.AxisPair3[i] = *p; p++;
                }
                dest.Axis18 = *p; p++;
                dest.Axis19 = *p; p++;
                dest.Axis20 = *p; p++;
                dest.Axis21 = *p; p++;
                dest.Axis22 = *p; p++;
                // The trailing float written by SerializeState is not read back, so an incoming
                // buffer may be 4 bytes shorter than an outgoing one.
                dest.Axis23 = *p; p++;
            }
        }

        /// <summary>
        /// Copies from the source structure to the outgoing array
        /// </summary>
        /// <param name="src"></param>
        /// <param name="deadZone"></param>
        /// <param name="dest"></param>
        private unsafe void SerializeState(InputReportState src, float deadZone, byte[] dest)
        {
            // This writes the same layout DeserializeState reads, plus the dead zone at the end.
            // dest needs at least 268 bytes: 128 flag bytes, 34 ints and one float.
            fixed (byte* buffer = dest)
            {
                int* p = (int*)buffer;

                fixed (bool* flags = src.Buttons)
                {
                    // This copies the 128 flag bytes to the head of dest. The ints then start at
                    // offset 128.
                    Marshal.Copy((IntPtr)flags, dest, 0, 128);
                }
                // It skips the flag block, matching the offset used when reading.
                p += 32; // 128 / 4

                // Field order from here on has to mirror DeserializeState exactly, or values land
                // in the wrong fields on the other side.
                for (int i = 0; i < 2; i++)
                {
                    *p = src.AxisPair0[i]; p++;
                }
                *p = src.Axis0; p++;
                *p = src.Axis1; p++;
                *p = src.Axis2; p++;
                *p = src.Axis3; p++;
                *p = src.Axis4; p++;
                *p = src.Axis5; p++;
                *p = src.Axis6; p++;
                *p = src.Axis7; p++;
                *p = src.Axis8; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.AxisPair1[i]; p++;
                }
                *p = src.Axis9; p++;
                *p = src.Axis10; p++;
                *p = src.Axis11; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.Povs[i]; p++;
                }
                *p = src.Axis12; p++;
                *p = src.Axis13; p++;
                *p = src.Axis14; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.AxisPair2[i]; p++;
                }
                *p = src.Axis15; p++;
                *p = src.Axis16; p++;
                *p = src.Axis17; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.AxisPair3[i]; p++;
                }
                *p = src.Axis18; p++;
                *p = src.Axis19; p++;
                *p = src.Axis20; p++;
                *p = src.Axis21; p++;
                *p = src.Axis22; p++;
                *p = src.Axis23; p++;

                *(float*)p = deadZone; p++;
            }
        }

        /// <summary>
        /// Clears all states for this handler
        /// </summary>
        private void ClearStates()
        {
            // The lock keeps another thread from seeing the buffer emptied while either state is
            // only half reset.
            lock (syncLock)
            {
                // The buffer is cleared before the states, so no queued report is applied over the
                // fresh defaults.
                reportBuffer.Clear();
                ResetState(pendingState);
                ResetState(activeState);
            }
        }

        /// <summary>
        /// Resets the state to a default initial state
        /// </summary>
        /// <param name="state"></param>
        private void ResetState(InputReportState state)
        {
            // A null state is ignored, so this can run before both states exist.
            if (state == null) return;
            // Every field this method zeroes is one that DeserializeState fills. A new field needs
            // a reset here as well.
            Array.Clear(state.Buttons, 0, 128);
            Array.Clear(state.AxisPair0, 0, 2);
            state.Axis0 = 0;
            state.Axis1 = 0;
            state.Axis2 = 0;
            state.Axis3 = 0;
            state.Axis4 = 0;
            state.Axis5 = 0;
            state.Axis6 = 0;
            state.Axis7 = 0;
            state.Axis8 = 0;
            Array.Clear(state.AxisPair1, 0, 2);
            state.Axis9 = 0;
            state.Axis10 = 0;
            state.Axis11 = 0;
            // Unlike every other field, this pair resets to -1, not 0, so Array.Clear cannot stand
            // in for it.
            for (int i = 0; i < 2; i++)
            {
                state.Povs[i] = -1;
            }
            state.Axis12 = 0;
            state.Axis13 = 0;
            state.Axis14 = 0;
            Array.Clear(state.AxisPair2, 0, 2);
            state.Axis15 = 0;
            state.Axis16 = 0;
            state.Axis17 = 0;
            Array.Clear(state.AxisPair3, 0, 2);
            state.Axis18 = 0;
            state.Axis19 = 0;
            state.Axis20 = 0;
            state.Axis21 = 0;
            state.Axis22 = 0;
            state.Axis23 = 0;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // True means managed cleanup such as Resume may run. The finalizer passes false, so
            // that step is skipped there.
            Dispose2(true);
            // Once Dispose has run, the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ButtonStateReader()
        {
            // This path only unsubscribes the event, because other managed objects may already be
            // finalized.
            Dispose2(false);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            // Repeated Dispose calls, or a Dispose followed by the finalizer, do nothing after the
            // first one.
            if (disposed) return;

            if (disposing)
            {
                Resume();
            }

            // The handler is removed on both paths. A live subscription would otherwise keep
            // calling OnThreadUpdate on a disposed reader.
            if (InputHost.InputThread != null)
            {
                InputHost.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }

            disposed = true;
        }
    }

    /// <summary>
    /// This class is used to track the state of a controller, reset it when it has been idle
    /// for too long and to convert axis values into the Rewired range.
    /// </summary>
    private class AxisFilter
    {
        // Members
        private InputReportState targetState;
        /// <summary>
        /// This holds the raw incoming state and its change tracking. targetState holds the
        /// remapped output.
        /// </summary>
        private AxisFilterState filterState;
        /// <summary>
        /// axisMin..axisMax is the raw input range that RemapAxisValue maps into -65535..65535.
        /// </summary>
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// This is the quiet period in the same units as currentTime. After it passes with no
        /// changes, the output is reset.
        /// </summary>
        private float axisTimeout;

        // Properties

        /// <summary>
        /// Returns the current filtered state
        /// </summary>
        public InputReportState TargetState { get { return targetState; } }

        // Statics

        /// <summary>
        /// This is just a helper method that helps in some cases where axis could be null
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static AxisFilter Create(AxisFilter axis, InputReportState state)
        {
            // just double check
            if (axis == null || state == null) return null;
            // The copy gets its own new filterState and targetState, which are then filled from
            // the source. The two filters share no state objects.
            return new AxisFilter(axis, state);
        }

        /// <summary>
        /// Creates the filter for a state with the given axis range and timeout.
        /// </summary>
        /// <param name="state"></param>
        public AxisFilter(InputReportState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout)
        {
            // The wrapped state is the input source. targetState starts as a separate new object
            // and only holds values once Update2 writes to it.
            filterState = new AxisFilterState(state);
            targetState = new InputReportState();
        }

        /// <summary>
        /// Creates a copy of the axis filter from a different axis filter with a new state
        /// </summary>
        /// <param name="source"></param>
        /// <param name="state"></param>
        private AxisFilter(AxisFilter source, InputReportState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout)
        {
            // This runs after the chained constructor has built fresh objects, so it copies
            // contents into them and does not take the source's references.
            CopyFrom(source);
        }

        /// <summary>
        /// Sets the axis range and timeout
        /// </summary>
        private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }

        // Update methods

        /// <summary>
        /// Updates the filtered state
        /// </summary>
        /// <param name="currentTime"></param>
        public void Update2(float currentTime)
        {
            // The delta has to be computed first, because HasChanges, Delta and Source all depend
            // on it.
            filterState.ComputeDelta(currentTime);

            // if nothing changed and the time since the last update
            // is greater than the threshold, then reset the state
            if (!filterState.HasChanges)
            {
                // While within the timeout and unchanged, targetState keeps its previous values,
                // so the last input is held. Only after the timeout is it reset.
                if (currentTime >= filterState.UpdateTime + axisTimeout)
                {
                    targetState.ResetState();
                }
                // With no changes, no remapping runs, even after a reset.
                return;
            }

            InputReportState delta = filterState.Delta;
            // Buttons come from the full source state, not the delta, and are copied without
            // remapping.
            InputReportState source = filterState.Source;
            // Every axis value is taken from the delta and rescaled. Fields missing here stay at
            // their previous or reset values.
            targetState.Axis21 = RemapAxisValue(delta.Axis21);
            targetState.Axis22 = RemapAxisValue(delta.Axis22);
            targetState.Axis23 = RemapAxisValue(delta.Axis23);
            targetState.Axis12 = RemapAxisValue(delta.Axis12);
            targetState.Axis13 = RemapAxisValue(delta.Axis13);
            targetState.Axis14 = RemapAxisValue(delta.Axis14);
            for (int j = 0; j < targetState.AxisPair2.Length; j++)
            {
                targetState.AxisPair2[j] = RemapAxisValue(delta.AxisPair2[j]);
            }
            for (int j = 0; j < targetState.Povs.Length; j++)
            {
                targetState.Povs[j] = RemapAxisValue(delta.Povs[j]);
            }
            // Flags are copied one for one, because RemapAxisValue applies only to int axis
            // values.
            for (int j = 0; j < targetState.Buttons.Length; j++)
            {
                targetState.Buttons[j] = source.Buttons[j];
            }
            targetState.Axis18 = RemapAxisValue(delta.Axis18);
            targetState.Axis19 = RemapAxisValue(delta.Axis19);
            targetState.Axis20 = RemapAxisValue(delta.Axis20);
            targetState.Axis6 = RemapAxisValue(delta.Axis6);
            targetState.Axis7 = RemapAxisValue(delta.Axis7);
            targetState.Axis8 = RemapAxisValue(delta.Axis8);
            for (int j = 0; j < targetState.AxisPair3.Length; j++)
            {
                targetState.AxisPair3[j] = RemapAxisValue(delta.AxisPair3[j]);
            }
            targetState.Axis0 = RemapAxisValue(delta.Axis0);
            targetState.Axis1 = RemapAxisValue(delta.Axis1);
            targetState.Axis2 = RemapAxisValue(delta.Axis2);
            targetState.Axis3 = RemapAxisValue(delta.Axis3);
            targetState.Axis4 = RemapAxisValue(delta.Axis4);
            targetState.Axis5 = RemapAxisValue(delta.Axis5);
            for (int j = 0; j < targetState.AxisPair0.Length; j++)
            {
                targetState.AxisPair0[j] = RemapAxisValue(delta.AxisPair0[j]);
            }
            targetState.Axis9 = RemapAxisValue(delta.Axis9);
            targetState.Axis10 = RemapAxisValue(delta.Axis10);
            targetState.Axis11 = RemapAxisValue(delta.Axis11);
            targetState.Axis15 = RemapAxisValue(delta.Axis15);
            targetState.Axis16 = RemapAxisValue(delta.Axis16);
            targetState.Axis17 = RemapAxisValue(delta.Axis17);
            for (int j = 0; j < targetState.AxisPair1.Length; j++)
            {
                targetState.AxisPair1[j] = RemapAxisValue(delta.AxisPair1[j]);
            }
        }

        /// <summary>
        /// Copies the settings and states from another axis filter
        /// </summary>
        /// <param name="source"></param>
        public void CopyFrom(AxisFilter source)
        {
            // State is copied before the range settings, and both are overwritten, so a target
            // built with other limits takes the source's limits.
            targetState.CopyFrom(source.targetState);
            filterState.CopyFrom(source.filterState);
            axisMin = source.axisMin;
            axisMax = source.axisMax;
            axisZero = source.axisZero;
            axisTimeout = source.axisTimeout;
        }

        // Helpers

        /// <summary>
        /// Normalizes the integer value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int RemapAxisValue(int value)
        {
            // The output range is fixed at ±65535 whatever the raw range is. Inputs are expected
            // within axisMin..axisMax.
            return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }
    }

    /// <summary>
    /// Tracks the changes of a controller state over time.
    /// </summary>
    private partial class AxisFilterState
    {
        // Members
        private float smoothedValue;
        /// <summary>
        /// This keeps the input state being tracked, a baseline to compare against, the resulting
        /// delta, and the time of the last change used by the timeout check.
        /// </summary>
        private InputReportState cachedState;
        private InputReportState baseline;
        private InputReportState delta;
        private bool hasChanges;
        private float lastEventTime;
    }
    #endregion
}
