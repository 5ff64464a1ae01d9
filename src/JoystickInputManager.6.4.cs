/*
 * Part of a device input source that releases its resources and keeps one controller's state as a
 * flat snapshot of axes, hats and buttons. ControllerReport allocates its arrays once and then
 * reuses them: Reset zeroes them, one PropertyCopy overload copies another report into them, and
 * the other unpacks a raw low-level event buffer into them. DisposeResources tears the source
 * down, runs at most once per instance, and detaches it from the primary input thread's update
 * event.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputManager {

    private partial class DeviceInputSource : IDisposable {

        /// <summary>
        /// Runs at most once because IsDisposed is set at the end. Disable and the event queue's
        /// Dispose run only when disposing is true; the thread unsubscribe runs on both paths.
        /// </summary>
        protected virtual void DisposeResources(bool disposing) {
            if (IsDisposed) return;
            if(disposing) {
                Disable();
                LowLevelEventQueue.Dispose();
            }
            // The null check matters because PrimaryThread may be absent. Without the unsubscribe,
            // the thread's event would keep a reference to this instance and keep calling
            // OnThreadUpdate after teardown.
            if(InputThreadManager.PrimaryThread != null)
                InputThreadManager.PrimaryThread.ThreadUpdateEvent -= OnThreadUpdate;
            IsDisposed = true;
        }

        /// <summary>
        /// Scales by the absolute value and puts the sign back, then clamps to [-1, 1]. For
        /// example, 65535 gives 1.0, -32768 gives about -0.50001, and 70000 gives about 1.068,
        /// which is clamped to 1.0. A zero input returns early as 0.
        /// </summary>
        private static float NormalizeAxis(int value) {
            if(value == 0) return 0f;
            return MathTools.Clamp(((float)MathTools.Abs(value) / 65535f * MathTools.Sign(value)), -1.0f, 1.0f);
        }

        public partial class ControllerReport {
            public float AxisLeftTrigger;
            public float AxisLeftStickY;
            public float AxisRightStickX;
            public float AxisDpadX;
            public float AxisDpadY;
            public float AxisMisc1;
            public float[] TriggerAxes;
            public readonly int[] HatValues;
            public readonly bool[] ButtonStates;
            public float AxisMisc2;
            public float AxisMisc3;
            public float AxisMisc4;
            public float AxisMisc5;
            public float AxisMisc6;
            public float AxisMisc7;
            public readonly float[] SliderAxes;
            public float AxisMisc8;
            public float AxisMisc9;
            public float AxisMisc10;
            public float AxisMisc11;
            public float AxisMisc12;
            public float AxisMisc13;
            public readonly float[] LeftStickAxes;
            public float AxisMisc14;
            public float AxisMisc15;
            public float AxisMisc16;
            public float AxisMisc17;
            public float AxisMisc18;
            public float AxisMisc19;
            public readonly float[] RightStickAxes;

            /// <summary>
            /// All arrays are created here, and both Reset and the copy methods write into them in
            /// place, so no copy allocates. ButtonStates is sized by EventBufferSize, not by a
            /// literal.
            /// </summary>
            public ControllerReport() {
                TriggerAxes = new float[2];
                HatValues = new int[4];
                ButtonStates = new bool[EventBufferSize];
                SliderAxes = new float[2];
                LeftStickAxes = new float[2];
                RightStickAxes = new float[2];
            }

            /// <summary>
            /// Loop bounds come from each array's own Length, so this stays correct if the array
            /// sizes change. Every scalar field must be listed by hand.
            /// </summary>
            public void Reset() {
                AxisLeftTrigger = 0f;
                AxisLeftStickY = 0f;
                AxisRightStickX = 0f;
                AxisDpadX = 0f;
                AxisDpadY = 0f;
                AxisMisc1 = 0f;
                for(int i = 0; i < TriggerAxes.Length; i++) {
                    TriggerAxes[i] = 0f;
                }
                for(int i = 0; i < HatValues.Length; i++) {
                    HatValues[i] = 0;
                }
                for(int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = false;
                }
                AxisMisc2 = 0f;
                AxisMisc3 = 0f;
                AxisMisc4 = 0f;
                AxisMisc5 = 0f;
                AxisMisc6 = 0f;
                AxisMisc7 = 0f;
                for(int i = 0; i < SliderAxes.Length; i++) {
                    SliderAxes[i] = 0f;
                }
                AxisMisc8 = 0f;
                AxisMisc9 = 0f;
                AxisMisc10 = 0f;
                AxisMisc11 = 0f;
                AxisMisc12 = 0f;
                AxisMisc13 = 0f;
                for(int i = 0; i < LeftStickAxes.Length; i++) {
                    LeftStickAxes[i] = 0f;
                }
                AxisMisc14 = 0f;
                AxisMisc15 = 0f;
                AxisMisc16 = 0f;
                AxisMisc17 = 0f;
                AxisMisc18 = 0f;
                AxisMisc19 = 0f;
                for(int i = 0; i < RightStickAxes.Length; i++) {
                    RightStickAxes[i] = 0f;
                }
            }

            /// <summary>
            /// Loops run to this instance's array lengths and index src with the same value, so
            /// src's arrays must be at least as long. Two reports built by the constructor have
            /// matching lengths.
            /// </summary>
            public void PropertyCopy(ControllerReport src) {
                AxisLeftTrigger = src.AxisLeftTrigger;
                AxisLeftStickY = src.AxisLeftStickY;
                AxisRightStickX = src.AxisRightStickX;
                AxisDpadX = src.AxisDpadX;
                AxisDpadY = src.AxisDpadY;
                AxisMisc1 = src.AxisMisc1;
                for(int i = 0; i < TriggerAxes.Length; i++) {
                    TriggerAxes[i] = src.TriggerAxes[i];
                }
                for(int i = 0; i < HatValues.Length; i++) {
                    HatValues[i] = src.HatValues[i];
                }
                for(int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = src.ButtonStates[i];
                }
                AxisMisc2 = src.AxisMisc2;
                AxisMisc3 = src.AxisMisc3;
                AxisMisc4 = src.AxisMisc4;
                AxisMisc5 = src.AxisMisc5;
                AxisMisc6 = src.AxisMisc6;
                AxisMisc7 = src.AxisMisc7;
                for(int i = 0; i < SliderAxes.Length; i++) {
                    SliderAxes[i] = src.SliderAxes[i];
                }
                AxisMisc8 = src.AxisMisc8;
                AxisMisc9 = src.AxisMisc9;
                AxisMisc10 = src.AxisMisc10;
                AxisMisc11 = src.AxisMisc11;
                AxisMisc12 = src.AxisMisc12;
                AxisMisc13 = src.AxisMisc13;
                for(int i = 0; i < LeftStickAxes.Length; i++) {
                    LeftStickAxes[i] = src.LeftStickAxes[i];
                }
                AxisMisc14 = src.AxisMisc14;
                AxisMisc15 = src.AxisMisc15;
                AxisMisc16 = src.AxisMisc16;
                AxisMisc17 = src.AxisMisc17;
                AxisMisc18 = src.AxisMisc18;
                AxisMisc19 = src.AxisMisc19;
                for(int i = 0; i < RightStickAxes.Length; i++) {
                    RightStickAxes[i] = src.RightStickAxes[i];
                }
            }

            /// <summary>
            /// Reads through a raw pointer with no length checks. The event buffer must stay valid
            /// for the call and must hold four button ints, 32 consecutive floats (128 bytes) and
            /// two hat ints at the given byte offsets. Values are stored as they are, without
            /// NormalizeAxis.
            /// </summary>
            public unsafe void PropertyCopy(ref LowLevelInputEvent src) {
                byte* buffer = (byte*)(void*)(IntPtr)src._buffer;

                int* buffer_buttons = (int*)(buffer + src.byteIndex_buttonsStart);
                // Bit j of int i becomes ButtonStates[i * MaxAxisCount + j]. For example, bit 0 of
                // the second int lands at index MaxAxisCount. Indices reach 4 * MaxAxisCount - 1,
                // so ButtonStates must be at least that long, and slots past that point keep their
                // old values.
                for(int i = 0; i < 4; i++) {
                    int val = buffer_buttons[i];
                    for(int j = 0; j < MaxAxisCount; j++) {
                        ButtonStates[i * MaxAxisCount + j] = (val & (1 << j)) != 0;
                    }
                }

                // The order of these reads is the buffer's float layout and differs from the field
                // declaration order. Moving or dropping any line shifts every later field onto the
                // wrong value.
                float* buffer_float = (float*)(buffer + src.byteIndex_axesStart);
                for(int i = 0; i < 2; i++) {
                    LeftStickAxes[i] = *buffer_float; buffer_float++;
                }
                AxisMisc8 = *buffer_float; buffer_float++;
                AxisMisc9 = *buffer_float; buffer_float++;
                AxisMisc10 = *buffer_float; buffer_float++;
                AxisMisc11 = *buffer_float; buffer_float++;
                AxisMisc12 = *buffer_float; buffer_float++;
                AxisMisc13 = *buffer_float; buffer_float++;
                AxisMisc5 = *buffer_float; buffer_float++;
                AxisMisc6 = *buffer_float; buffer_float++;
                AxisMisc7 = *buffer_float; buffer_float++;
                for(int i = 0; i < 2; i++) {
                    RightStickAxes[i] = *buffer_float; buffer_float++;
                }
                AxisMisc14 = *buffer_float; buffer_float++;
                AxisMisc15 = *buffer_float; buffer_float++;
                AxisMisc16 = *buffer_float; buffer_float++;
                AxisDpadX = *buffer_float; buffer_float++;
                AxisDpadY = *buffer_float; buffer_float++;
                AxisMisc1 = *buffer_float; buffer_float++;
                for(int i = 0; i < 2; i++) {
                    TriggerAxes[i] = *buffer_float; buffer_float++;
                }
                AxisMisc17 = *buffer_float; buffer_float++;
                AxisMisc18 = *buffer_float; buffer_float++;
                AxisMisc19 = *buffer_float; buffer_float++;
                for(int i = 0; i < 2; i++) {
                    SliderAxes[i] = *buffer_float; buffer_float++;
                }
                AxisMisc2 = *buffer_float; buffer_float++;
                AxisMisc3 = *buffer_float; buffer_float++;
                AxisMisc4 = *buffer_float; buffer_float++;
                AxisLeftTrigger = *buffer_float; buffer_float++;
                AxisLeftStickY = *buffer_float; buffer_float++;
                AxisRightStickX = *buffer_float; buffer_float++;

                // Only the first two of the four HatValues slots are filled. Slots 2 and 3 keep
                // whatever they held before, so call Reset first if stale values must not carry
                // over.
                int* buffer_int = (int*)(buffer + src.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) {
                    HatValues[i] = *buffer_int; buffer_int++;
                }
            }
        }
    }
}
