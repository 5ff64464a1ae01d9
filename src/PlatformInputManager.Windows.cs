/*
 * Packs controller readings into raw low-level input events, and smooths and rescales those
 * readings before they are packed. A ControllerInputFilter owns a ControllerStateBuffer that wraps
 * a source ControllerState. Each call to Process2 passes the current time to the buffer. When the
 * buffer reports fresh data, the filter rescales the pending values into its own currentState;
 * button states are copied from the active state instead. WriteEvent then lays one state out in an
 * event's byte buffer: a timestamp, packed button bits, 32 normalized axis floats and two hat
 * integers.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputPlatformManager : PlatformInputManager, IDirectInputPlatform {

    private partial class ControllerEventWriter : IDisposable {

        public partial class ControllerState {

            /// <summary>
            /// The global:: qualifier is needed because this nested class is also named
            /// ControllerState and would otherwise hide the outer type. The event's _buffer must
            /// already be large enough for every byte offset the event reports.
            /// </summary>
            public static unsafe void WriteEvent(global::ControllerState state, float timestamp, LowLevelInputEvent inputEvent) {
                // The hat values are taken from the first two entries of ButtonBits, not from a
                // separate array.
                int[] hats = state.ButtonBits;
                int[] axisValues = state.AxisValues;
                int[] touchValues = state.TouchValues;
                int[] scalarValues = state.ScalarValues;
                int[] extraValues = state.ExtraValues;
                // All writes go through this raw pointer at offsets the event supplies, so the
                // order and count of writes here must match whatever reads the event.
                byte* buffer = (byte*)(void*)(IntPtr)inputEvent._buffer;

                *(float*)(buffer + 4) = timestamp;

                // Button states are packed one bit each into ints of EventQueueChunkSize bits. For
                // example, with a chunk size of 32, button 33 becomes bit 1 of word 1.
                int bits = 0;
                int wordIndex = 0;
                int bitIndex = 0;
                for(int i = 0; i < EventQueueCapacity; i++) {
                    if(state.ButtonStates[i]) bits |= 1 << bitIndex;
                    bitIndex++;
                    // A word is stored only when it fills up, and then the accumulator and bit
                    // position restart for the next word.
                    if(bitIndex == EventQueueChunkSize) {
                        ((int*)(buffer + inputEvent.byteIndex_buttonsStart))[wordIndex] = bits;
                        bitIndex = 0;
                        bits = 0;
                        wordIndex++;
                    }
                }

                // Exactly 32 floats are written from here in a fixed order: the two axis values,
                // nine named axes, two touch values, six named axes, two scalar values, three
                // named axes, two extra values, then six named axes. Reordering these lines
                // changes the meaning of every slot that follows.
                float* axis = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for(int i = 0; i < 2; i++) *axis++ = NormalizeAxis(axisValues[i]);
                *axis++ = NormalizeAxis(state.Pressure);
                *axis++ = NormalizeAxis(state.Velocity1);
                *axis++ = NormalizeAxis(state.Velocity2);
                *axis++ = NormalizeAxis(state.Velocity3);
                *axis++ = NormalizeAxis(state.Spin1);
                *axis++ = NormalizeAxis(state.Spin2);
                *axis++ = NormalizeAxis(state.RightStickY);
                *axis++ = NormalizeAxis(state.LeftTrigger);
                *axis++ = NormalizeAxis(state.RightTrigger);
                for(int i = 0; i < 2; i++) *axis++ = NormalizeAxis(touchValues[i]);
                *axis++ = NormalizeAxis(state.Offset1);
                *axis++ = NormalizeAxis(state.Offset2);
                *axis++ = NormalizeAxis(state.Offset3);
                *axis++ = NormalizeAxis(state.RotationX);
                *axis++ = NormalizeAxis(state.RotationY);
                *axis++ = NormalizeAxis(state.RotationZ);
                for(int i = 0; i < 2; i++) *axis++ = NormalizeAxis(scalarValues[i]);
                *axis++ = NormalizeAxis(state.Offset4);
                *axis++ = NormalizeAxis(state.Extra1);
                *axis++ = NormalizeAxis(state.Extra2);
                for(int i = 0; i < 2; i++) *axis++ = NormalizeAxis(extraValues[i]);
                *axis++ = NormalizeAxis(state.LeftStickX);
                *axis++ = NormalizeAxis(state.LeftStickY);
                *axis++ = NormalizeAxis(state.RightStickX);
                *axis++ = NormalizeAxis(state.PositionX);
                *axis++ = NormalizeAxis(state.PositionY);
                *axis++ = NormalizeAxis(state.PositionZ);

                // The hats follow the axes as two raw ints with no normalization.
                int* hat = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) *hat++ = hats[i];
            }
        }
    }

    /// <summary>
    /// Holds the rescaled output of one controller along with the raw range (axisMin..axisMax) that
    /// values are mapped from.
    /// </summary>
    private class ControllerInputFilter {
        private ControllerState currentState;
        private ControllerStateBuffer stateBuffer;

        private int axisMin;
        private int axisMax;
        private int axisZero;
        private float eventTimeout;

        public ControllerState CurrentState {
            get { return this.currentState; }
        }

        /// <summary>
        /// Returns null rather than throwing when either argument is null. Otherwise the new filter
        /// clones the settings and state of source while wrapping the given state.
        /// </summary>
        public static ControllerInputFilter Create(ControllerInputFilter source, ControllerState state) {
            if(source == null || state == null) return null;

            return new ControllerInputFilter(source, state);
        }

        /// <summary>
        /// Chains to the private constructor to set the range and timeout first. It then wraps the
        /// caller's state in a new buffer and starts with an empty currentState.
        /// </summary>
        public ControllerInputFilter(ControllerState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            this.stateBuffer = new ControllerStateBuffer(state);
            this.currentState = new ControllerState();
        }

        /// <summary>
        /// Builds a filter around the new state and then copies both currentState and the buffer
        /// contents from source, so the clone carries on from where source left off.
        /// </summary>
        private ControllerInputFilter(ControllerInputFilter source, ControllerState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
            this.CopyFrom(source);
        }

        /// <summary>
        /// The axisTimeout argument is stored as eventTimeout, which is the grace period used by
        /// Process2.
        /// </summary>
        private ControllerInputFilter(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.eventTimeout = axisTimeout;
        }

        /// <summary>
        /// This must be called each frame with a time that does not decrease. The buffer is updated
        /// first, so IsDataReady and the pending values reflect this call.
        /// </summary>
        public void Process2(float time) {
            this.stateBuffer.ComputeDelta(time);
            if(!this.stateBuffer.IsDataReady) {
                // With no fresh data, the last output is held until the timeout passes. For
                // example, with DataTimeout 2.0 and eventTimeout 0.5, the state is kept at time
                // 2.4 and reset at 2.5.
                if(time >= this.stateBuffer.DataTimeout + this.eventTimeout) this.currentState.Reset();
                return;
            }

            // Analog values are read from the buffer's pending (delta) state, while button states
            // come from the active state.
            ControllerState pending = this.stateBuffer.PendingState;
            ControllerState active = this.stateBuffer.ActiveState;

            this.currentState.PositionX = this.ClampAxis(pending.PositionX);
            this.currentState.PositionY = this.ClampAxis(pending.PositionY);
            this.currentState.PositionZ = this.ClampAxis(pending.PositionZ);
            this.currentState.RotationX = this.ClampAxis(pending.RotationX);
            this.currentState.RotationY = this.ClampAxis(pending.RotationY);
            this.currentState.RotationZ = this.ClampAxis(pending.RotationZ);

            // Each array loop is bounded by currentState's length, so the pending arrays must be
            // at least as long.
            for(int i = 0; i < this.currentState.ScalarValues.Length; i++)
                this.currentState.ScalarValues[i] = this.ClampAxis(pending.ScalarValues[i]);

            for(int i = 0; i < this.currentState.ButtonBits.Length; i++)
                this.currentState.ButtonBits[i] = this.ClampAxis(pending.ButtonBits[i]);

            for(int i = 0; i < this.currentState.ButtonStates.Length; i++)
                this.currentState.ButtonStates[i] = active.ButtonStates[i];

            this.currentState.LeftStickX = this.ClampAxis(pending.LeftStickX);
            this.currentState.LeftStickY = this.ClampAxis(pending.LeftStickY);
            this.currentState.RightStickX = this.ClampAxis(pending.RightStickX);
            this.currentState.RightStickY = this.ClampAxis(pending.RightStickY);
            this.currentState.LeftTrigger = this.ClampAxis(pending.LeftTrigger);
            this.currentState.RightTrigger = this.ClampAxis(pending.RightTrigger);

            for(int i = 0; i < this.currentState.ExtraValues.Length; i++)
                this.currentState.ExtraValues[i] = this.ClampAxis(pending.ExtraValues[i]);

            this.currentState.Pressure = this.ClampAxis(pending.Pressure);
            this.currentState.Velocity1 = this.ClampAxis(pending.Velocity1);
            this.currentState.Velocity2 = this.ClampAxis(pending.Velocity2);
            this.currentState.Velocity3 = this.ClampAxis(pending.Velocity3);
            this.currentState.Spin1 = this.ClampAxis(pending.Spin1);
            this.currentState.Spin2 = this.ClampAxis(pending.Spin2);

            for(int i = 0; i < this.currentState.AxisValues.Length; i++)
                this.currentState.AxisValues[i] = this.ClampAxis(pending.AxisValues[i]);

            this.currentState.Offset1 = this.ClampAxis(pending.Offset1);
            this.currentState.Offset2 = this.ClampAxis(pending.Offset2);
            this.currentState.Offset3 = this.ClampAxis(pending.Offset3);
            this.currentState.Offset4 = this.ClampAxis(pending.Offset4);
            this.currentState.Extra1 = this.ClampAxis(pending.Extra1);
            this.currentState.Extra2 = this.ClampAxis(pending.Extra2);

            for(int i = 0; i < this.currentState.TouchValues.Length; i++)
                this.currentState.TouchValues[i] = this.ClampAxis(pending.TouchValues[i]);
        }

        /// <summary>
        /// Copies the range and timeout as well as the state, so the target filter takes on
        /// source's scaling entirely.
        /// </summary>
        public void CopyFrom(ControllerInputFilter source) {
            this.currentState.CopyFrom(source.currentState);
            this.stateBuffer.CopyFrom(source.stateBuffer);
            this.axisMin = source.axisMin;
            this.axisMax = source.axisMax;
            this.axisZero = source.axisZero;
            this.eventTimeout = source.eventTimeout;
        }

        /// <summary>
        /// Passes the value to MathTools.ValueInNewRange with the source range axisMin..axisMax and
        /// the target range -65535..65535.
        /// </summary>
        private int ClampAxis(int value) {
            return MathTools.ValueInNewRange(value, this.axisMin, this.axisMax, -65535, 65535);
        }
    }

    private partial class ControllerStateBuffer {
        /// <summary>
        /// Stores the state passed in by the caller by reference, and creates its own previous and
        /// delta states. ActiveState therefore reflects whatever the caller writes into that
        /// object.
        /// </summary>
        private float elapsedTime;
        private ControllerState activeState;
        private ControllerState previousState;
        private ControllerState deltaState;
        private bool hasChanges;
        private float dataTimeout;

        public ControllerState ActiveState {
            get { return this.activeState; }
        }

        public ControllerState PendingState {
            get { return this.deltaState; }
        }

        public bool IsDataReady {
            get { return this.hasChanges; }
        }

        public float DataTimeout {
            get { return this.dataTimeout; }
        }

        public ControllerStateBuffer(ControllerState sourceState) {
            this.activeState = sourceState;
            this.previousState = new ControllerState();
            this.deltaState = new ControllerState();
        }
    }
}
