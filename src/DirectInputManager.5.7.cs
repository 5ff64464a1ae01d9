/*
 * Copies a DirectInput joystick snapshot into the raw buffer of a low-level input event, and keeps
 * a filtered, range-remapped copy of a tracked joystick state. WriteStateToEvent writes the
 * timestamp, 128 button flags packed into four 32-bit words, 32 normalized axis floats in a fixed
 * order, and two hat words, each at offsets the event supplies. AxisFilter wraps an InputStateDiff
 * around a live JoystickState. On each Update2 it lets that tracker compute a delta, then either
 * clears its filtered state after a quiet period or rebuilds it from the tracker's states. Every
 * constructor path builds the tracker and filtered state before CopyFrom or Update2 can use them.
 */
using System;

using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Config;
using Rewired.Data;

#pragma warning disable 0219
#pragma warning disable 0414

internal partial class DirectInputManager : PlatformInputManager, IInputManagerPlatform {

    private partial class ControllerStateHolder : System.IDisposable {

        public partial class ButtonValueBuffer {

            /// <summary>
            /// Writes through raw pointers with no bounds checks. The event buffer must hold four
            /// button words from byteIndex_buttonsStart, 32 floats from byteIndex_axesStart and two
            /// ints from byteIndex_hatsStart. The state's ButtonStates must have at least 128
            /// entries, and each axis array at least two.
            /// </summary>
            public static unsafe void WriteStateToEvent(JoystickState state, float time, LowLevelInputEvent inputEvent) {
                int[] buttonWords = state.ButtonWords;
                int[] primaryAxes = state.PrimaryAxes;
                int[] rotations = state.Rotations;
                int[] secondaryAxes = state.SecondaryAxes;
                int[] quaternaryAxes = state.QuaternaryAxes;

                // The timestamp is stored as a float at byte offset 4 of the buffer.
                byte* buffer = (byte*)((System.IntPtr)inputEvent._buffer).ToPointer();
                *(float*)(buffer + 4) = time;

                // Pack the button states into 32-bit words
                int* buttons = (int*)(buffer + inputEvent.byteIndex_buttonsStart);
                // bits builds the current word and is flushed when bit reaches 32, so button b
                // lands in word b / 32 at bit b % 32; for example, button 33 sets bit 1 of word 1.
                // Because 128 is a multiple of 32, exactly four words are written and none is left
                // partly filled.
                int bits = 0;
                int word = 0;
                int bit = 0;
                for (int b = 0; b < 128; b++) {
                    if (state.ButtonStates[b]) bits |= 1 << bit;
                    bit++;
                    if (bit == 32) {
                        buttons[word] = bits;
                        bit = 0;
                        bits = 0;
                        word++;
                    }
                }

                // The order of these writes sets each value's slot in the event: the two primary
                // axes take slots 0 and 1, and LeftStickY ends at slot 31. Inserting or reordering
                // a line shifts every later slot.
                float* axis = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for (int a = 0; a < 2; a++) *axis++ = NormalizeAxis(primaryAxes[a]);
                *axis++ = NormalizeAxis(state.Aileron);
                *axis++ = NormalizeAxis(state.Elevator);
                *axis++ = NormalizeAxis(state.Brake);
                *axis++ = NormalizeAxis(state.Accelerator);
                *axis++ = NormalizeAxis(state.Clutch);
                *axis++ = NormalizeAxis(state.Handle);
                *axis++ = NormalizeAxis(state.AccelX);
                *axis++ = NormalizeAxis(state.AccelY);
                *axis++ = NormalizeAxis(state.AccelZ);
                for (int a = 0; a < 2; a++) *axis++ = NormalizeAxis(rotations[a]);
                *axis++ = NormalizeAxis(state.PadX);
                *axis++ = NormalizeAxis(state.PadY);
                *axis++ = NormalizeAxis(state.PadZ);
                *axis++ = NormalizeAxis(state.RightStickX);
                *axis++ = NormalizeAxis(state.LeftTrigger);
                *axis++ = NormalizeAxis(state.RightTrigger);
                for (int a = 0; a < 2; a++) *axis++ = NormalizeAxis(secondaryAxes[a]);
                *axis++ = NormalizeAxis(state.BatteryLevel);
                *axis++ = NormalizeAxis(state.Dial2);
                *axis++ = NormalizeAxis(state.Dial3);
                for (int a = 0; a < 2; a++) *axis++ = NormalizeAxis(quaternaryAxes[a]);
                *axis++ = NormalizeAxis(state.GyroX);
                *axis++ = NormalizeAxis(state.GyroY);
                *axis++ = NormalizeAxis(state.GyroZ);
                *axis++ = NormalizeAxis(state.ThumbLeftX);
                *axis++ = NormalizeAxis(state.LeftStickX);
                *axis++ = NormalizeAxis(state.LeftStickY);

                // The two hat slots receive the first two ButtonWords entries as they are, with no
                // normalization.
                int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for (int h = 0; h < 2; h++) hats[h] = buttonWords[h];
            }
        }
    }

    /// <summary>
    /// Holds a remapped copy of a tracked joystick state. It is rebuilt on each Update2 that sees a
    /// change and cleared after a timeout with no change.
    /// </summary>
    private class AxisFilter {

        private JoystickState filteredState;
        private InputStateDiff stateTracker;
        /// <summary>
        /// axisMin and axisMax are the source range that RemapAxisValue maps onto -65535..65535.
        /// </summary>
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// Seconds added to the tracker's EventTimeout to decide when an idle filtered state is
        /// cleared.
        /// </summary>
        private float axisTimeout;

        #region Constructors

        /// <summary>
        /// Returns null instead of throwing when either the filter to copy or the state to track is
        /// missing.
        /// </summary>
        public static AxisFilter Create(AxisFilter o, JoystickState joyState) {
            if (o == null || joyState == null) return null;
            return new AxisFilter(o, joyState);
        }

        /// <summary>
        /// Chains to the private constructor to set the range fields first, then creates the
        /// tracker around the given state and an empty filtered state.
        /// </summary>
        public AxisFilter(JoystickState state, int axisMin, int axisMax, int axisZero, float eventTimeout)
            : this(axisMin, axisMax, axisZero, eventTimeout) {
            stateTracker = new InputStateDiff(state);
            filteredState = new JoystickState();
        }

        /// <summary>
        /// Runs the public constructor first so the tracker and filtered state exist, then CopyFrom
        /// overwrites their contents and the range fields from source. The new tracker still wraps
        /// the state passed in, not the source's state.
        /// </summary>
        private AxisFilter(AxisFilter source, JoystickState state)
            : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout) {
            CopyFrom(source);
        }

        private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }
        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// The tracker computes its delta before HasChanged is read, so the flag reflects this
        /// call's time.
        /// </summary>
        public void Update2(float time) {

            stateTracker.ComputeDelta(time);

            // With EventTimeout 2.0 and axisTimeout 0.5, an unchanged state is cleared from time
            // 2.5 on; until then the last filtered values remain.
            if (!stateTracker.HasChanged) {
                // Reset the state when no change has arrived before the timeout
                if (time >= stateTracker.EventTimeout + axisTimeout) filteredState.Reset();
                return;
            }

            // Axis values come from PreviousState, which returns the tracker's delta state, and
            // pass through RemapAxisValue.
            JoystickState previousState = stateTracker.PreviousState;
            JoystickState currentState = stateTracker.CurrentState;

            filteredState.ThumbLeftX = RemapAxisValue(previousState.ThumbLeftX);
            filteredState.LeftStickX = RemapAxisValue(previousState.LeftStickX);
            filteredState.LeftStickY = RemapAxisValue(previousState.LeftStickY);
            filteredState.RightStickX = RemapAxisValue(previousState.RightStickX);
            filteredState.LeftTrigger = RemapAxisValue(previousState.LeftTrigger);
            filteredState.RightTrigger = RemapAxisValue(previousState.RightTrigger);
            // These loops run over filteredState's array lengths, so the source arrays must be at
            // least as long.
            for (int i = 0; i < filteredState.SecondaryAxes.Length; i++) {
                filteredState.SecondaryAxes[i] = RemapAxisValue(previousState.SecondaryAxes[i]);
            }
            // ButtonWords go through the same remapping as the axes.
            for (int i = 0; i < filteredState.ButtonWords.Length; i++) {
                filteredState.ButtonWords[i] = RemapAxisValue(previousState.ButtonWords[i]);
            }
            // Button flags are copied unchanged from the current state, not from the delta state.
            for (int i = 0; i < filteredState.ButtonStates.Length; i++) {
                filteredState.ButtonStates[i] = currentState.ButtonStates[i];
            }
            filteredState.GyroX = RemapAxisValue(previousState.GyroX);
            filteredState.GyroY = RemapAxisValue(previousState.GyroY);
            filteredState.GyroZ = RemapAxisValue(previousState.GyroZ);
            filteredState.AccelX = RemapAxisValue(previousState.AccelX);
            filteredState.AccelY = RemapAxisValue(previousState.AccelY);
            filteredState.AccelZ = RemapAxisValue(previousState.AccelZ);
            for (int i = 0; i < filteredState.QuaternaryAxes.Length; i++) {
                filteredState.QuaternaryAxes[i] = RemapAxisValue(previousState.QuaternaryAxes[i]);
            }
            filteredState.Aileron = RemapAxisValue(previousState.Aileron);
            filteredState.Elevator = RemapAxisValue(previousState.Elevator);
            filteredState.Brake = RemapAxisValue(previousState.Brake);
            filteredState.Accelerator = RemapAxisValue(previousState.Accelerator);
            filteredState.Clutch = RemapAxisValue(previousState.Clutch);
            filteredState.Handle = RemapAxisValue(previousState.Handle);
            for (int i = 0; i < filteredState.PrimaryAxes.Length; i++) {
                filteredState.PrimaryAxes[i] = RemapAxisValue(previousState.PrimaryAxes[i]);
            }
            filteredState.PadX = RemapAxisValue(previousState.PadX);
            filteredState.PadY = RemapAxisValue(previousState.PadY);
            filteredState.PadZ = RemapAxisValue(previousState.PadZ);
            filteredState.BatteryLevel = RemapAxisValue(previousState.BatteryLevel);
            filteredState.Dial2 = RemapAxisValue(previousState.Dial2);
            filteredState.Dial3 = RemapAxisValue(previousState.Dial3);
            for (int i = 0; i < filteredState.Rotations.Length; i++) {
                filteredState.Rotations[i] = RemapAxisValue(previousState.Rotations[i]);
            }
        }

        /// <summary>
        /// Calls CopyFrom on this filter's own filteredState and stateTracker rather than
        /// reassigning them, so this filter keeps its own instances. A null source, or one whose
        /// fields are null, throws here.
        /// </summary>
        public void CopyFrom(AxisFilter source) {
            filteredState.CopyFrom(source.filteredState);
            stateTracker.CopyFrom(source.stateTracker);
            axisMin = source.axisMin;
            axisMax = source.axisMax;
            axisZero = source.axisZero;
            axisTimeout = source.axisTimeout;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Converts a raw value from the axisMin..axisMax range into -65535..65535 through
        /// MathTools.ValueInNewRange.
        /// </summary>
        private int RemapAxisValue(int i) {
            return MathTools.ValueInNewRange(i, axisMin, axisMax, -65535, 65535);
        }
        #endregion Private Methods
    }

    private partial class InputStateDiff {

        private float currentValue;
        /// <summary>
        /// currentState is the caller's object held by reference, so later writes to that object
        /// show through; pendingState and deltaState are allocated by the tracker itself.
        /// </summary>
        private JoystickState currentState;
        private JoystickState pendingState;
        private JoystickState deltaState;
        private bool changeDetected;
        private float eventTimeout;

        public JoystickState CurrentState {
            get {
                return currentState;
            }
        }

        /// <summary>
        /// Returns the delta state, which AxisFilter reads its axis values from.
        /// </summary>
        public JoystickState PreviousState {
            get {
                return deltaState;
            }
        }

        public bool HasChanged {
            get {
                return changeDetected;
            }
        }

        public float EventTimeout {
            get {
                return eventTimeout;
            }
        }

        /// <summary>
        /// Keeps a reference to the passed state and allocates fresh pending and delta states.
        /// </summary>
        public InputStateDiff(JoystickState sourceState) {
            currentState = sourceState;
            pendingState = new JoystickState();
            deltaState = new JoystickState();
        }
    }
}
