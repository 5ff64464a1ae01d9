/*
 * Converts joystick state to and from a flat byte report, and rescales report changes into a fixed
 * output range. ButtonInputReader's UnpackReport and PackReport walk the same field order: 128
 * button bytes, then 34 four-byte integers. A report written by one therefore reads back through
 * the other, and PackReport also appends a float timestamp that UnpackReport skips. ResetAll
 * clears the buffered reports and both held states under syncLock, and disposal unsubscribes from
 * the input thread's update event. AxisCalibration feeds each sample time into an InputStateDelta,
 * writes rescaled changes into its own HidReportState, and clears that state after a quiet period
 * longer than its timeout.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
    #region Helper Classes

    private partial class ButtonInputReader : IDisposable
    {
        /// <summary>
        /// Fills state from a report laid out as 128 one-byte button flags followed by 34 ints in
        /// machine byte order. The report must hold at least 264 bytes (128 + 34 * 4) because the
        /// pointer reads are not bounds-checked, and any trailing timestamp written by PackReport
        /// is ignored.
        /// </summary>
        private unsafe void UnpackReport(byte[] report, HidReportState state)
        {
            fixed (byte* reportPtr = report)
            {
                int* cursor = (int*)reportPtr;
                var povs = state.Povs;
                var axisPair0 = state.AxisPair0;
                var axisPair1 = state.AxisPair1;
                var axisPair2 = state.AxisPair2;
                var axisPair3 = state.AxisPair3;

                // Pins the bool array so Marshal.Copy can write 128 bytes straight into it; each
                // managed bool takes one byte, so report byte n becomes Buttons[n], and Buttons
                // needs at least 128 elements.
                fixed (bool* buttons = state.Buttons)
                {
                    Marshal.Copy(report, 0, (IntPtr)buttons, 128);
                }

                // Skips the button bytes: 128 / 4 = 32 int steps, so the first axis pair starts at
                // byte offset 128.
                cursor += 128 / 4;
                for (int index = 0; index < 2; index++)
                {
                    axisPair0[index] = *(cursor++);
                }

                state.Axis0 = *(cursor++);
                state.Axis1 = *(cursor++);
                state.Axis2 = *(cursor++);
                state.Axis3 = *(cursor++);
                state.Axis4 = *(cursor++);
                state.Axis5 = *(cursor++);
                state.Axis6 = *(cursor++);
                state.Axis7 = *(cursor++);
                state.Axis8 = *(cursor++);
                for (int index = 0; index < 2; index++)
                {
                    axisPair1[index] = *(cursor++);
                }

                state.Axis9 = *(cursor++);
                state.Axis10 = *(cursor++);
                state.Axis11 = *(cursor++);
                for (int index = 0; index < 2; index++)
                {
                    // POVs sit between Axis11 and Axis12 rather than at the end; this read order
                    // must match PackReport's write order exactly, or values land in the wrong
                    // fields.
                    povs[index] = *(cursor++);
                }

                state.Axis12 = *(cursor++);
                state.Axis13 = *(cursor++);
                state.Axis14 = *(cursor++);
                for (int index = 0; index < 2; index++)
                {
                    axisPair2[index] = *(cursor++);
                }

                state.Axis15 = *(cursor++);
                state.Axis16 = *(cursor++);
                state.Axis17 = *(cursor++);
                for (int index = 0; index < 2; index++)
                {
                    axisPair3[index] = *(cursor++);
                }

                state.Axis18 = *(cursor++);
                state.Axis19 = *(cursor++);
                state.Axis20 = *(cursor++);
                state.Axis21 = *(cursor++);
                state.Axis22 = *(cursor++);
                state.Axis23 = *(cursor++);
            }
        }

        /// <summary>
        /// Mirror of UnpackReport that writes the same 128 button bytes and 34 ints in the same
        /// order, then a float timestamp, so the report needs at least 268 bytes (128 + 34 * 4 +
        /// 4).
        /// </summary>
        private unsafe void PackReport(HidReportState state, float timestamp, byte[] report)
        {
            fixed (byte* reportPtr = report)
            {
                int* cursor = (int*)reportPtr;
                var povs = state.Povs;
                var axisPair0 = state.AxisPair0;
                var axisPair1 = state.AxisPair1;
                var axisPair2 = state.AxisPair2;
                var axisPair3 = state.AxisPair3;

                fixed (bool* buttons = state.Buttons)
                {
                    Marshal.Copy((IntPtr)buttons, report, 0, 128);
                }

                cursor += 128 / 4;
                for (int index = 0; index < 2; index++)
                {
                    *(cursor++) = axisPair0[index];
                }

                *(cursor++) = state.Axis0;
                *(cursor++) = state.Axis1;
                *(cursor++) = state.Axis2;
                *(cursor++) = state.Axis3;
                *(cursor++) = state.Axis4;
                *(cursor++) = state.Axis5;
                *(cursor++) = state.Axis6;
                *(cursor++) = state.Axis7;
                *(cursor++) = state.Axis8;
                for (int index = 0; index < 2; index++)
                {
                    *(cursor++) = axisPair1[index];
                }

                *(cursor++) = state.Axis9;
                *(cursor++) = state.Axis10;
                *(cursor++) = state.Axis11;
                for (int index = 0; index < 2; index++)
                {
                    *(cursor++) = povs[index];
                }

                *(cursor++) = state.Axis12;
                *(cursor++) = state.Axis13;
                *(cursor++) = state.Axis14;
                for (int index = 0; index < 2; index++)
                {
                    *(cursor++) = axisPair2[index];
                }

                *(cursor++) = state.Axis15;
                *(cursor++) = state.Axis16;
                *(cursor++) = state.Axis17;
                for (int index = 0; index < 2; index++)
                {
                    *(cursor++) = axisPair3[index];
                }

                *(cursor++) = state.Axis18;
                *(cursor++) = state.Axis19;
                *(cursor++) = state.Axis20;
                *(cursor++) = state.Axis21;
                *(cursor++) = state.Axis22;
                *(cursor++) = state.Axis23;
                *((float*)cursor) = timestamp;
                // The float occupies one int-sized slot, so stepping the int pointer once moves
                // exactly 4 bytes past it, to byte 268.
                cursor++;
            }
        }

        /// <summary>
        /// Clears queued reports and both held states in one critical section, so code taking the
        /// same syncLock never sees the buffer emptied while a state still holds old values.
        /// </summary>
        private void ResetAll()
        {
            lock (syncLock)
            {
                reportBuffer.Clear();
                ResetState(secondaryState);
                ResetState(currentSnapshot);
            }
        }

        /// <summary>
        /// Null states are skipped rather than throwing, so ResetAll works before either state
        /// exists. Only the first 128 buttons and the first 2 entries of each pair and POV array
        /// are touched.
        /// </summary>
        private void ResetState(HidReportState state)
        {
            if (state == null) return;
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
            // POVs are reset to -1, not 0, unlike every other field here.
            for (int index = 0; index < 2; index++)
            {
                state.Povs[index] = -1;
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

        public void Dispose()
        {
            DisposeCore(true);
            GC.SuppressFinalize(this);
        }

        ~ButtonInputReader()
        {
            DisposeCore(false);
        }

        /// <summary>
        /// Repeated calls return at once through the disposed flag. DisableRecording runs only on
        /// an explicit Dispose, not from the finalizer, while the input-thread unsubscription runs
        /// on both paths.
        /// </summary>
        protected virtual void DisposeCore(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                DisableRecording();
            }

            // Without this check, a missing input thread would throw a NullReferenceException on
            // the handler removal.
            if (InputThreadManager.InputThread != null)
            {
                InputThreadManager.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }

            disposed = true;
        }
    }

    /// <summary>
    /// Owns an output HidReportState that it refreshes from an InputStateDelta over a source state,
    /// rescaling each changed axis, pair and POV value with its stored minimum and maximum.
    /// </summary>
    private class AxisCalibration
    {
        private HidReportState hidState;
        private InputStateDelta filter;
        private int axisMinimum;
        private int axisMaximum;
        private int axisCenter;
        private float timeoutSeconds;

        public HidReportState State
        {
            get
            {
                return hidState;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when either argument is null; otherwise clones source's
        /// ranges, timeout, filter data and output state onto a new filter over state.
        /// </summary>
        public static AxisCalibration Create(AxisCalibration source, HidReportState state)
        {
            if (source == null || state == null) return null;
            return new AxisCalibration(source, state);
        }

        /// <summary>
        /// Chains to the range-only constructor first, then wraps state in a fresh InputStateDelta
        /// and starts output in a new, separate HidReportState.
        /// </summary>
        public AxisCalibration(HidReportState state, int axisMin, int axisMax, int axisZero, float eventTimeout) :
            this(axisMin, axisMax, axisZero, eventTimeout)
        {
            filter = new InputStateDelta(state);
            hidState = new HidReportState();
        }

        /// <summary>
        /// The public constructor creates the filter over state and an empty output, then CopyFrom
        /// pulls source's output state and filter data into them.
        /// </summary>
        private AxisCalibration(AxisCalibration source, HidReportState state)
            : this(state, source.axisMinimum, source.axisMaximum, source.axisCenter,
                source.timeoutSeconds)
        {
            CopyFrom(source);
        }

        private AxisCalibration(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
            axisMinimum = axisMin;
            axisMaximum = axisMax;
            axisCenter = axisZero;
            timeoutSeconds = axisTimeout;
        }

        /// <summary>
        /// Each call advances the filter to time. On a change, every field of hidState is
        /// rewritten. Otherwise hidState keeps its last values until time reaches
        /// filter.ElapsedTime + timeoutSeconds, and then it resets.
        /// </summary>
        public void ProcessSample(float time)
        {
            filter.ComputeDelta(time);
            if (filter.HasChanged)
            {
                var delta = filter.Delta;
                var current = filter.CurrentState;

                hidState.Axis21 = RescaleAxis(delta.Axis21);
                hidState.Axis22 = RescaleAxis(delta.Axis22);
                hidState.Axis23 = RescaleAxis(delta.Axis23);
                hidState.Axis12 = RescaleAxis(delta.Axis12);
                hidState.Axis13 = RescaleAxis(delta.Axis13);
                hidState.Axis14 = RescaleAxis(delta.Axis14);
                // These loops are bounded by hidState's array lengths, so the delta's arrays must
                // be at least as long.
                for (int index = 0; index < hidState.AxisPair2.Length; index++)
                {
                    hidState.AxisPair2[index] = RescaleAxis(delta.AxisPair2[index]);
                }

                for (int index = 0; index < hidState.Povs.Length; index++)
                {
                    hidState.Povs[index] = RescaleAxis(delta.Povs[index]);
                }

                // Buttons come from CurrentState, not the delta, and are copied unscaled.
                for (int index = 0; index < hidState.Buttons.Length; index++)
                {
                    hidState.Buttons[index] = current.Buttons[index];
                }

                hidState.Axis18 = RescaleAxis(delta.Axis18);
                hidState.Axis19 = RescaleAxis(delta.Axis19);
                hidState.Axis20 = RescaleAxis(delta.Axis20);
                hidState.Axis6 = RescaleAxis(delta.Axis6);
                hidState.Axis7 = RescaleAxis(delta.Axis7);
                hidState.Axis8 = RescaleAxis(delta.Axis8);
                for (int index = 0; index < hidState.AxisPair3.Length; index++)
                {
                    hidState.AxisPair3[index] = RescaleAxis(delta.AxisPair3[index]);
                }

                hidState.Axis0 = RescaleAxis(delta.Axis0);
                hidState.Axis1 = RescaleAxis(delta.Axis1);
                hidState.Axis2 = RescaleAxis(delta.Axis2);
                hidState.Axis3 = RescaleAxis(delta.Axis3);
                hidState.Axis4 = RescaleAxis(delta.Axis4);
                hidState.Axis5 = RescaleAxis(delta.Axis5);
                for (int index = 0; index < hidState.AxisPair0.Length; index++)
                {
                    hidState.AxisPair0[index] = RescaleAxis(delta.AxisPair0[index]);
                }

                hidState.Axis9 = RescaleAxis(delta.Axis9);
                hidState.Axis10 = RescaleAxis(delta.Axis10);
                hidState.Axis11 = RescaleAxis(delta.Axis11);
                hidState.Axis15 = RescaleAxis(delta.Axis15);
                hidState.Axis16 = RescaleAxis(delta.Axis16);
                hidState.Axis17 = RescaleAxis(delta.Axis17);
                for (int index = 0; index < hidState.AxisPair1.Length; index++)
                {
                    hidState.AxisPair1[index] = RescaleAxis(delta.AxisPair1[index]);
                }
            }
            else if (time >= filter.ElapsedTime + timeoutSeconds)
            {
                // For example, with timeoutSeconds 0.5 and filter.ElapsedTime 2.0, an unchanged
                // sample at 2.5 or later clears hidState, while one at 2.4 leaves it as it is.
                hidState.ResetState();
            }
        }

        /// <summary>
        /// Overwrites this instance's output state, filter data and calibration settings with
        /// source's; hidState and filter must already exist, which both outside-reachable
        /// constructors ensure before this runs.
        /// </summary>
        public void CopyFrom(AxisCalibration source)
        {
            hidState.CopyFrom(source.hidState);
            filter.CopyFrom(source.filter);
            axisMinimum = source.axisMinimum;
            axisMaximum = source.axisMaximum;
            axisCenter = source.axisCenter;
            timeoutSeconds = source.timeoutSeconds;
        }

        /// <summary>
        /// Passes the value with its source range [axisMinimum, axisMaximum] and target range
        /// [-65535, 65535] to MathTools.ValueInNewRange; it is applied to delta values, not
        /// absolute ones.
        /// </summary>
        private int RescaleAxis(int value)
        {
            return MathTools.ValueInNewRange(value, axisMinimum, axisMaximum, -65535, 65535);
        }
    }

    #endregion
}
