/*
 * Converts raw joystick device state into normalized input. A report writer fills a low-level
 * event buffer: it packs button states into bit words, writes axis readings as a run of floats and
 * copies two ints into the hat region. An axis processor rescales a blender's delta state into its
 * own output state. The processor's work runs through Update2: the blender computes a delta for
 * the given time; if it reports changes, the delta fields are rescaled and button states copied,
 * and otherwise the output is cleared once the timeout since the last event has passed. The
 * blender keeps the caller's state as its current state, alongside previous and delta states of
 * its own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : PlatformInputManager, IInputSource2 {
    private partial class DeviceStateBlock : IDisposable {

        public partial class InputState {

            /// <summary>
            /// Fills inputEvent's buffer in place from state: the timestamp goes 4 bytes past the
            /// buffer start, button bitmask words go from the buttons-start offset, one float per
            /// axis goes from the axes-start offset, and two ints go at the hats-start offset. The
            /// order of the axis writes is the layout a reader sees, so moving one shifts every
            /// later slot.
            /// </summary>
            public unsafe static void WriteReport(DeviceState state, double timestamp, Rewired.LowLevelInputEvent inputEvent) {
                int[] buttonBits = state.ButtonBits;
                int[] hatValues = state.HatValues;
                int[] dpadAxes = state.DpadAxes;
                
                int[] axisValues = state.AxisValues;
                int[] sliderValues = state.SliderValues;

                *(double*)(((int*)inputEvent._buffer) + 1) = timestamp;

                // Bits gather in buttonMask until EventBatchSize are set, then the word is stored.
                // With a batch size of 32, button 33 lands in bit 1 of word 1.
                int buttonMask = 0;
                int wordIndex = 0;
                int bitIndex = 0;

                for (int i = 0; i < EventQueueCapacity; i++) {
                        if (state.ButtonStates[i]) {
                            buttonMask |= 1 << bitIndex;
                        }

                        bitIndex++;
                        // Resetting bitIndex and buttonMask and advancing wordIndex starts a fresh
                        // word, so no bit of one word leaks into the next.
                        if (bitIndex == EventBatchSize) {
                            ((int*)(((byte*)inputEvent._buffer) + inputEvent.byteIndex_buttonsStart))[wordIndex] = buttonMask;
                            bitIndex = 0;
                            buttonMask = 0;
                            wordIndex++;
                        }
                    }

                // axisPtr advances one float per write, so each slot's position depends on every
                // earlier write; counted through to the end, the run holds 32 floats.
                float* axisPtr = (float*)(((byte*)inputEvent._buffer) + inputEvent.byteIndex_axesStart);
                // Only the first two elements of hatValues, and likewise of dpadAxes, axisValues
                // and sliderValues below, are read, so each of those arrays needs at least two
                // entries.
                for (int i = 0; i < 2; i++) {
                    *axisPtr = NormalizeAxis(hatValues[i]);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AccelX);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AccelY);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AccelZ);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AccelW);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisMiscE);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisMiscF);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisFaceD);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisBumperLeft);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisBumperRight);
                    axisPtr++;

                    for (int i = 0; i < 2; i++) {
                        *axisPtr = NormalizeAxis(dpadAxes[i]);
                        axisPtr++;
                    }
                }
                {
                    *axisPtr = NormalizeAxis(state.AxisGyroX);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisGyroY);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisGyroZ);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisTriggerRight);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisLeftStickY);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisLeftStickX);
                    axisPtr++;
                }

                {
                    for (int i = 0; i < 2; i++) {
                        *axisPtr = NormalizeAxis(axisValues[i]);
                        axisPtr++;
                    }

                    *axisPtr = NormalizeAxis(state.AxisAccelX);
                    axisPtr++;
                }
                {
                    *axisPtr = NormalizeAxis(state.AxisAccelY);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisAccelZ);
                    axisPtr++;
                }

                {
                    for (int i = 0; i < 2; i++) {
                        *axisPtr = NormalizeAxis(sliderValues[i]);
                        axisPtr++;
                    }
                }
                {
                    *axisPtr = NormalizeAxis(state.AxisFaceA);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisFaceB);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisFaceC);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisRightStickX);
                    axisPtr++;
                }

                {
                    *axisPtr = NormalizeAxis(state.AxisRightStickY);
                    axisPtr++;

                    *axisPtr = NormalizeAxis(state.AxisTriggerLeft);
                    axisPtr++;
                }

                // The hats region gets the first two ButtonBits entries as raw ints, with no
                // normalizing.
                int* hatPtr = (int*)(((byte*)inputEvent._buffer) + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    *hatPtr = buttonBits[i];
                    hatPtr++;
                }
            }
        }
    }

    /// <summary>
    /// Turns a blender's delta state into a rescaled output state that State exposes, clearing it
    /// after a quiet period set by axisTimeout.
    /// </summary>
    private class AxisProcessor {
        public DeviceState State {
            get {
                return outputState;
            }
        }

        /// <summary>
        /// Returns null rather than throwing when either argument is null; otherwise the new
        /// processor reads state and takes source's range, timeout, output values and tracking.
        /// </summary>
        public static AxisProcessor Create(AxisProcessor source, DeviceState state) {
            if (source == null || state == null) {
                return null;
            }
            return new AxisProcessor(source, state);
        }

        /// <summary>
        /// The blender reads the given state, while outputState is a separate object that this
        /// processor writes and State returns.
        /// </summary>
        public AxisProcessor(DeviceState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            tracker = new InputStateBlender(state);
            outputState = new DeviceState();
        }

        /// <summary>
        /// The chained constructor creates tracker and outputState before CopyFrom runs, and
        /// CopyFrom needs both; CopyFrom then assigns the same range fields again.
        /// </summary>
        private AxisProcessor(AxisProcessor source, DeviceState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout) {
            CopyFrom(source);
        }

        private AxisProcessor(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }

        /// <summary>
        /// Call once per update with the current time; the tracker must compute its delta first,
        /// because IsReady and the delta state come from that step.
        /// </summary>
        public void Update2(double time) {
            tracker.ComputeDelta(time);

            if (tracker.IsReady) {
                // PreviousState2 returns the blender's DeltaState, so every axis below is taken
                // from the delta, not from the current reading.
                DeviceState delta = tracker.PreviousState2;
                DeviceState current = tracker.CurrentState;

                outputState.AxisRightStickX = NormalizeAxis(delta.AxisRightStickX);
                outputState.AxisRightStickY = NormalizeAxis(delta.AxisRightStickY);
                outputState.AxisTriggerLeft = NormalizeAxis(delta.AxisTriggerLeft);
                outputState.AxisTriggerRight = NormalizeAxis(delta.AxisTriggerRight);
                outputState.AxisLeftStickY = NormalizeAxis(delta.AxisLeftStickY);
                outputState.AxisLeftStickX = NormalizeAxis(delta.AxisLeftStickX);

                for (int i = 0; i < outputState.AxisValues.Length; i++) {
                    outputState.AxisValues[i] = NormalizeAxis(delta.AxisValues[i]);
                }

                outputState.AxisFaceA = NormalizeAxis(delta.AxisFaceA);
                outputState.AxisFaceB = NormalizeAxis(delta.AxisFaceB);
                outputState.AxisFaceC = NormalizeAxis(delta.AxisFaceC);
                outputState.AxisFaceD = NormalizeAxis(delta.AxisFaceD);

                for (int i = 0; i < outputState.ButtonBits.Length; i++) {
                    outputState.ButtonBits[i] = NormalizeAxis(delta.ButtonBits[i]);
                }
                for (int i = 0; i < outputState.HatValues.Length; i++) {
                    outputState.HatValues[i] = NormalizeAxis(delta.HatValues[i]);
                }

                outputState.AxisGyroX = NormalizeAxis(delta.AxisGyroX);
                outputState.AxisGyroY = NormalizeAxis(delta.AxisGyroY);
                outputState.AxisGyroZ = NormalizeAxis(delta.AxisGyroZ);
                outputState.AxisAccelX = NormalizeAxis(delta.AxisAccelX);

                outputState.AxisAccelY = NormalizeAxis(delta.AxisAccelY);
                outputState.AxisAccelZ = NormalizeAxis(delta.AxisAccelZ);

                for (int i = 0; i < outputState.DpadAxes.Length; i++) {
                    outputState.DpadAxes[i] = NormalizeAxis(delta.DpadAxes[i]);
                }

                outputState.AccelX = NormalizeAxis(delta.AccelX);
                outputState.AccelY = NormalizeAxis(delta.AccelY);
                outputState.AccelZ = NormalizeAxis(delta.AccelZ);
                outputState.AccelW = NormalizeAxis(delta.AccelW);
                outputState.AxisMiscE = NormalizeAxis(delta.AxisMiscE);
                outputState.AxisMiscF = NormalizeAxis(delta.AxisMiscF);
                outputState.AxisBumperLeft = NormalizeAxis(delta.AxisBumperLeft);
                outputState.AxisBumperRight = NormalizeAxis(delta.AxisBumperRight);

                for (int i = 0; i < outputState.SliderValues.Length; i++) {
                    outputState.SliderValues[i] = NormalizeAxis(delta.SliderValues[i]);
                }

                // Button states are copied unscaled from the current state, not from the delta,
                // since they are booleans rather than axis values.
                for (int i = 0; i < outputState.ButtonStates.Length; i++) {
                    outputState.ButtonStates[i] = current.ButtonStates[i];
                }

                return;
            }

            // With no changes, the output keeps its last values until time reaches LastEventTime
            // plus axisTimeout. With a last event at 10.0 and a timeout of 0.5, values hold at
            // 10.4 and reset at 10.5.
            if (time >= tracker.LastEventTime + axisTimeout) {
                outputState.Reset();
            }
        }

        /// <summary>
        /// The outputState field keeps the same object and only its contents change, so anything
        /// already holding State keeps seeing the updates.
        /// </summary>
        public void CopyFrom(DirectInputJoystickManager.AxisProcessor other) {
            outputState.CopyFrom(other.outputState);
            tracker.Merge(other.tracker);
            axisMin = other.axisMin;
            axisMax = other.axisMax;
            axisZero = other.axisZero;
            axisTimeout = other.axisTimeout;
        }

        /// <summary>
        /// Rescales a reading from the axisMin..axisMax range into -65535..65535. With axisMin 0
        /// and axisMax 1000, a reading of 500 sits at the middle of the new range, 0.
        /// </summary>
        private int NormalizeAxis(int value) {
            return Rewired.Utils.MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }

        DeviceState outputState;
        /// <summary>
        /// Its CurrentState is the state passed at construction, and its delta and timing drive
        /// Update2.
        /// </summary>
        InputStateBlender tracker;
        int axisMin;
        int axisMax;
        int axisZero;
        float axisTimeout;
    }

    private partial class InputStateBlender {
        public DeviceState CurrentState {
            get {
                return CurrentState2;
            }
        }

        public DeviceState PreviousState2 {
            get {
                return DeltaState;
            }
        }

        /// <summary>
        /// Reports HasChanges; Update2 uses it to choose between copying the delta and checking the
        /// timeout.
        /// </summary>
        public bool IsReady {
            get {
                return HasChanges;
            }
        }

        /// <summary>
        /// Update2 adds axisTimeout to this value to decide when to reset the output.
        /// </summary>
        public double LastEventTime {
            get {
                return LastSeenTime;
            }
        }

        /// <summary>
        /// Holds sourceState by reference as the current state, so changes the caller makes to it
        /// are seen here; the previous and delta states are new objects owned by the blender.
        /// </summary>
        public InputStateBlender(DeviceState sourceState) {
            CurrentState2 = sourceState;
            PreviousState = new DeviceState();
            DeltaState = new DeviceState();
        }

        double Timestamp;
        DeviceState CurrentState2;
        DeviceState PreviousState;
        DeviceState DeltaState;
        bool HasChanges;
        double LastSeenTime;
    }
}
