/*
 * Packs controller state snapshots into a low-level event buffer, and rescales those snapshots
 * through a filter with a timeout. WriteBuffer writes into the buffer at offsets the buffer
 * supplies: first a float at byte 4, then 128 button flags as four 32-bit words, then 32
 * normalized axis floats in a fixed order, then two raw hat ints. AxisFilter wraps a source state
 * in a StateBuffer. On each ProcessSample it has the buffer compute a delta from the sample value.
 * It then either clears its output after a timeout, or rebuilds the output by rescaling the
 * buffer's axis values and copying its button flags. StateBuffer holds the change flag and the
 * timeout that AxisFilter reads.
 */
using System;
using Rewired.Utils;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput {
    private partial class ButtonInputChannel : IDisposable {
        public partial class ButtonStateBuffer {
            /// <summary>
            /// Needs ButtonStates with at least 128 entries and each of the five arrays with at
            /// least two, or indexing fails. Despite its name, ptr is a float value stored in the
            /// buffer, not an address.
            /// </summary>
            public static unsafe void WriteBuffer(ButtonStateSet state, float ptr, Rewired.LowLevelInputEvent buffer) {
                int[] hatValues = state.HatValues;
                int[] touchAxes = state.TouchAxes;
                int[] motionValues = state.MotionValues;
                int[] extraAxes = state.ExtraAxes;
                int[] sliderValues = state.SliderValues;
                *(float*)((byte*)(void*)(System.IntPtr)buffer._buffer + 4) = ptr;
                // bits gathers the 32-button word being built, word indexes the int being written,
                // and bit is the position within that word.
                int bits = 0;
                int word = 0;
                int bit = 0;
                for (int i = 0; i < 128; i++) {
                    if (state.ButtonStates[i]) {
                        // Button n lands in word n/32 at bit n%32; for example, button 37 sets bit
                        // 5 of word 1. Bit 31 is the int's sign bit, so a full word can read as
                        // negative.
                        bits |= 1 << bit;
                    }
                    bit++;
                    // A word is written only once it fills; because 128 is a multiple of 32, all
                    // four words are flushed inside the loop and nothing remains afterwards.
                    if (bit == 32) {
                        ((int*)((byte*)(void*)(System.IntPtr)buffer._buffer + buffer.byteIndex_buttonsStart))[word] = bits;
                        bit = 0;
                        bits = 0;
                        word++;
                    }
                }
                // One running pointer writes the whole axis block, so the order of these
                // statements is the layout; inserting or moving a line shifts every later axis.
                // The block holds 32 floats, each passed through NormalizeRawAxis.
                float* axes = (float*)((byte*)(void*)(System.IntPtr)buffer._buffer + buffer.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    *axes = NormalizeRawAxis(touchAxes[i]);
                    axes++;
                }
                *axes = NormalizeRawAxis(state.AccelX);
                axes++;
                *axes = NormalizeRawAxis(state.AccelY);
                axes++;
                *axes = NormalizeRawAxis(state.AccelZ);
                axes++;
                *axes = NormalizeRawAxis(state.Axis4);
                axes++;
                *axes = NormalizeRawAxis(state.Axis5);
                axes++;
                *axes = NormalizeRawAxis(state.Axis6);
                axes++;
                *axes = NormalizeRawAxis(state.ScrollY);
                axes++;
                *axes = NormalizeRawAxis(state.DPadUp);
                axes++;
                *axes = NormalizeRawAxis(state.DPadDown);
                axes++;
                for (int i = 0; i < 2; i++) {
                    *axes = NormalizeRawAxis(motionValues[i]);
                    axes++;
                }
                *axes = NormalizeRawAxis(state.Axis7);
                axes++;
                *axes = NormalizeRawAxis(state.Axis8);
                axes++;
                *axes = NormalizeRawAxis(state.Axis9);
                axes++;
                *axes = NormalizeRawAxis(state.LeftStickX);
                axes++;
                *axes = NormalizeRawAxis(state.DPadX);
                axes++;
                *axes = NormalizeRawAxis(state.DPadY);
                axes++;
                for (int i = 0; i < 2; i++) {
                    *axes = NormalizeRawAxis(extraAxes[i]);
                    axes++;
                }
                *axes = NormalizeRawAxis(state.Axis10);
                axes++;
                *axes = NormalizeRawAxis(state.Axis11);
                axes++;
                *axes = NormalizeRawAxis(state.Axis12);
                axes++;
                for (int i = 0; i < 2; i++) {
                    *axes = NormalizeRawAxis(sliderValues[i]);
                    axes++;
                }
                *axes = NormalizeRawAxis(state.PointerX);
                axes++;
                *axes = NormalizeRawAxis(state.PointerY);
                axes++;
                *axes = NormalizeRawAxis(state.ScrollX);
                axes++;
                *axes = NormalizeRawAxis(state.LeftStickX2);
                axes++;
                *axes = NormalizeRawAxis(state.LeftStickY);
                axes++;
                *axes = NormalizeRawAxis(state.RightStickX);
                axes++;
                // Hats are copied as raw ints into their own block, without NormalizeRawAxis.
                int* hats = (int*)((byte*)(void*)(System.IntPtr)buffer._buffer + buffer.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    *hats = hatValues[i];
                    hats++;
                }
            }
        }
    }

    /// <summary>
    /// Turns a StateBuffer's samples into an output ButtonStateSet whose axes are mapped from
    /// axisMin..axisMax onto -65535..65535.
    /// </summary>
    private class AxisFilter {
        private ButtonStateSet outputState;
        private StateBuffer stateBuffer;
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// Added to the buffer's EventTimeout to decide when an idle output is cleared.
        /// </summary>
        private float axisTimeout;

        /// <summary>
        /// Clones i onto the new state j, or returns null if either argument is null.
        /// </summary>
        public static AxisFilter Create(AxisFilter i, ButtonStateSet j) {
            if (i == null || j == null) return null;
            return new AxisFilter(i, j);
        }

        /// <summary>
        /// Wraps state in a fresh StateBuffer and starts with an empty output set.
        /// </summary>
        public AxisFilter(ButtonStateSet state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            this.stateBuffer = new StateBuffer(state);
            this.outputState = new ButtonStateSet();
        }

        /// <summary>
        /// The chained constructor first builds a new StateBuffer and output set, then CopyFrom
        /// overwrites their contents and the settings with source's.
        /// </summary>
        private AxisFilter(AxisFilter source, ButtonStateSet state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout) {
            this.CopyFrom(source);
        }

        private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }

        public void ProcessSample(float i) {
            stateBuffer.ComputeDelta(i);
            // When the buffer's flag is not set, nothing is rebuilt. The last output is held until
            // i reaches EventTimeout + axisTimeout: with 2.0 and 0.5, it is cleared from i >= 2.5
            // on.
            if (!stateBuffer.IsReset) {
                if (i >= stateBuffer.EventTimeout + this.axisTimeout) {
                    outputState.ResetState();
                }
                return;
            }
            // Axis values are read from PreviousState and rescaled, while button flags are read
            // from CurrentState unchanged.
            var previous = stateBuffer.PreviousState;
            var current = stateBuffer.CurrentState;
            outputState.LeftStickX2 = ScaleAxisValue(previous.LeftStickX2);
            outputState.LeftStickY = ScaleAxisValue(previous.LeftStickY);
            outputState.RightStickX = ScaleAxisValue(previous.RightStickX);
            outputState.LeftStickX = ScaleAxisValue(previous.LeftStickX);
            outputState.DPadX = ScaleAxisValue(previous.DPadX);
            outputState.DPadY = ScaleAxisValue(previous.DPadY);
            // Each loop runs over outputState's array lengths, so the source arrays must be at
            // least that long.
            for (int i_0 = 0; i_0 < outputState.ExtraAxes.Length; i_0++) {
                outputState.ExtraAxes[i_0] = ScaleAxisValue(previous.ExtraAxes[i_0]);
            }
            for (int i_0 = 0; i_0 < outputState.HatValues.Length; i_0++) {
                // Hat values go through the same rescaling as the axes.
                outputState.HatValues[i_0] = ScaleAxisValue(previous.HatValues[i_0]);
            }
            for (int i_0 = 0; i_0 < outputState.ButtonStates.Length; i_0++) {
                outputState.ButtonStates[i_0] = current.ButtonStates[i_0];
            }
            outputState.PointerX = ScaleAxisValue(previous.PointerX);
            outputState.PointerY = ScaleAxisValue(previous.PointerY);
            outputState.ScrollX = ScaleAxisValue(previous.ScrollX);
            outputState.ScrollY = ScaleAxisValue(previous.ScrollY);
            outputState.DPadUp = ScaleAxisValue(previous.DPadUp);
            outputState.DPadDown = ScaleAxisValue(previous.DPadDown);
            for (int i_0 = 0; i_0 < outputState.SliderValues.Length; i_0++) {
                outputState.SliderValues[i_0] = ScaleAxisValue(previous.SliderValues[i_0]);
            }
            outputState.AccelX = ScaleAxisValue(previous.AccelX);
            outputState.AccelY = ScaleAxisValue(previous.AccelY);
            outputState.AccelZ = ScaleAxisValue(previous.AccelZ);
            outputState.Axis4 = ScaleAxisValue(previous.Axis4);
            outputState.Axis5 = ScaleAxisValue(previous.Axis5);
            outputState.Axis6 = ScaleAxisValue(previous.Axis6);
            for (int i_0 = 0; i_0 < outputState.TouchAxes.Length; i_0++) {
                outputState.TouchAxes[i_0] = ScaleAxisValue(previous.TouchAxes[i_0]);
            }
            outputState.Axis7 = ScaleAxisValue(previous.Axis7);
            outputState.Axis8 = ScaleAxisValue(previous.Axis8);
            outputState.Axis9 = ScaleAxisValue(previous.Axis9);
            outputState.Axis10 = ScaleAxisValue(previous.Axis10);
            outputState.Axis11 = ScaleAxisValue(previous.Axis11);
            outputState.Axis12 = ScaleAxisValue(previous.Axis12);
            for (int i_0 = 0; i_0 < outputState.MotionValues.Length; i_0++) {
                outputState.MotionValues[i_0] = ScaleAxisValue(previous.MotionValues[i_0]);
            }
        }

        /// <summary>
        /// Copies the contents of i's output set and state buffer together with its range and
        /// timeout settings; i must not be null.
        /// </summary>
        public void CopyFrom(AxisFilter i) {
            this.outputState.CopyFrom(i.outputState);
            this.stateBuffer.CopyFrom(i.stateBuffer);
            this.axisMin = i.axisMin;
            this.axisMax = i.axisMax;
            this.axisZero = i.axisZero;
            this.axisTimeout = i.axisTimeout;
        }

        /// <summary>
        /// MathTools.ValueInNewRange remaps i from the filter's configured axisMin..axisMax range
        /// to the fixed -65535..65535 output range.
        /// </summary>
        private int ScaleAxisValue(int i) {
            return MathTools.ValueInNewRange(i, axisMin, axisMax, -65535, 65535);
        }
    }

    private partial class StateBuffer {
        private float lastTime;
        private ButtonStateSet currentState;
        private ButtonStateSet filteredState;
        /// <summary>
        /// Returned as PreviousState, the source of AxisFilter's rescaled axis values.
        /// </summary>
        private ButtonStateSet deltaState;
        /// <summary>
        /// Returned as IsReset; ProcessSample rebuilds its output only while this is true.
        /// </summary>
        private bool hasChanges;
        /// <summary>
        /// Time base that AxisFilter adds its own axisTimeout to before clearing output.
        /// </summary>
        private float eventTimeout;

        public ButtonStateSet CurrentState {
            get { return currentState; }
        }

        public ButtonStateSet PreviousState {
            get { return deltaState; }
        }

        public bool IsReset {
            get { return hasChanges; }
        }

        public float EventTimeout {
            get { return eventTimeout; }
        }

        /// <summary>
        /// Stores sourceState as the current state and gives the filtered and delta sets new empty
        /// instances.
        /// </summary>
        public StateBuffer(ButtonStateSet sourceState) {
            currentState = sourceState;
            filteredState = new ButtonStateSet();
            deltaState = new ButtonStateSet();
        }
    }
}
