/*
 * Turns controller readings into a fixed binary event layout and keeps a rescaled copy of
 * controller state. FillEventBuffer writes a timestamp, packed button bits, a fixed sequence of
 * normalized axis floats and two raw ints into a LowLevelInputEvent's unmanaged buffer, at offsets
 * the event supplies. CalibratedStateFilter wraps an InputStateDelta around a live
 * ControllerState. On each Process2 call it asks that history for the latest delta, then either
 * rescales it into its own Output or, after a quiet period, resets Output. InputStateDelta holds
 * the live state by reference alongside two state objects of its own and exposes them through
 * read-only properties.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputManager : PlatformInputManager, IJoystickInputManager {

    private partial class JoystickState : IDisposable {

        public partial class ButtonSnapshot {

            /// <summary>
            /// The layout is positional: anything reading the buffer depends on the exact order of
            /// the writes below, so adding, removing or reordering a write shifts every later
            /// value. The timestamp goes at byte 4. Buttons, axes and the trailing ints go to the
            /// three offsets held by state, which must leave room for 4 ints, 32 floats and 2 ints
            /// respectively.
            /// </summary>
            public unsafe static void FillEventBuffer(ControllerState input, double nativeTime, LowLevelInputEvent state) {
                int[] hats = input.ButtonWords;
                int[] ballValues = input.BallValues;
                int[] hatValues = input.HatValues;
                int[] stickValues = input.StickValues;
                int[] shoulderAxes = input.ShoulderAxes;

                // This is a raw pointer into the event's native memory and nothing checks bounds,
                // so every offset written below must fall inside that allocation.
                byte* buffer = (byte*)(void*)state._buffer;
                *(double*)(buffer + 4) = nativeTime;

                // buttons
                int buttonCounter = 0;
                int buttonBitMask = 0;
                int buttonBitShift = 0;
                // Packs the 128 flags into four ints, putting flag j at bit j%32 of int j/32. A
                // block is stored only once its 32nd bit is handled, so the loop count must stay a
                // multiple of 32 or the last partial block is never written. Example: with only
                // Buttons[33] true, the ints are 0, 2, 0, 0.
                for (int j = 0; j < 128; j++) {
                    if (input.Buttons[j]) buttonBitMask |= (1 << buttonBitShift);
                    if (++buttonBitShift == 32) { // each block of 32 bits is an int
                        *(((int*)(buffer + state.byteIndex_buttonsStart)) + buttonCounter) = buttonBitMask;
                        buttonBitShift = 0;
                        buttonBitMask = 0;
                        buttonCounter++;
                    }
                }

                // pAxis advances one float per write. Across the loops and single writes below it
                // writes 32 floats in total: 2 ball, 9 named, 2 hat, 6 named, 2 stick, 3 accel, 2
                // shoulder and 6 named.
                float* pAxis = (float*)(buffer + state.byteIndex_axesStart);
                for (int j = 0; j < 2; j++) {
                    *pAxis = ToNormalizedAxis(ballValues[j]);
                    ++pAxis;
                }

                *pAxis = ToNormalizedAxis(input.AxisSixX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisSixY); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisSixZ); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisSevenX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisSevenY); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisSevenZ); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisFourY); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisFiveX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisFiveY); ++pAxis;

                for (int j = 0; j < 2; j++) {
                    *pAxis = ToNormalizedAxis(hatValues[j]);
                    ++pAxis;
                }

                *pAxis = ToNormalizedAxis(input.AxisEightX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisEightY); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisNineX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisD); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisE); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisF); ++pAxis;

                for (int j = 0; j < 2; j++) {
                    *pAxis = ToNormalizedAxis(stickValues[j]);
                    ++pAxis;
                }

                *pAxis = ToNormalizedAxis(input.AccelX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AccelY); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AccelZ); ++pAxis;

                for (int j = 0; j < 2; j++) {
                    *pAxis = ToNormalizedAxis(shoulderAxes[j]);
                    ++pAxis;
                }

                *pAxis = ToNormalizedAxis(input.TriggerLeft); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisThreeY); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisFourX); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisA); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisB); ++pAxis;
                *pAxis = ToNormalizedAxis(input.AxisC); ++pAxis;

                // These two ints follow the axis block. They come straight from the ButtonWords
                // array with no ToNormalizedAxis conversion.
                int* pHats = (int*)(buffer + state.byteIndex_hatsStart);
                for (int j = 0; j < 2; j++) {
                    *pHats = hats[j];
                    ++pHats;
                }
            }
        }
    }

    private class CalibratedStateFilter {
        private ControllerState Output;
        private InputStateDelta History;
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// This is the time, in the units Process2 receives, that may pass after SampleTime with no
        /// new sample before Output is reset.
        /// </summary>
        private float eventTimeout;

        /// <summary>
        /// Returns null instead of throwing when either argument is null. Otherwise it builds a
        /// filter over the new state that starts with the source's settings, Output and history.
        /// </summary>
        public static CalibratedStateFilter TryCreate(CalibratedStateFilter source, ControllerState state) {
            if (source == null || state == null) {
                return null;
            }
            return new CalibratedStateFilter(source, state);
        }

        public CalibratedStateFilter(ControllerState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            History = new InputStateDelta(state);
            Output = new ControllerState();
        }

        /// <summary>
        /// Chaining first creates a fresh History over state and a new Output with the source's
        /// limits. CopyFrom then fills those objects from the source; it depends on them existing,
        /// so it must run after the chained constructor.
        /// </summary>
        private CalibratedStateFilter(CalibratedStateFilter source, ControllerState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
            CopyFrom(source);
        }

        /// <summary>
        /// Only assigns settings and leaves History and Output null. The public constructor is the
        /// only caller, and it allocates both right after.
        /// </summary>
        private CalibratedStateFilter(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.eventTimeout = axisTimeout;
        }

        /// <summary>
        /// ComputeDelta runs before HasSample and SampleTime are read. With no sample, Output keeps
        /// its last values until the timeout expires. Example: SampleTime 10.0 with eventTimeout
        /// 0.5 resets Output at time 10.5 or later.
        /// </summary>
        public void Process2(double time) {
            History.ComputeDelta(time);
            if (!History.HasSample) {
                if (time >= History.SampleTime + eventTimeout) {
                    Output.Reset();
                }
                return;
            }

            // Every rescaled field below comes from PreviousState2, which is the history's
            // DeltaState. Only the Buttons flags are copied unchanged from the live CurrentState.
            ControllerState previous = History.PreviousState2;
            ControllerState current = History.CurrentState;

            Output.AxisA = ScaleAxis(previous.AxisA);
            Output.AxisB = ScaleAxis(previous.AxisB);
            Output.AxisC = ScaleAxis(previous.AxisC);
            Output.AxisD = ScaleAxis(previous.AxisD);
            Output.AxisE = ScaleAxis(previous.AxisE);
            Output.AxisF = ScaleAxis(previous.AxisF);
            // These array loops run to Output's lengths, so the source states' arrays must be at
            // least that long or indexing throws.
            for (int j = 0; j < Output.StickValues.Length; j++) Output.StickValues[j] = ScaleAxis(previous.StickValues[j]);
            for (int j = 0; j < Output.ButtonWords.Length; j++) Output.ButtonWords[j] = ScaleAxis(previous.ButtonWords[j]);
            for (int j = 0; j < Output.Buttons.Length; j++) Output.Buttons[j] = current.Buttons[j];
            Output.TriggerLeft = ScaleAxis(previous.TriggerLeft);
            Output.AxisThreeY = ScaleAxis(previous.AxisThreeY);
            Output.AxisFourX = ScaleAxis(previous.AxisFourX);
            Output.AxisFourY = ScaleAxis(previous.AxisFourY);
            Output.AxisFiveX = ScaleAxis(previous.AxisFiveX);
            Output.AxisFiveY = ScaleAxis(previous.AxisFiveY);
            for (int j = 0; j < Output.ShoulderAxes.Length; j++) Output.ShoulderAxes[j] = ScaleAxis(previous.ShoulderAxes[j]);
            Output.AxisSixX = ScaleAxis(previous.AxisSixX);
            Output.AxisSixY = ScaleAxis(previous.AxisSixY);
            Output.AxisSixZ = ScaleAxis(previous.AxisSixZ);
            Output.AxisSevenX = ScaleAxis(previous.AxisSevenX);
            Output.AxisSevenY = ScaleAxis(previous.AxisSevenY);
            Output.AxisSevenZ = ScaleAxis(previous.AxisSevenZ);
            for (int j = 0; j < Output.BallValues.Length; j++) Output.BallValues[j] = ScaleAxis(previous.BallValues[j]);
            Output.AxisEightX = ScaleAxis(previous.AxisEightX);
            Output.AxisEightY = ScaleAxis(previous.AxisEightY);
            Output.AxisNineX = ScaleAxis(previous.AxisNineX);
            Output.AccelX = ScaleAxis(previous.AccelX);
            Output.AccelY = ScaleAxis(previous.AccelY);
            Output.AccelZ = ScaleAxis(previous.AccelZ);
            for (int j = 0; j < Output.HatValues.Length; j++) Output.HatValues[j] = ScaleAxis(previous.HatValues[j]);
        }

        /// <summary>
        /// Keeps this filter's own Output and History objects and asks each to copy from the
        /// source's counterpart, then copies the settings. Both filters must already hold non-null
        /// Output and History.
        /// </summary>
        public void CopyFrom(CalibratedStateFilter source) {
            Output.CopyFrom(source.Output);
            History.CopyFrom(source.History);
            axisMin = source.axisMin;
            axisMax = source.axisMax;
            axisZero = source.axisZero;
            eventTimeout = source.eventTimeout;
        }

        /// <summary>
        /// Hands ValueInNewRange the calibration range axisMin..axisMax and the fixed target range
        /// -65535..65535; axisZero is not passed.
        /// </summary>
        private int ScaleAxis(int value) {
            return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }
    }

    private partial class InputStateDelta {
        private double ElapsedTime;
        /// <summary>
        /// Holds the caller's state by reference, so later changes the caller makes are visible
        /// through CurrentState.
        /// </summary>
        private ControllerState CurrentState2;
        private ControllerState PreviousState;
        private ControllerState DeltaState;
        /// <summary>
        /// HasChanges and ChangeTime back HasSample and SampleTime. Process2 uses them to decide
        /// between rescaling and the timeout reset.
        /// </summary>
        private bool HasChanges;
        private double ChangeTime;

        public ControllerState CurrentState {
            get {
                return CurrentState2;
            }
        }

        /// <summary>
        /// Returns the DeltaState object, not the PreviousState field.
        /// </summary>
        public ControllerState PreviousState2 {
            get {
                return DeltaState;
            }
        }

        public bool HasSample {
            get {
                return HasChanges;
            }
        }

        public double SampleTime {
            get {
                return ChangeTime;
            }
        }

        /// <summary>
        /// Stores the given state without copying it and allocates two separate empty states, so at
        /// construction neither PreviousState nor DeltaState aliases the live state.
        /// </summary>
        public InputStateDelta(ControllerState sourceState) {
            CurrentState2 = sourceState;
            PreviousState = new ControllerState();
            DeltaState = new ControllerState();
        }
    }
}
