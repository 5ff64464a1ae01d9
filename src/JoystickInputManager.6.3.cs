/*
 * Holds teardown logic for the input queue and a snapshot buffer for one controller's state.
 * Dispose2 releases the queue's resources and detaches it from the input thread, and the
 * isDisposed flag makes repeat calls do nothing. ToAxisValue turns a signed integer reading into a
 * float axis value clamped to [-1, 1]. ButtonEventBuffer holds one state snapshot: ReadFromEvent
 * fills it from a raw LowLevelInputEvent through pointer offsets, CopyFrom copies another snapshot
 * into it, and ResetState zeroes it so the buffer can be reused.
 */
using System;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {
    private partial class DisposableInputQueue : IDisposable {
        protected virtual void Dispose2(bool a) {
            if (isDisposed) return;
            // Thread updates and the event queue are released only when the argument is true; the
            // event unsubscription below runs either way.
            if (a) {
                DisableThreadUpdates();
                eventQueue.Dispose();
            }
            // The handle is checked because there may be no input thread, and unsubscribing keeps
            // the thread from calling OnThreadUpdate after disposal.
            if (InputThreadManager.InputThreadHandle != null) {
                InputThreadManager.InputThreadHandle.ThreadUpdateEvent -= OnThreadUpdate;
            }
            // The flag is set only after every step succeeds, so if a step throws, a later call
            // tries the whole sequence again.
            isDisposed = true;
        }
        private static float ToAxisValue(int a) {
            // Zero returns at once; the formula below would also give 0 for it.
            if (a == 0) {
                return 0f;
            }
            // Abs times Sign restores the sign, so this is a / 65535 clamped: 32767 gives about
            // 0.5, -65535 gives -1, and 70000 is clamped to 1.
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(a) / 65535f * Rewired.Utils.MathTools.Sign(a), -1f, 1f);
        }
        public partial class ButtonEventBuffer {
            public float PrimaryX;
            public float PrimaryY;
            public float PrimaryZ;
            public float SecondaryX;
            public float SecondaryY;
            public float SecondaryZ;
            public float[] Axes;
            public readonly int[] Hats;
            public readonly bool[] ButtonStates;
            public float TouchX;
            public float TouchY;
            public float TiltX;
            public float TiltY;
            public float TiltZ;
            public float GyroPitch;
            public readonly float[] StickAxes;
            public float Extra1;
            public float Extra2;
            public float Extra3;
            public float Extra4;
            public float GyroX;
            public float GyroY;
            public readonly float[] AnalogAxes;
            public float AccelX;
            public float AccelY;
            public float AccelZ;
            public float MagnetX;
            public float MagnetY;
            public float MagnetZ;
            public readonly float[] TouchAxes;
            /// <summary>
            /// Arrays are allocated once here and are filled in place afterwards; ButtonStates must
            /// hold at least 4 * EventQueueGrowth entries, because ReadFromEvent writes that many.
            /// </summary>
            public ButtonEventBuffer() {
                Axes = new float[2];
                Hats = new int[4];
                ButtonStates = new bool[EventQueueCapacity];
                StickAxes = new float[2];
                AnalogAxes = new float[2];
                TouchAxes = new float[2];
            }
            /// <summary>
            /// Every field and array element is set to its default while the arrays stay allocated,
            /// so a pooled buffer can be cleared without allocating.
            /// </summary>
            public void ResetState() {
                PrimaryX = 0f;
                PrimaryY = 0f;
                PrimaryZ = 0f;
                SecondaryX = 0f;
                SecondaryY = 0f;
                SecondaryZ = 0f;
                for (var i = 0; i < Axes.Length; i++) {
                    Axes[i] = 0f;
                }
                for (var i = 0; i < Hats.Length; i++) {
                    Hats[i] = 0;
                }
                for (var i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = false;
                }
                TouchX = 0f;
                TouchY = 0f;
                TiltX = 0f;
                TiltY = 0f;
                TiltZ = 0f;
                GyroPitch = 0f;
                for (var i = 0; i < StickAxes.Length; i++) {
                    StickAxes[i] = 0f;
                }
                Extra1 = 0f;
                Extra2 = 0f;
                Extra3 = 0f;
                Extra4 = 0f;
                GyroX = 0f;
                GyroY = 0f;
                for (var i = 0; i < AnalogAxes.Length; i++) {
                    AnalogAxes[i] = 0f;
                }
                AccelX = 0f;
                AccelY = 0f;
                AccelZ = 0f;
                MagnetX = 0f;
                MagnetY = 0f;
                MagnetZ = 0f;
                for (var i = 0; i < TouchAxes.Length; i++) {
                    TouchAxes[i] = 0f;
                }
            }
            /// <summary>
            /// Arrays are copied element by element into this buffer's own arrays, so the two
            /// buffers never share storage; each loop runs to this buffer's array length, so the
            /// source arrays must be at least that long.
            /// </summary>
            public void CopyFrom(DisposableInputQueue.ButtonEventBuffer a) {
                PrimaryX = a.PrimaryX;
                PrimaryY = a.PrimaryY;
                PrimaryZ = a.PrimaryZ;
                SecondaryX = a.SecondaryX;
                SecondaryY = a.SecondaryY;
                SecondaryZ = a.SecondaryZ;
                for (var b  = 0; b < Axes.Length; b++) {
                    Axes[b] = a.Axes[b];
                }
                for (var b  = 0; b < Hats.Length; b++) {
                    Hats[b] = a.Hats[b];
                }
                for (var b  = 0; b < ButtonStates.Length; b++) {
                    ButtonStates[b] = a.ButtonStates[b];
                }
                TouchX = a.TouchX;
                TouchY = a.TouchY;
                TiltX = a.TiltX;
                TiltY = a.TiltY;
                TiltZ = a.TiltZ;
                GyroPitch = a.GyroPitch;
                for (var b  = 0; b < StickAxes.Length; b++) {
                    StickAxes[b] = a.StickAxes[b];
                }
                Extra1 = a.Extra1;
                Extra2 = a.Extra2;
                Extra3 = a.Extra3;
                Extra4 = a.Extra4;
                GyroX = a.GyroX;
                GyroY = a.GyroY;
                for (var b  = 0; b < AnalogAxes.Length; b++) {
                    AnalogAxes[b] = a.AnalogAxes[b];
                }
                AccelX = a.AccelX;
                AccelY = a.AccelY;
                AccelZ = a.AccelZ;
                MagnetX = a.MagnetX;
                MagnetY = a.MagnetY;
                MagnetZ = a.MagnetZ;
                for (var b  = 0; b < TouchAxes.Length; b++) {
                    TouchAxes[b] = a.TouchAxes[b];
                }
            }
            public unsafe void ReadFromEvent(ref Rewired.LowLevelInputEvent a) {
                // Four 32-bit words sit at byteIndex_buttonsStart. Bit s of word r sets
                // ButtonStates[r * EventQueueGrowth + s]; for example, bit 3 of word 1 sets index
                // EventQueueGrowth + 3.
                for (var r = 0; r < 4; r++) {
                    var e = ((int*)((byte*)(void*)(IntPtr)a._buffer + a.byteIndex_buttonsStart))[r];
                    for (var s = 0; s < EventQueueGrowth; s++) {
                        ButtonStates[r * EventQueueGrowth + s] = ((e & (1 << s)) != 0);
                    }
                }
                // Floats are read one after another from byteIndex_axesStart in this exact order,
                // 32 floats (128 bytes) in all. The order is not the field declaration order, so
                // moving any line below changes which value lands in which field.
                float* b = (float*)((byte*)(void*)(IntPtr)a._buffer + a.byteIndex_axesStart);
                for (var r = 0; r < 2; r++) {
                    AnalogAxes[r] = *b++;
                }
                Extra1 = *b++;
                Extra2 = *b++;
                Extra3 = *b++;
                Extra4 = *b++;
                GyroX = *b++;
                GyroY = *b++;
                TiltY = *b++;
                TiltZ = *b++;
                GyroPitch = *b++;
                for (var r = 0; r < 2; r++) {
                    TouchAxes[r] = *b++;
                }
                AccelX = *b++;
                AccelY = *b++;
                AccelZ = *b++;
                SecondaryX = *b++;
                SecondaryY = *b++;
                SecondaryZ = *b++;
                for (var r = 0; r < 2; r++) {
                    Axes[r] = *b++;
                }
                MagnetX = *b++;
                MagnetY = *b++;
                MagnetZ = *b++;
                for (var r = 0; r < 2; r++) {
                    StickAxes[r] = *b++;
                }
                TouchX = *b++;
                TouchY = *b++;
                TiltX = *b++;
                PrimaryX = *b++;
                PrimaryY = *b++;
                PrimaryZ = *b++;
                // Only two hat values are read, so Hats[2] and Hats[3] keep whatever they held
                // before, for example zero after ResetState.
                int* o = (int*)((byte*)(void*)(IntPtr)a._buffer + a.byteIndex_hatsStart);
                for (var r = 0; r < 2; r++) {
                    Hats[r] = *o++;
                }
            }
        }
    }
}
