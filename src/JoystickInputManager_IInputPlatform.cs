internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform {
    private partial class ButtonStateSync : System.IDisposable {
        public partial class ButtonEventRecorder {
            /// <summary>
            /// Stamps the event with time and packs the joystick state into inputEvent's buffer:
            /// button flags become bit words, 32 values become floats via
            /// ButtonStateSync.NormalizeAxis, and two raw ints go into the hat area. Every write is
            /// a raw pointer store at offsets taken from inputEvent, so nothing here is
            /// bounds-checked.
            /// </summary>
            public static unsafe void WriteEvent(JoystickState state, double time, Rewired.LowLevelInputEvent inputEvent) {
                // The array named hats is ButtonStates; only its first two entries are used, and
                // they are written unscaled into the hat region at the end.
                int[] hats = state.ButtonStates;
                int[] rotations = state.Rotations;
                int[] axes = state.Axes;
                int[] hatValues = state.HatValues;
                int[] sliders = state.Sliders;
                // All stores below go through this pointer, so the buffer must be large enough for
                // the largest offset used plus 32 floats of axis data.
                byte* buffer = (byte*)((System.IntPtr)inputEvent._buffer).ToPointer();
                *(double*)(buffer + 4) = time;
                // bits accumulates the flags of one word; wordIndex selects the int slot in the
                // button area; bitIndex is the position inside the current word.
                int bits = 0;
                int wordIndex = 0;
                int bitIndex = 0;
                // Button i ends up in word i / EventSlotCount at bit i % EventSlotCount, so
                // state.ButtonPressed needs at least EventBufferSize entries.
                for (int i = 0; i < EventBufferSize; i++) {
                    if (state.ButtonPressed[i]) {
                        // C# masks an int shift count to its low five bits, so EventSlotCount
                        // above 32 would fold later buttons onto bits already used.
                        bits |= 1 << bitIndex;
                    }
                    bitIndex++;
                    // A word is stored only when EventSlotCount flags have accumulated, and the
                    // accumulator is then cleared for the next word.
                    if (bitIndex == EventSlotCount) {
                        ((int*)(buffer + inputEvent.byteIndex_buttonsStart))[wordIndex] = bits;
                        bitIndex = 0;
                        bits = 0;
                        wordIndex++;
                    }
                }
                // The axis area is filled strictly in sequence, so this order defines the slot
                // layout; moving or dropping one line shifts every following slot.
                float* axisPtr = (float*)(buffer + inputEvent.byteIndex_axesStart);
                // Only the first two rotations are written, so the array must have at least two
                // elements or indexing throws.
                for (int i = 0; i < 2; i++) {
                    *axisPtr++ = ButtonStateSync.NormalizeAxis(rotations[i]);
                }
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AccelX);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AccelY);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AccelZ);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue16);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue17);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue18);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue10);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue11);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue12);
                // Axes, like the other arrays here, contributes exactly two slots, placed after
                // AxisValue10 to AxisValue12.
                for (int i = 0; i < 2; i++) {
                    *axisPtr++ = ButtonStateSync.NormalizeAxis(axes[i]);
                }
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue19);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue20);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue21);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue4);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue5);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue6);
                // HatValues fill the 20th and 21st float slots, counting from one.
                for (int i = 0; i < 2; i++) {
                    *axisPtr++ = ButtonStateSync.NormalizeAxis(hatValues[i]);
                }
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue22);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue23);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue24);
                // Sliders take the 26th and 27th slots; the last five single values bring the
                // total to 32 floats.
                for (int i = 0; i < 2; i++) {
                    *axisPtr++ = ButtonStateSync.NormalizeAxis(sliders[i]);
                }
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue7);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue8);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue9);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue1);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue2);
                *axisPtr++ = ButtonStateSync.NormalizeAxis(state.AxisValue3);
                // The hat region holds ints rather than floats and receives the two ButtonStates
                // entries without any normalization.
                int* hatPtr = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    *hatPtr++ = hats[i];
                }
            }
        }
    }
    /// <summary>
    /// Wraps an InputStateDelta and keeps a separate output JoystickState whose values are rescaled
    /// from the configured axis range to -65535 through 65535.
    /// </summary>
    private class AxisSnapshot {
        /// <summary>
        /// Output buffer that Update2 fills and that the State property exposes; it is allocated
        /// once and overwritten in place.
        /// </summary>
        private JoystickState stateBuffer;
        private JoystickInputManager.InputStateDelta pollingState;
        private int axisMinimum;
        private int axisMaximum;
        private int axisZeroPoint;
        /// <summary>
        /// Seconds without a new sample before Update2 clears the output buffer.
        /// </summary>
        private float axisTimeout;
        public JoystickState State {
            get {
                return stateBuffer;
            }
        }
        /// <summary>
        /// Returns null when either argument is null; otherwise it builds a copy of source that
        /// tracks the given state.
        /// </summary>
        public static JoystickInputManager.AxisSnapshot Create(JoystickInputManager.AxisSnapshot source, JoystickState state) {
            if (source == null || state == null) {
                return null;
            }
            return new JoystickInputManager.AxisSnapshot(source, state);
        }
        /// <summary>
        /// The chained constructor stores the range settings first, then a fresh delta tracker over
        /// state and an empty output buffer are created.
        /// </summary>
        public AxisSnapshot(JoystickState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            pollingState = new JoystickInputManager.InputStateDelta(state);
            stateBuffer = new JoystickState();
        }
        /// <summary>
        /// The new instance is first built with the source's settings around state, then CopyFrom
        /// overwrites its buffer, tracker contents and settings with the source's.
        /// </summary>
        private AxisSnapshot(JoystickInputManager.AxisSnapshot source, JoystickState state) : this(state, source.axisMinimum, source.axisMaximum, source.axisZeroPoint, source.axisTimeout) {
            CopyFrom(source);
        }
        private AxisSnapshot(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            axisMinimum = axisMin;
            axisMaximum = axisMax;
            axisZeroPoint = axisZero;
            this.axisTimeout = axisTimeout;
        }
        /// <summary>
        /// Must be called with increasing times. Example: Timestamp 10.0 and timeout 0.5 leave the
        /// buffer as it is at time 10.4 and reset it at 10.5, since the test is &gt;=.
        /// </summary>
        public void Update2(double time) {
            pollingState.ComputeDelta(time);
            // With no new sample, the last output is kept until the timeout passes.
            if (!pollingState.HasNewState) {
                if (time >= pollingState.Timestamp + axisTimeout) {
                    stateBuffer.Reset();
                }
                return;
            }
            // PreviousState returns the tracker's delta field, so the scaled values come from that
            // state and not from the latest raw sample.
            JoystickState source = pollingState.PreviousState;
            JoystickState current = pollingState.CurrentState;
            stateBuffer.AxisValue1 = NormalizeAxis(source.AxisValue1);
            stateBuffer.AxisValue2 = NormalizeAxis(source.AxisValue2);
            stateBuffer.AxisValue3 = NormalizeAxis(source.AxisValue3);
            stateBuffer.AxisValue4 = NormalizeAxis(source.AxisValue4);
            stateBuffer.AxisValue5 = NormalizeAxis(source.AxisValue5);
            stateBuffer.AxisValue6 = NormalizeAxis(source.AxisValue6);
            // Loop bounds come from the output arrays, so each source array must be at least as
            // long as its output counterpart.
            for (int i = 0; i < stateBuffer.HatValues.Length; i++) {
                stateBuffer.HatValues[i] = NormalizeAxis(source.HatValues[i]);
            }
            for (int i = 0; i < stateBuffer.ButtonStates.Length; i++) {
                stateBuffer.ButtonStates[i] = NormalizeAxis(source.ButtonStates[i]);
            }
            // Pressed flags are booleans, so they are copied unscaled and taken from the current
            // state rather than from PreviousState.
            for (int i = 0; i < stateBuffer.ButtonPressed.Length; i++) {
                stateBuffer.ButtonPressed[i] = current.ButtonPressed[i];
            }
            stateBuffer.AxisValue7 = NormalizeAxis(source.AxisValue7);
            stateBuffer.AxisValue8 = NormalizeAxis(source.AxisValue8);
            stateBuffer.AxisValue9 = NormalizeAxis(source.AxisValue9);
            stateBuffer.AxisValue10 = NormalizeAxis(source.AxisValue10);
            stateBuffer.AxisValue11 = NormalizeAxis(source.AxisValue11);
            stateBuffer.AxisValue12 = NormalizeAxis(source.AxisValue12);
            for (int i = 0; i < stateBuffer.Sliders.Length; i++) {
                stateBuffer.Sliders[i] = NormalizeAxis(source.Sliders[i]);
            }
            stateBuffer.AccelX = NormalizeAxis(source.AccelX);
            stateBuffer.AccelY = NormalizeAxis(source.AccelY);
            stateBuffer.AccelZ = NormalizeAxis(source.AccelZ);
            stateBuffer.AxisValue16 = NormalizeAxis(source.AxisValue16);
            stateBuffer.AxisValue17 = NormalizeAxis(source.AxisValue17);
            stateBuffer.AxisValue18 = NormalizeAxis(source.AxisValue18);
            for (int i = 0; i < stateBuffer.Rotations.Length; i++) {
                stateBuffer.Rotations[i] = NormalizeAxis(source.Rotations[i]);
            }
            stateBuffer.AxisValue19 = NormalizeAxis(source.AxisValue19);
            stateBuffer.AxisValue20 = NormalizeAxis(source.AxisValue20);
            stateBuffer.AxisValue21 = NormalizeAxis(source.AxisValue21);
            stateBuffer.AxisValue22 = NormalizeAxis(source.AxisValue22);
            stateBuffer.AxisValue23 = NormalizeAxis(source.AxisValue23);
            stateBuffer.AxisValue24 = NormalizeAxis(source.AxisValue24);
            for (int i = 0; i < stateBuffer.Axes.Length; i++) {
                stateBuffer.Axes[i] = NormalizeAxis(source.Axes[i]);
            }
        }
        /// <summary>
        /// Copies into the existing buffers instead of replacing them, so references taken earlier
        /// from State stay valid.
        /// </summary>
        public void CopyFrom(JoystickInputManager.AxisSnapshot other) {
            stateBuffer.CopyFrom(other.stateBuffer);
            pollingState.CopyFrom(other.pollingState);
            axisMinimum = other.axisMinimum;
            axisMaximum = other.axisMaximum;
            axisZeroPoint = other.axisZeroPoint;
            axisTimeout = other.axisTimeout;
        }
        /// <summary>
        /// Passes axisMinimum and axisMaximum as the source range and -65535 to 65535 as the target
        /// range to Rewired's ValueInNewRange.
        /// </summary>
        private int NormalizeAxis(int value) {
            return Rewired.Utils.MathTools.ValueInNewRange(value, axisMinimum, axisMaximum, -65535, 65535);
        }
    }
    private partial class InputStateDelta {
        private double sampleTime;
        /// <summary>
        /// The state handed to the constructor; the reference is stored as it is, not copied.
        /// </summary>
        private JoystickState current;
        private JoystickState previous;
        /// <summary>
        /// Returned by PreviousState, despite that property's name.
        /// </summary>
        private JoystickState delta;
        /// <summary>
        /// Backs HasNewState, which AxisSnapshot.Update2 reads right after ComputeDelta.
        /// </summary>
        private bool changed;
        /// <summary>
        /// Backs Timestamp, which Update2 adds the timeout to when deciding whether to reset.
        /// </summary>
        private double lastSampleTime;
        public JoystickState CurrentState {
            get {
                return current;
            }
        }
        public JoystickState PreviousState {
            get {
                return delta;
            }
        }
        public bool HasNewState {
            get {
                return changed;
            }
        }
        public double Timestamp {
            get {
                return lastSampleTime;
            }
        }
        /// <summary>
        /// previous and delta start as fresh empty states, so they never alias sourceState.
        /// </summary>
        public InputStateDelta(JoystickState sourceState) {
            current = sourceState;
            previous = new JoystickState();
            delta = new JoystickState();
        }
    }
}
