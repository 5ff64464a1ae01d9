/*
 * Holds a fixed-layout snapshot of one controller's input: 128 button flags, four integer words
 * and a set of named float axes. ReadFromLowLevelEvent fills the snapshot by walking a native byte
 * buffer at the offsets the event supplies. Reset clears every value. CopyFrom copies another
 * snapshot into this one field by field. The arrays are allocated once in the constructor, and
 * Reset and CopyFrom write into them in place rather than replacing them.
 */
using System;
using Rewired;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IInputManagerPlatform {
    private partial class ControllerStateHolder : IDisposable {
        public partial class ButtonValueBuffer {
            public float ThumbLeftX;
            public float LeftStickX;
            public float LeftStickY;
            public float RightStickX;
            public float LeftTrigger;
            public float RightTrigger;
            public float[] SecondaryAxes;
            public readonly int[] ButtonWords;
            public readonly bool[] ButtonStates;
            public float GyroX;
            public float GyroY;
            public float GyroZ;
            public float AccelX;
            public float AccelY;
            public float AccelZ;
            public readonly float[] QuaternaryAxes;
            public float Aileron;
            public float Elevator;
            public float Brake;
            public float Accelerator;
            public float Clutch;
            public float Handle;
            public readonly float[] PrimaryAxes;
            public float PadX;
            public float PadY;
            public float PadZ;
            public float BatteryLevel;
            public float Dial2;
            public float Dial3;
            public readonly float[] Rotations;

            /// <summary>
            /// The sizes match the reader: 4 words of 32 bits unpack into the 128 button flags, and
            /// each small axis group has 2 entries.
            /// </summary>
            public ButtonValueBuffer() {
                SecondaryAxes = new float[2];
                ButtonWords = new int[4];
                ButtonStates = new bool[128];
                QuaternaryAxes = new float[2];
                PrimaryAxes = new float[2];
                Rotations = new float[2];
            }

            /// <summary>
            /// Scalars are set to zero and arrays are cleared element by element, so this instance
            /// keeps the same array objects after a reset.
            /// </summary>
            public void Reset() {
                ThumbLeftX = 0;
                LeftStickX = 0;
                LeftStickY = 0;
                RightStickX = 0;
                LeftTrigger = 0;
                RightTrigger = 0;
                for (int i = 0; i < SecondaryAxes.Length; i++) SecondaryAxes[i] = 0;
                for (int i = 0; i < ButtonWords.Length; i++) ButtonWords[i] = 0;
                for (int i = 0; i < ButtonStates.Length; i++) ButtonStates[i] = false;
                GyroX = 0;
                GyroY = 0;
                GyroZ = 0;
                AccelX = 0;
                AccelY = 0;
                AccelZ = 0;
                for (int i = 0; i < QuaternaryAxes.Length; i++) QuaternaryAxes[i] = 0;
                Aileron = 0;
                Elevator = 0;
                Brake = 0;
                Accelerator = 0;
                Clutch = 0;
                Handle = 0;
                for (int i = 0; i < PrimaryAxes.Length; i++) PrimaryAxes[i] = 0;
                PadX = 0;
                PadY = 0;
                PadZ = 0;
                BatteryLevel = 0;
                Dial2 = 0;
                Dial3 = 0;
                for (int i = 0; i < Rotations.Length; i++) Rotations[i] = 0;
            }

            /// <summary>
            /// Arrays are copied element by element rather than by reference, so the two buffers
            /// never share storage. Each loop is bounded by this instance's array lengths, so
            /// data's arrays must be at least as long.
            /// </summary>
            public void CopyFrom(ButtonValueBuffer data) {
                ThumbLeftX = data.ThumbLeftX;
                LeftStickX = data.LeftStickX;
                LeftStickY = data.LeftStickY;
                RightStickX = data.RightStickX;
                LeftTrigger = data.LeftTrigger;
                RightTrigger = data.RightTrigger;
                for (int i = 0; i < SecondaryAxes.Length; i++) SecondaryAxes[i] = data.SecondaryAxes[i];
                for (int i = 0; i < ButtonWords.Length; i++) ButtonWords[i] = data.ButtonWords[i];
                for (int i = 0; i < ButtonStates.Length; i++) ButtonStates[i] = data.ButtonStates[i];
                GyroX = data.GyroX;
                GyroY = data.GyroY;
                GyroZ = data.GyroZ;
                AccelX = data.AccelX;
                AccelY = data.AccelY;
                AccelZ = data.AccelZ;
                for (int i = 0; i < QuaternaryAxes.Length; i++) QuaternaryAxes[i] = data.QuaternaryAxes[i];
                Aileron = data.Aileron;
                Elevator = data.Elevator;
                Brake = data.Brake;
                Accelerator = data.Accelerator;
                Clutch = data.Clutch;
                Handle = data.Handle;
                for (int i = 0; i < PrimaryAxes.Length; i++) PrimaryAxes[i] = data.PrimaryAxes[i];
                PadX = data.PadX;
                PadY = data.PadY;
                PadZ = data.PadZ;
                BatteryLevel = data.BatteryLevel;
                Dial2 = data.Dial2;
                Dial3 = data.Dial3;
                for (int i = 0; i < Rotations.Length; i++) Rotations[i] = data.Rotations[i];
            }

            /// <summary>
            /// Reads through raw pointers with no bounds checks. The buffer must hold 4 ints at the
            /// button offset, 32 consecutive floats (128 bytes) at the axis offset and 2 ints at
            /// the hat offset.
            /// </summary>
            public unsafe void ReadFromLowLevelEvent(ref LowLevelInputEvent inputEvent) {
                // The event's buffer handle is converted to IntPtr and then to a byte pointer, so
                // the event's byte offsets can be added directly.
                byte* buffer = (byte*)(void*)(IntPtr)inputEvent._buffer;
                int* buttonWords = (int*)(buffer + inputEvent.byteIndex_buttonsStart);
                for (int word = 0; word < 4; word++) {
                    int bits = buttonWords[word];
                    // Example: if word 1 holds 5 (binary 101), flags 32 and 34 become true and
                    // flags 33 and 35 to 63 become false. For bit 31, 1 << 31 is int.MinValue, and
                    // the mask test still works.
                    for (int bit = 0; bit < 32; bit++) ButtonStates[word * 32 + bit] = (bits & (1 << bit)) != 0;
                }
                // The axis floats are consumed strictly in this order. Moving or inserting a read
                // shifts every later field onto its neighbour's slot.
                float* axis = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) PrimaryAxes[i] = *axis++;
                Aileron = *axis++;
                Elevator = *axis++;
                Brake = *axis++;
                Accelerator = *axis++;
                Clutch = *axis++;
                Handle = *axis++;
                AccelX = *axis++;
                AccelY = *axis++;
                AccelZ = *axis++;
                for (int i = 0; i < 2; i++) Rotations[i] = *axis++;
                PadX = *axis++;
                PadY = *axis++;
                PadZ = *axis++;
                RightStickX = *axis++;
                LeftTrigger = *axis++;
                RightTrigger = *axis++;
                for (int i = 0; i < 2; i++) SecondaryAxes[i] = *axis++;
                BatteryLevel = *axis++;
                Dial2 = *axis++;
                Dial3 = *axis++;
                for (int i = 0; i < 2; i++) QuaternaryAxes[i] = *axis++;
                GyroX = *axis++;
                GyroY = *axis++;
                GyroZ = *axis++;
                ThumbLeftX = *axis++;
                LeftStickX = *axis++;
                // This is the 32nd and last float, so the pointer is not advanced after it.
                LeftStickY = *axis;
                int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                // Only ButtonWords[0] and [1] are written, and they come from the hat region.
                // Words 2 and 3 keep whatever values they held before this call.
                for (int i = 0; i < 2; i++) ButtonWords[i] = hats[i];
            }
        }
    }
}
