/*
 * Packs a controller's state into a raw low-level input event, and rescales a controller's axis
 * values from frame to frame. WriteToEvent writes a timestamp, packed button bits, a fixed
 * sequence of normalized axis floats and two hat values into the event's byte buffer, at offsets
 * the event supplies. AxisNormalizer owns a DeltaFrame wrapped around a source state. Each
 * ProcessFrame call asks that frame to compute its difference, then fills its own output state
 * from the frame's difference state (axes, hats) and latest state (buttons), or clears it once no
 * change has arrived within its timeout. DeltaFrame exposes the latest state, difference state,
 * readiness flag and change time that ProcessFrame reads.
 */
using System;
using Rewired;

internal partial class DeltaPlatformInputManager : Rewired.PlatformInputManager, IPlatformInput
{
    private partial class ControllerInputBuffer : IDisposable
    {
        public partial class AxisSnapshot
        {
            /// <summary>
            /// No index is bounds-checked, so the event buffer must hold every offset written. The
            /// slider, button value, dpad, touchpad and hat arrays need at least two entries each,
            /// and ButtonStates needs at least EventQueueSize.
            /// </summary>
            public static unsafe void WriteToEvent(ControllerState state, float timestamp, LowLevelInputEvent inputEvent)
            {
                var hatState = state.HatSwitches;
                var sliderState = state.SliderAxes;
                var buttonValueState = state.ButtonValues;
                var dpadState = state.DpadAxes;
                var touchpadState = state.TouchpadAxes;
                // The timestamp goes at byte offset 4. Buttons, axes and hats then go at the start
                // offsets the event reports.
                byte* buffer = (byte*)(void*)(IntPtr)inputEvent._buffer;

                *(float*)(buffer + 4) = timestamp;

                // Buttons are packed AxisQueueSize to an int, where bit buttonBitIndex of int
                // buttonStateIndex holds one button. With AxisQueueSize 32, button 33 lands in bit
                // 1 of the second int.
                int buttonState = 0;
                int buttonStateIndex = 0;
                int buttonBitIndex = 0;
                for (int i = 0; i < EventQueueSize; i++) {

                    if (state.ButtonStates[i]) {
                        buttonState |= 1 << buttonBitIndex;
                    }
                    buttonBitIndex++;
                    // An int is stored only once its group of AxisQueueSize bits is complete. Then
                    // the accumulator and bit position reset for the next int.
                    if (buttonBitIndex == AxisQueueSize) {
                        ((int*)(buffer + inputEvent.byteIndex_buttonsStart))[buttonStateIndex] = buttonState;
                        buttonBitIndex = 0;
                        buttonState = 0;
                        buttonStateIndex++;
                    }
                }

                // Axes are consecutive floats, 32 in all, so each value's slot is set only by
                // write order. Moving one line shifts every later slot.
                float* axes = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    *axes = NormalizeAxis(sliderState[i]);
                    axes += 1;
                }
                *axes = NormalizeAxis(state.RightStickX);
                axes += 1;
                *axes = NormalizeAxis(state.RightStickY);
                axes += 1;
                *axes = NormalizeAxis(state.PointerX);
                axes += 1;
                *axes = NormalizeAxis(state.LeftPaddleAxis);
                axes += 1;
                *axes = NormalizeAxis(state.PointerZ);
                axes += 1;
                *axes = NormalizeAxis(state.PointerW);
                axes += 1;
                *axes = NormalizeAxis(state.FourthAxisX);
                axes += 1;
                *axes = NormalizeAxis(state.FourthAxisY);
                axes += 1;
                *axes = NormalizeAxis(state.FourthAxisZ);
                axes += 1;

                // The two button values take slots 11 and 12, after sliders (0-1), right stick,
                // pointer, paddle and fourth axes (2-10).
                for (int i = 0; i < 2; i++)
                {
                    *axes = NormalizeAxis(buttonValueState[i]);
                    axes += 1;
                }
                *axes = NormalizeAxis(state.GyroX);
                axes += 1;
                *axes = NormalizeAxis(state.GyroY);
                axes += 1;
                *axes = NormalizeAxis(state.GyroZ);
                axes += 1;
                *axes = NormalizeAxis(state.LeftTriggerAxis);
                axes += 1;
                *axes = NormalizeAxis(state.RightTriggerAxis);
                axes += 1;
                *axes = NormalizeAxis(state.SecondAxisZ);
                axes += 1;
                // Dpad values take slots 19 and 20, after gyro (13-15), triggers (16-17) and
                // SecondAxisZ (18).
                for (int i = 0; i < 2; i++)
                {
                    *axes = NormalizeAxis(dpadState[i]);
                    axes += 1;
                }
                *axes = NormalizeAxis(state.AccelX);
                axes += 1;
                *axes = NormalizeAxis(state.AccelY);
                axes += 1;
                *axes = NormalizeAxis(state.AccelZ);
                axes += 1;
                // Touchpad values take slots 24 and 25, after accel (21-23).
                for (int i = 0; i < 2; i++)
                {
                    *axes = NormalizeAxis(touchpadState[i]);
                    axes += 1;
                }
                *axes = NormalizeAxis(state.ThirdAxisX);
                axes += 1;
                *axes = NormalizeAxis(state.PitchAxis);
                axes += 1;
                *axes = NormalizeAxis(state.ThirdAxisZ);
                axes += 1;
                *axes = NormalizeAxis(state.FirstAxisX);
                // FirstAxisX, BrakeAxis and ClutchAxis close the list at slots 29 to 31.
                axes += 1;
                *axes = NormalizeAxis(state.BrakeAxis);
                axes += 1;
                *axes = NormalizeAxis(state.ClutchAxis);
                axes += 1;

                // Hats are stored as raw ints, unlike every axis above.
                int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    *hats = hatState[i];
                    hats += 1;
                }
            }
        }
    }

    /// <summary>
    /// Produces a rescaled copy of a tracked controller state, refreshed once per frame.
    /// </summary>
    private class AxisNormalizer
    {
        /// <summary>
        /// Handed out through OutputState. Only its contents change after construction.
        /// </summary>
        private ControllerState outputState;
        /// <summary>
        /// Supplies the readiness, last change time and difference state that ProcessFrame reads.
        /// </summary>
        private DeltaFrame stateBuffer;
        /// <summary>
        /// Lower end of the input range that NormalizeAxis maps onto -65535..65535.
        /// </summary>
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// Measured in the same time units as ProcessFrame's argument.
        /// </summary>
        private float eventTimeout;
        public ControllerState OutputState {
            get {
                return outputState;
            }
        }

        /// <summary>
        /// Returns null if either argument is null. Otherwise it builds a new normalizer around
        /// state that carries the manipulator's settings and buffered data.
        /// </summary>
        public static AxisNormalizer Create(AxisNormalizer manipulator, ControllerState state) {

            if (manipulator == null || state == null) return null;
            return new AxisNormalizer(manipulator, state);
        }

        /// <summary>
        /// The chained constructor sets the range and timeout first. Then the frame is built around
        /// state, with an empty output state.
        /// </summary>
        public AxisNormalizer(ControllerState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            this.stateBuffer = new DeltaFrame(state);
            this.outputState = new ControllerState();
        }

        /// <summary>
        /// Builds everything through the public constructor using source's settings, then CopyFrom
        /// overwrites output and frame contents with source's.
        /// </summary>
        private AxisNormalizer(AxisNormalizer source, ControllerState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
            CopyFrom(source);
        }

        private AxisNormalizer(int axisMin, int axisMax, int axisZero, float axisTimeout) {

            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.eventTimeout = axisTimeout;
        }

        /// <summary>
        /// ComputeDifference must run first, because readiness and the difference state both come
        /// from it.
        /// </summary>
        public void ProcessFrame(float a) {

            stateBuffer.ComputeDifference(a);
            if (!stateBuffer.IsReady) {

                // With no change, output keeps its last values until the timeout passes. With
                // Timeout 2.0 and eventTimeout 0.5, a call at 2.5 clears it, while one at 2.4
                // leaves it untouched.
                if (a >= stateBuffer.Timeout + eventTimeout) {

                    outputState.Clear();
                }
                return;
            }

            // PreviousState returns the frame's difference state, so axes and hats are rebuilt
            // from it.
            var unmanipulatedState = stateBuffer.PreviousState;
            var origState = stateBuffer.LatestState;
            // Loops run to the output arrays' lengths, so the source arrays must be at least as
            // long.
            for (int i = 0; i < outputState.DpadAxes.Length; i++)
            {
                outputState.DpadAxes[i] = NormalizeAxis(unmanipulatedState.DpadAxes[i]);
            }
            for (int i = 0; i < outputState.HatSwitches.Length; i++)
            {
                outputState.HatSwitches[i] = NormalizeAxis(unmanipulatedState.HatSwitches[i]);
            }
            // Buttons are copied unchanged from the latest state, not from the difference.
            for (int i = 0; i < outputState.ButtonStates.Length; i++)
            {
                outputState.ButtonStates[i] = origState.ButtonStates[i];
            }
            for (int i = 0; i < outputState.SliderAxes.Length; i++)
            {
                outputState.SliderAxes[i] = NormalizeAxis(unmanipulatedState.SliderAxes[i]);
            }
            for (int i = 0; i < outputState.TouchpadAxes.Length; i++)
            {
                outputState.TouchpadAxes[i] = NormalizeAxis(unmanipulatedState.TouchpadAxes[i]);
            }
            for (int i = 0; i < outputState.ButtonValues.Length; i++)
            {
                outputState.ButtonValues[i] = NormalizeAxis(unmanipulatedState.ButtonValues[i]);
            }

            outputState.FirstAxisX = NormalizeAxis(unmanipulatedState.FirstAxisX);
            outputState.BrakeAxis = NormalizeAxis(unmanipulatedState.BrakeAxis);
            outputState.ClutchAxis = NormalizeAxis(unmanipulatedState.ClutchAxis);
            outputState.LeftTriggerAxis = NormalizeAxis(unmanipulatedState.LeftTriggerAxis);
            outputState.RightTriggerAxis = NormalizeAxis(unmanipulatedState.RightTriggerAxis);
            outputState.SecondAxisZ = NormalizeAxis(unmanipulatedState.SecondAxisZ);
            outputState.RightStickX = NormalizeAxis(unmanipulatedState.RightStickX);
            outputState.RightStickY = NormalizeAxis(unmanipulatedState.RightStickY);
            outputState.PointerX = NormalizeAxis(unmanipulatedState.PointerX);
            outputState.LeftPaddleAxis = NormalizeAxis(unmanipulatedState.LeftPaddleAxis);
            outputState.PointerZ = NormalizeAxis(unmanipulatedState.PointerZ);
            outputState.PointerW = NormalizeAxis(unmanipulatedState.PointerW);
            outputState.FourthAxisX = NormalizeAxis(unmanipulatedState.FourthAxisX);
            outputState.FourthAxisY = NormalizeAxis(unmanipulatedState.FourthAxisY);
            outputState.FourthAxisZ = NormalizeAxis(unmanipulatedState.FourthAxisZ);
            outputState.GyroX = NormalizeAxis(unmanipulatedState.GyroX);
            outputState.GyroY = NormalizeAxis(unmanipulatedState.GyroY);
            outputState.GyroZ = NormalizeAxis(unmanipulatedState.GyroZ);
            outputState.AccelX = NormalizeAxis(unmanipulatedState.AccelX);
            outputState.AccelY = NormalizeAxis(unmanipulatedState.AccelY);
            outputState.AccelZ = NormalizeAxis(unmanipulatedState.AccelZ);
            outputState.ThirdAxisX = NormalizeAxis(unmanipulatedState.ThirdAxisX);
            outputState.PitchAxis = NormalizeAxis(unmanipulatedState.PitchAxis);
            outputState.ThirdAxisZ = NormalizeAxis(unmanipulatedState.ThirdAxisZ);
        }

        /// <summary>
        /// Copies into the existing output state and frame objects, so references already taken
        /// from OutputState keep pointing at the updated data.
        /// </summary>
        public void CopyFrom(AxisNormalizer a)
        {
            this.outputState.CopyFrom(a.outputState);
            this.stateBuffer.CopyFrom(a.stateBuffer);
            this.axisMin = a.axisMin;
            this.axisMax = a.axisMax;
            this.axisZero = a.axisZero;
            this.eventTimeout = a.eventTimeout;
        }

        /// <summary>
        /// Rescales a from axisMin..axisMax into -65535..65535. With a range of 0..255, an input of
        /// 0 gives -65535 and 255 gives 65535.
        /// </summary>
        private int NormalizeAxis(int a) {
            return Rewired.Utils.MathTools.ValueInNewRange(a, axisMin, axisMax, -65535, 65535);
        }

    }

    private partial class DeltaFrame
    {
        private float deltaTime;
        private ControllerState current;
        private ControllerState previous;
        private ControllerState difference;
        private bool hasChanges;
        private float appliedTime;

        public ControllerState LatestState {
            get {
                return current;
            }
        }

        /// <summary>
        /// Returns the difference state, not the previous one.
        /// </summary>
        public ControllerState PreviousState {
            get {
                return difference;
            }
        }

        /// <summary>
        /// True when the last ComputeDifference call found changes, as read by ProcessFrame.
        /// </summary>
        public bool IsReady {
            get {
                return hasChanges;
            }
        }

        /// <summary>
        /// Time of the last applied change. ProcessFrame adds its own timeout to this value.
        /// </summary>
        public float Timeout {
            get {
                return appliedTime;
            }
        }

        /// <summary>
        /// The given state becomes the latest state. The previous and difference states start as
        /// fresh, empty instances.
        /// </summary>
        public DeltaFrame(ControllerState sourceState) {
            current = sourceState;
            previous = new ControllerState();
            difference = new ControllerState();
        }
    }
}
