/*
 * Turns one device's raw input event buffer into a snapshot made of float axes, per-button bools
 * and two ints, and maps signed integer axis readings onto -1 to 1. InputState holds the snapshot.
 * Its constructor sizes every array once, and Reset clears them in place. One CopyFrom overload
 * reads button bits, axis floats and hat ints from the event's buffer at the byte offsets the
 * event carries. The other CopyFrom copies a whole snapshot from another InputState field by
 * field.
 */
using System;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IInputSource2 {
    private partial class DeviceStateBlock : System.IDisposable {
        /// <summary>
        /// Scales by 65535 and keeps the sign, so 32767 becomes about 0.5, -65535 becomes -1 and
        /// 70000 is clamped to 1.
        /// </summary>
        private static float NormalizeAxis(int value) {
            // A zero reading returns exactly 0 without going through Abs, Sign or Clamp.
            if (value == 0) {
                return 0f;
            }
            // Computes the magnitude and sign apart and then clamps, so inputs beyond ±65535, such
            // as int.MinValue, still land inside -1 to 1.
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
        }
        public partial class InputState {
            public float AxisRightStickX;
            public float AxisRightStickY;
            public float AxisTriggerLeft;
            public float AxisTriggerRight;
            public float AxisLeftStickY;
            public float AxisLeftStickX;
            /// <summary>
            /// Unlike the other arrays this one is not readonly, so the reference can be replaced
            /// after construction.
            /// </summary>
            public float[] AxisValues;
            /// <summary>
            /// Only entries 0 and 1 are written by the event overload of CopyFrom, from the hat
            /// region. Entries 2 and 3 change only through Reset or the InputState overload of
            /// CopyFrom.
            /// </summary>
            public readonly int[] ButtonBits;
            public readonly bool[] ButtonStates;
            public float AxisFaceA;
            public float AxisFaceB;
            public float AxisFaceC;
            public float AxisFaceD;
            public float AxisBumperLeft;
            public float AxisBumperRight;
            public readonly float[] SliderValues;
            public float AccelX;
            public float AccelY;
            public float AccelZ;
            public float AccelW;
            public float AxisMiscE;
            public float AxisMiscF;
            public readonly float[] HatValues;
            public float AxisGyroX;
            public float AxisGyroY;
            public float AxisGyroZ;
            public float AxisAccelX;
            public float AxisAccelY;
            public float AxisAccelZ;
            public readonly float[] DpadAxes;
            public InputState() {
                AxisValues = new float[2];
                ButtonBits = new int[4];
                // The event overload of CopyFrom writes indices up to 4 * EventBatchSize - 1, so
                // EventQueueCapacity must be at least that large.
                ButtonStates = new bool[EventQueueCapacity];
                SliderValues = new float[2];
                HatValues = new float[2];
                DpadAxes = new float[2];
            }
            /// <summary>
            /// Clears every field and array element in place without reallocating, so a reused
            /// instance does no new allocation per frame.
            /// </summary>
            public void Reset() {
                AxisRightStickX = 0f;
                AxisRightStickY = 0f;
                AxisTriggerLeft = 0f;
                AxisTriggerRight = 0f;
                AxisLeftStickY = 0f;
                AxisLeftStickX = 0f;
                for (int i = 0; i < AxisValues.Length; i++) {
                    AxisValues[i] = 0f;
                }
                for (int i = 0; i < ButtonBits.Length; i++) {
                    ButtonBits[i] = 0;
                }
                for (int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = false;
                }
                AxisFaceA = 0f;
                AxisFaceB = 0f;
                AxisFaceC = 0f;
                AxisFaceD = 0f;
                AxisBumperLeft = 0f;
                AxisBumperRight = 0f;
                for (int i = 0; i < SliderValues.Length; i++) {
                    SliderValues[i] = 0f;
                }
                AccelX = 0f;
                AccelY = 0f;
                AccelZ = 0f;
                AccelW = 0f;
                AxisMiscE = 0f;
                AxisMiscF = 0f;
                for (int i = 0; i < HatValues.Length; i++) {
                    HatValues[i] = 0f;
                }
                AxisGyroX = 0f;
                AxisGyroY = 0f;
                AxisGyroZ = 0f;
                AxisAccelX = 0f;
                AxisAccelY = 0f;
                AxisAccelZ = 0f;
                for (int i = 0; i < DpadAxes.Length; i++) {
                    DpadAxes[i] = 0f;
                }
            }
            /// <summary>
            /// Each loop runs to this instance's array length, so other's arrays must be at least
            /// as long. Two instances from this constructor match as long as AxisValues has not
            /// been replaced.
            /// </summary>
            public void CopyFrom(DirectInputJoystickManager.DeviceStateBlock.InputState other) {
                AxisRightStickX = other.AxisRightStickX;
                AxisRightStickY = other.AxisRightStickY;
                AxisTriggerLeft = other.AxisTriggerLeft;
                AxisTriggerRight = other.AxisTriggerRight;
                AxisLeftStickY = other.AxisLeftStickY;
                AxisLeftStickX = other.AxisLeftStickX;
                for (int i = 0; i < AxisValues.Length; i++) {
                    AxisValues[i] = other.AxisValues[i];
                }
                for (int i = 0; i < ButtonBits.Length; i++) {
                    ButtonBits[i] = other.ButtonBits[i];
                }
                for (int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = other.ButtonStates[i];
                }
                AxisFaceA = other.AxisFaceA;
                AxisFaceB = other.AxisFaceB;
                AxisFaceC = other.AxisFaceC;
                AxisFaceD = other.AxisFaceD;
                AxisBumperLeft = other.AxisBumperLeft;
                AxisBumperRight = other.AxisBumperRight;
                for (int i = 0; i < SliderValues.Length; i++) {
                    SliderValues[i] = other.SliderValues[i];
                }
                AccelX = other.AccelX;
                AccelY = other.AccelY;
                AccelZ = other.AccelZ;
                AccelW = other.AccelW;
                AxisMiscE = other.AxisMiscE;
                AxisMiscF = other.AxisMiscF;
                for (int i = 0; i < HatValues.Length; i++) {
                    HatValues[i] = other.HatValues[i];
                }
                AxisGyroX = other.AxisGyroX;
                AxisGyroY = other.AxisGyroY;
                AxisGyroZ = other.AxisGyroZ;
                AxisAccelX = other.AxisAccelX;
                AxisAccelY = other.AxisAccelY;
                AxisAccelZ = other.AxisAccelZ;
                for (int i = 0; i < DpadAxes.Length; i++) {
                    DpadAxes[i] = other.DpadAxes[i];
                }
            }
            /// <summary>
            /// Reads with raw pointers from three regions of the event buffer: 4 button ints at
            /// byteIndex_buttonsStart, 32 consecutive floats (128 bytes) at byteIndex_axesStart and
            /// 2 ints at byteIndex_hatsStart. Pointer reads are not bounds-checked, so the buffer
            /// must hold every byte read past each offset.
            /// </summary>
            public unsafe void CopyFrom(ref Rewired.LowLevelInputEvent inputEvent) {
                for (int block = 0; block < 4; block++) {
                    // Each block is one 32-bit int of packed button flags, taken at the block's
                    // index past the button start offset.
                    int bits = ((int*)((byte*)(void*)(IntPtr)inputEvent._buffer + inputEvent.byteIndex_buttonsStart))[block];
                    for (int bit = 0; bit < EventBatchSize; bit++) {
                        // The bit of the block with that index sets ButtonStates[block *
                        // EventBatchSize + bit], so block 1, bit 3 lands at EventBatchSize + 3. C#
                        // takes the shift count modulo 32, so a bit index of 32 or more would test
                        // a lower bit again.
                        ButtonStates[block * EventBatchSize + bit] = !((bits & 1 << bit) == 0);
                    }
                }
                // Each read takes one 4-byte float and then advances the pointer by 4 bytes. The
                // buffer order is fixed and differs from the field declaration order, so moving
                // any read shifts every value after it to the wrong field.
                float* axis = (float*)((byte*)(void*)(IntPtr)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    // The first two floats of the axis region fill the hat values.
                    HatValues[i] = *axis;
                    axis = (float*)((byte*)axis + 4);
                }
                // Floats 3 to 13 go to the four Accel values, the two Misc values, FaceD, the two
                // bumpers and then the two Dpad axes.
                AccelX = *axis;
                axis = (float*)((byte*)axis + 4);
                AccelY = *axis;
                axis = (float*)((byte*)axis + 4);
                AccelZ = *axis;
                axis = (float*)((byte*)axis + 4);
                AccelW = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisMiscE = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisMiscF = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisFaceD = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisBumperLeft = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisBumperRight = *axis;
                axis = (float*)((byte*)axis + 4);
                for (int i = 0; i < 2; i++) {
                    DpadAxes[i] = *axis;
                    axis = (float*)((byte*)axis + 4);
                }
                // Floats 14 to 21 go to the gyro triple, the right trigger, left stick Y before X,
                // and then the two generic AxisValues.
                AxisGyroX = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisGyroY = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisGyroZ = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisTriggerRight = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisLeftStickY = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisLeftStickX = *axis;
                axis = (float*)((byte*)axis + 4);
                for (int i = 0; i < 2; i++) {
                    AxisValues[i] = *axis;
                    axis = (float*)((byte*)axis + 4);
                }
                // Floats 22 to 32 go to the accel axis triple, the two sliders, faces A to C,
                // right stick X and Y, and finally the left trigger.
                AxisAccelX = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisAccelY = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisAccelZ = *axis;
                axis = (float*)((byte*)axis + 4);
                for (int i = 0; i < 2; i++) {
                    SliderValues[i] = *axis;
                    axis = (float*)((byte*)axis + 4);
                }
                AxisFaceA = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisFaceB = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisFaceC = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisRightStickX = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisRightStickY = *axis;
                axis = (float*)((byte*)axis + 4);
                AxisTriggerLeft = *axis;
                axis = (float*)((byte*)axis + 4);
                // The hat region is read as ints and stored in ButtonBits[0] and ButtonBits[1],
                // leaving ButtonBits[2] and ButtonBits[3] with whatever they already held.
                int* hat = (int*)((byte*)(void*)(IntPtr)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    ButtonBits[i] = *hat;
                    hat += 1;
                }
            }
        }
    }
}
