/*
 * Turns joystick input snapshots into rescaled output state and low-level event records.
 * WriteToEvent serializes an InputState into a LowLevelInputEvent buffer at fixed offsets: a
 * timestamp, packed button flags, a fixed sequence of normalized floats, then two raw ints.
 * AxisFilter wraps a caller-supplied InputState in an InputStateBuffer and keeps a separate output
 * InputState. Each Update2 call advances the buffer to a time and either copies its next state
 * into the output with integer axes mapped to ±65535, or resets the output once a quiet period has
 * passed.
 */
using System;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputPlatform
{
    private partial class ButtonInputSampler : IDisposable
    {
        public partial class ControllerState
        {
            /// <summary>
            /// Writes through raw pointers with no bounds checks, so the event buffer must have
            /// room for the time, the packed button words, 32 floats from byteIndex_axesStart and
            /// two ints from byteIndex_hatsStart, and ButtonStates must hold at least MaxEventCount
            /// entries.
            /// </summary>
            public unsafe static void WriteToEvent(InputState data, double time, Rewired.LowLevelInputEvent eventRecord)
            {
                // The four arrays below and SliderValues are read only at indices 0 and 1, so each
                // needs at least two entries; the timestamp is written as a double at byte 4 of
                // the buffer before anything else.
                int[] array = data.ButtonBits;
                int[] array2 = data.GyroValues;
                int[] array3 = data.ExtraValues;
                int[] array4 = data.Axes;
                int[] array5 = data.SliderValues;
                *(double*)(void*)((IntPtr)eventRecord._buffer + 4) = time;
                // num accumulates bits for the current word, num2 is the word index and num3 the
                // bit position inside that word.
                int num = 0;
                int num2 = 0;
                int num3 = 0;
                // Entry i lands in word i / MaxAxisCount at bit i % MaxAxisCount; for example,
                // with a group size of 8, entry 10 sets bit 2 of word 1.
                for (int i = 0; i < MaxEventCount; i++)
                {
                    if (data.ButtonStates[i])
                    {
                        num |= 1 << num3;
                    }
                    num3++;
                    // A word is written only once it has taken MaxAxisCount flags, after which the
                    // bit position and accumulator restart for the next word.
                    if (num3 == MaxAxisCount)
                    {
                        ((int*)(void*)((IntPtr)eventRecord._buffer + eventRecord.byteIndex_buttonsStart))[num2] = num;
                        num3 = 0;
                        num = 0;
                        num2++;
                    }
                }
                // The float section is a fixed positional layout of 32 slots, so the order of the
                // writes below is the contract with whatever reads the record; moving a line
                // shifts every later slot.
                float* ptr = (float*)(void*)((IntPtr)eventRecord._buffer + eventRecord.byteIndex_axesStart);
                for (int j = 0; j < 2; j++)
                {
                    *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(array2[j]);
                    // Each step advances by four bytes, the size of one float, to the next slot.
                    ptr = (float*)(void*)((IntPtr)ptr + 4);
                }
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.HatX);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.HatY);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.DPadX);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.DPadY);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.AccelX);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.AccelY);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.RightStickY);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.TriggerLeft);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.TriggerRight);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                for (int k = 0; k < 2; k++)
                {
                    *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(array3[k]);
                    ptr = (float*)(void*)((IntPtr)ptr + 4);
                }
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.MotionA);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.MotionB);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.MotionC);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.Throttle);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.Rudder);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.Brake);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                for (int l = 0; l < 2; l++)
                {
                    *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(array4[l]);
                    ptr = (float*)(void*)((IntPtr)ptr + 4);
                }
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.MotionD);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.FaceX);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.FaceY);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                for (int m = 0; m < 2; m++)
                {
                    *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(array5[m]);
                    ptr = (float*)(void*)((IntPtr)ptr + 4);
                }
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.LeftStickX);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.LeftStickY);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.RightStickX);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.Pitch);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.Roll);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                *ptr = JoystickInputManager.ButtonInputSampler.ToNormalizedAxis(data.Yaw);
                ptr = (float*)(void*)((IntPtr)ptr + 4);
                // The first two ButtonBits words are copied as raw ints, without normalization,
                // into the section starting at byteIndex_hatsStart.
                int* ptr2 = (int*)(void*)((IntPtr)eventRecord._buffer + eventRecord.byteIndex_hatsStart);
                for (int n = 0; n < 2; n++)
                {
                    *ptr2 = array[n];
                    ptr2 = (int*)(void*)((IntPtr)ptr2 + 4);
                }
            }
        }
    }

    /// <summary>
    /// Holds the device axis range and a timeout, reads raw values through an InputStateBuffer and
    /// exposes the rescaled result through State.
    /// </summary>
    private class AxisFilter
    {
        public InputState State
        {
            get
            {
                return this.state;
            }
        }

        /// <summary>
        /// Returns null when either argument is null instead of throwing; otherwise builds a clone
        /// that reads from clonedState.
        /// </summary>
        public static AxisFilter Create(AxisFilter toClone, InputState clonedState)
        {
            if (toClone == null || clonedState == null)
            {
                return null;
            }
            return new AxisFilter(toClone, clonedState);
        }

        /// <summary>
        /// The given state becomes the buffer's current source by reference, while the output state
        /// is a fresh object, so writes by Update2 never touch the caller's state.
        /// </summary>
        public AxisFilter(InputState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout)
        {
            this.stateBuffer = new JoystickInputManager.InputStateBuffer(state);
            this.state = new InputState();
        }

        /// <summary>
        /// Runs the public constructor with the source's range and timeout, then CopyFrom copies
        /// the source's output state and buffer contents on top of the fresh objects.
        /// </summary>
        private AxisFilter(AxisFilter source, InputState clonedState) : this(clonedState, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout)
        {
            this.CopyFrom(source);
        }

        /// <summary>
        /// Only stores the range, zero point and timeout; the state objects are created by the
        /// public constructor that chains here.
        /// </summary>
        private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }

        /// <summary>
        /// Compute must run first because HasPending, NextState and Timeout are read from the
        /// buffer only after it has been advanced to this time.
        /// </summary>
        public void Update2(double time)
        {
            this.stateBuffer.Compute(time);
            if (!this.stateBuffer.HasPending)
            {
                // With nothing pending, the output is reset once time reaches the buffer's Timeout
                // plus axisTimeout; for example, Timeout 10.0 and axisTimeout 0.5 reset it at time
                // 10.5 or later, and earlier calls leave it unchanged.
                if (time >= this.stateBuffer.Timeout + this.axisTimeout)
                {
                    this.state.ResetState();
                }
                return;
            }
            // Axis values come from NextState, while button states below come from CurrentState.
            InputState nextState = this.stateBuffer.NextState;
            InputState currentState = this.stateBuffer.CurrentState;
            this.state.Pitch = this.RescaleAxis(nextState.Pitch);
            this.state.Roll = this.RescaleAxis(nextState.Roll);
            this.state.Yaw = this.RescaleAxis(nextState.Yaw);
            this.state.Throttle = this.RescaleAxis(nextState.Throttle);
            this.state.Rudder = this.RescaleAxis(nextState.Rudder);
            this.state.Brake = this.RescaleAxis(nextState.Brake);
            // Array loops are bounded by the output arrays' lengths, so the buffer's arrays must
            // be at least as long.
            for (int i = 0; i < this.state.Axes.Length; i++)
            {
                this.state.Axes[i] = this.RescaleAxis(nextState.Axes[i]);
            }
            // ButtonBits words go through the same range mapping as the axes.
            for (int j = 0; j < this.state.ButtonBits.Length; j++)
            {
                this.state.ButtonBits[j] = this.RescaleAxis(nextState.ButtonBits[j]);
            }
            // Button states are copied as booleans, not rescaled.
            for (int k = 0; k < this.state.ButtonStates.Length; k++)
            {
                this.state.ButtonStates[k] = currentState.ButtonStates[k];
            }
            this.state.LeftStickX = this.RescaleAxis(nextState.LeftStickX);
            this.state.LeftStickY = this.RescaleAxis(nextState.LeftStickY);
            this.state.RightStickX = this.RescaleAxis(nextState.RightStickX);
            this.state.RightStickY = this.RescaleAxis(nextState.RightStickY);
            this.state.TriggerLeft = this.RescaleAxis(nextState.TriggerLeft);
            this.state.TriggerRight = this.RescaleAxis(nextState.TriggerRight);
            for (int l = 0; l < this.state.SliderValues.Length; l++)
            {
                this.state.SliderValues[l] = this.RescaleAxis(nextState.SliderValues[l]);
            }
            this.state.HatX = this.RescaleAxis(nextState.HatX);
            this.state.HatY = this.RescaleAxis(nextState.HatY);
            this.state.DPadX = this.RescaleAxis(nextState.DPadX);
            this.state.DPadY = this.RescaleAxis(nextState.DPadY);
            this.state.AccelX = this.RescaleAxis(nextState.AccelX);
            this.state.AccelY = this.RescaleAxis(nextState.AccelY);
            for (int m = 0; m < this.state.GyroValues.Length; m++)
            {
                this.state.GyroValues[m] = this.RescaleAxis(nextState.GyroValues[m]);
            }
            this.state.MotionA = this.RescaleAxis(nextState.MotionA);
            this.state.MotionB = this.RescaleAxis(nextState.MotionB);
            this.state.MotionC = this.RescaleAxis(nextState.MotionC);
            this.state.MotionD = this.RescaleAxis(nextState.MotionD);
            this.state.FaceX = this.RescaleAxis(nextState.FaceX);
            this.state.FaceY = this.RescaleAxis(nextState.FaceY);
            for (int n = 0; n < this.state.ExtraValues.Length; n++)
            {
                this.state.ExtraValues[n] = this.RescaleAxis(nextState.ExtraValues[n]);
            }
        }

        /// <summary>
        /// Copies state and buffer contents into this instance's existing objects instead of
        /// sharing the source's references, then takes over its range and timeout.
        /// </summary>
        public void CopyFrom(JoystickInputManager.AxisFilter source)
        {
            this.state.CopyFrom(source.state);
            this.stateBuffer.CopyFrom(source.stateBuffer);
            this.axisMin = source.axisMin;
            this.axisMax = source.axisMax;
            this.axisZero = source.axisZero;
            this.axisTimeout = source.axisTimeout;
        }

        /// <summary>
        /// Passes axisMin and axisMax as the source range and -65535 to 65535 as the target range;
        /// axisZero plays no part here.
        /// </summary>
        private int RescaleAxis(int axisValue)
        {
            return Rewired.Utils.MathTools.ValueInNewRange(axisValue, this.axisMin, this.axisMax, -65535, 65535);
        }

        private InputState state;

        /// <summary>
        /// Supplies the next and current states plus the pending flag and time base that Update2
        /// depends on.
        /// </summary>
        private JoystickInputManager.InputStateBuffer stateBuffer;

        private int axisMin;

        private int axisMax;

        private int axisZero;

        private float axisTimeout;
    }

    private partial class InputStateBuffer
    {
        /// <summary>
        /// Current holds the caller's state by reference, so later changes to that object are
        /// visible here; Previous and Delta start as fresh states.
        /// </summary>
        public InputStateBuffer(InputState sourceState)
        {
            this.Current = sourceState;
            this.Previous = new InputState();
            this.Delta = new InputState();
        }

        /// <summary>
        /// Exposes Delta, which AxisFilter.Update2 reads as the source of the values it rescales.
        /// </summary>
        public InputState NextState
        {
            get
            {
                return this.Delta;
            }
        }

        public InputState CurrentState
        {
            get
            {
                return this.Current;
            }
        }

        /// <summary>
        /// Reports the HasChanges flag; Update2 rescales only when it is true and otherwise checks
        /// for the timeout reset.
        /// </summary>
        public bool HasPending
        {
            get
            {
                return this.HasChanges;
            }
        }

        /// <summary>
        /// Returns PreviousTimestamp, which Update2 adds to its own axisTimeout to decide when to
        /// clear its output.
        /// </summary>
        public double Timeout
        {
            get
            {
                return this.PreviousTimestamp;
            }
        }

        private double Timestamp;

        private InputState Current;

        private InputState Previous;

        private InputState Delta;

        private bool HasChanges;

        private double PreviousTimestamp;
    }
}
