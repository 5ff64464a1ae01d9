/*
 * Holds part of the button state synchronizer: teardown of its buffered input, the dispose
 * pattern, an integer-to-float axis scaler, and a recorder that snapshots one raw input event.
 * ButtonEventRecorder.CopyFrom(ref LowLevelInputEvent) decodes the event's unmanaged buffer into
 * named float fields, small arrays and a table of pressed flags unpacked from bits.
 * CopyFrom(ButtonEventRecorder) and Reset then copy or zero that same set of fields. FlushQueues
 * empties the recorder, the current and last-sent button states, the event queue and ButtonLoops.
 * Dispose2 runs its work once, guarded by disposed, and detaches OnThreadUpdate from the update
 * thread's event.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : PlatformInputManager, IInputPlatform {
    private partial class ButtonStateSync : IDisposable {

        /// <summary>
        /// Clears every buffer so no stale input survives. The current and last-sent states and the
        /// event queue are reset while holding syncLock, so other code that locks syncLock sees all
        /// three emptied together rather than a mix; the recorder and ButtonLoops are cleared
        /// outside the lock.
        /// </summary>
        private void FlushQueues() {
            this.recorder.Reset();

            lock(this.syncLock) {
                this.CurrentButtonStates.Reset();
                this.LastSentButtonStates.Reset();
                this.InputEventQueue.Clear();
            }

            this.ButtonLoops.Clear();
        }

        /// <summary>
        /// Runs managed cleanup through Dispose2(true), then suppresses the finalizer because that
        /// work is already done.
        /// </summary>
        public void Dispose() {
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false, so Disable and the queue's Dispose are skipped and only the event
        /// unsubscription runs.
        /// </summary>
        ~ButtonStateSync() {
            Dispose2(false);
        }

        /// <summary>
        /// The disposed flag makes second and later calls return at once, so Dispose followed by
        /// the finalizer, or two Dispose calls, do the work only once.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if(this.disposed) {
                return;
            }
            if(disposing) {
                Disable();
                this.InputEventQueue.Dispose();
            }

            // The update thread may be null here. Unsubscription runs for both values of
            // disposing, so the handler is detached on the finalizer path too.
            if(ThreadHost.UpdateThread != null) {
                ThreadHost.UpdateThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            this.disposed = true;
        }

        /// <summary>
        /// Scales a signed integer so that 65535 maps to 1: the magnitude is divided by 65535, the
        /// sign is put back, and the result is clamped to [-1, 1]. For example, 32768 gives about
        /// 0.5, -65535 gives -1, and 131070 would give 2 before the clamp holds it at 1. Zero
        /// returns early as 0.
        /// </summary>
        static float NormalizeAxis(int value) {
            if(value == 0) return 0f;
            return MathTools.Clamp(MathTools.Abs(value) / 65535f * (float)MathTools.Sign(value), -1f, 1f);
        }

        public partial class ButtonEventRecorder {
            /// <summary>
            /// The scalar fields below are filled from consecutive floats of the event buffer by
            /// CopyFrom(ref LowLevelInputEvent), in an order that differs from their declaration
            /// order.
            /// </summary>
            public float AxisValue1;

            public float AxisValue2;

            public float AxisValue3;

            public float AxisValue4;

            public float AxisValue5;

            public float AxisValue6;

            /// <summary>
            /// Two entries, read as floats from the axes region, not from the hats region.
            /// </summary>
            public float[] HatValues;

            /// <summary>
            /// Four ints. The event decoder fills only the first two, from the hats region, and
            /// leaves entries 2 and 3 as they were.
            /// </summary>
            public readonly int[] ButtonStates;

            /// <summary>
            /// Flattened pressed flags, indexed i * EventSlotCount + j for bit j of button word i.
            /// </summary>
            public readonly bool[] ButtonPressed;

            public float AxisValue7;

            public float AxisValue8;

            public float AxisValue9;

            public float AxisValue10;

            public float AxisValue11;

            public float AxisValue12;

            public readonly float[] Sliders;

            public float AccelX;

            public float AccelY;

            public float AccelZ;

            public float AxisValue16;

            public float AxisValue17;

            public float AxisValue18;

            public readonly float[] Rotations;

            public float AxisValue19;

            public float AxisValue20;

            public float AxisValue21;

            public float AxisValue22;

            public float AxisValue23;

            public float AxisValue24;

            public readonly float[] Axes;

            /// <summary>
            /// The array sizes set here are the lengths every loop in Reset and CopyFrom walks, and
            /// the ones the event decoder's fixed counts of 2 rely on.
            /// </summary>
            public ButtonEventRecorder() {
                this.HatValues = new float[2];
                this.ButtonStates = new int[4];
                this.ButtonPressed = new bool[EventBufferSize];
                this.Sliders = new float[2];
                this.Rotations = new float[2];
                this.Axes = new float[2];
            }

            /// <summary>
            /// Sets every field and array element to zero, the same values a newly constructed
            /// recorder holds.
            /// </summary>
            public void Reset() {
                this.AxisValue1 = 0f;
                this.AxisValue2 = 0f;
                this.AxisValue3 = 0f;
                this.AxisValue4 = 0f;
                this.AxisValue5 = 0f;
                this.AxisValue6 = 0f;
                for(int i = 0; i < this.HatValues.Length; i++) {
                    this.HatValues[i] = 0f;
                }
                for(int i = 0; i < this.ButtonStates.Length; i++) {
                    this.ButtonStates[i] = 0;
                }
                for(int i = 0; i < this.ButtonPressed.Length; i++) {
                    this.ButtonPressed[i] = false;
                }
                this.AxisValue7 = 0f;
                this.AxisValue8 = 0f;
                this.AxisValue9 = 0f;
                this.AxisValue10 = 0f;
                this.AxisValue11 = 0f;
                this.AxisValue12 = 0f;
                for(int i = 0; i < this.Sliders.Length; i++) {
                    this.Sliders[i] = 0f;
                }
                this.AccelX = 0f;
                this.AccelY = 0f;
                this.AccelZ = 0f;
                this.AxisValue16 = 0f;
                this.AxisValue17 = 0f;
                this.AxisValue18 = 0f;
                for(int i = 0; i < this.Rotations.Length; i++) {
                    this.Rotations[i] = 0f;
                }
                this.AxisValue19 = 0f;
                this.AxisValue20 = 0f;
                this.AxisValue21 = 0f;
                this.AxisValue22 = 0f;
                this.AxisValue23 = 0f;
                this.AxisValue24 = 0f;
                for(int i = 0; i < this.Axes.Length; i++) {
                    this.Axes[i] = 0f;
                }
            }

            /// <summary>
            /// Copies values into this recorder's own arrays rather than sharing the other
            /// recorder's arrays. Each loop runs over this instance's array lengths, so the other
            /// recorder's arrays must be at least as long.
            /// </summary>
            public void CopyFrom(ButtonEventRecorder other) {
                this.AxisValue1 = other.AxisValue1;
                this.AxisValue2 = other.AxisValue2;
                this.AxisValue3 = other.AxisValue3;
                this.AxisValue4 = other.AxisValue4;
                this.AxisValue5 = other.AxisValue5;
                this.AxisValue6 = other.AxisValue6;
                for(int i = 0; i < this.HatValues.Length; i++) {
                    this.HatValues[i] = other.HatValues[i];
                }
                for(int i = 0; i < this.ButtonStates.Length; i++) {
                    this.ButtonStates[i] = other.ButtonStates[i];
                }
                for(int i = 0; i < this.ButtonPressed.Length; i++) {
                    this.ButtonPressed[i] = other.ButtonPressed[i];
                }
                this.AxisValue7 = other.AxisValue7;
                this.AxisValue8 = other.AxisValue8;
                this.AxisValue9 = other.AxisValue9;
                this.AxisValue10 = other.AxisValue10;
                this.AxisValue11 = other.AxisValue11;
                this.AxisValue12 = other.AxisValue12;
                for(int i = 0; i < this.Sliders.Length; i++) {
                    this.Sliders[i] = other.Sliders[i];
                }
                this.AccelX = other.AccelX;
                this.AccelY = other.AccelY;
                this.AccelZ = other.AccelZ;
                this.AxisValue16 = other.AxisValue16;
                this.AxisValue17 = other.AxisValue17;
                this.AxisValue18 = other.AxisValue18;
                for(int i = 0; i < this.Rotations.Length; i++) {
                    this.Rotations[i] = other.Rotations[i];
                }
                this.AxisValue19 = other.AxisValue19;
                this.AxisValue20 = other.AxisValue20;
                this.AxisValue21 = other.AxisValue21;
                this.AxisValue22 = other.AxisValue22;
                this.AxisValue23 = other.AxisValue23;
                this.AxisValue24 = other.AxisValue24;
                for(int i = 0; i < this.Axes.Length; i++) {
                    this.Axes[i] = other.Axes[i];
                }
            }

            /// <summary>
            /// Decodes the event's raw buffer with unchecked pointer reads. The buffer must hold 4
            /// ints at byteIndex_buttonsStart, 32 floats (128 bytes) at byteIndex_axesStart and 2
            /// ints at byteIndex_hatsStart.
            /// </summary>
            public unsafe void CopyFrom(ref LowLevelInputEvent state) {
                int* ptr2 = (int*)((byte*)(void*)(IntPtr)state._buffer + state.byteIndex_buttonsStart);
                // Each of the 4 button words is unpacked bit by bit: bit j of word i sets
                // ButtonPressed[i * EventSlotCount + j], so ButtonPressed needs at least 4 *
                // EventSlotCount entries. For instance, word 1 holding 5 (binary 101) marks
                // entries EventSlotCount and EventSlotCount + 2 as pressed and the rest of that
                // word's range as not pressed.
                for(int i = 0; i < 4; i++) {
                    int num = *(ptr2 + i);
                    for(int j = 0; j < EventSlotCount; j++) {
                        this.ButtonPressed[i * EventSlotCount + j] = ((num & 1 << j) != 0);
                    }
                }
                // The axes region is read strictly in sequence, each step moving 4 bytes. The
                // order of assignments is the buffer's layout, so moving one line shifts every
                // later field onto the wrong value.
                float* ptr = (float*)((byte*)(void*)(IntPtr)state._buffer + state.byteIndex_axesStart);
                for(int i = 0; i < 2; i++) {
                    this.Rotations[i] = *ptr;
                    ptr = (float*)((IntPtr)ptr + sizeof(float));
                }
                // After the two rotations at byte offsets 0 and 4, offsets 8, 12 and 16 hold
                // AccelX, AccelY and AccelZ.
                this.AccelX = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AccelY = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AccelZ = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue16 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue17 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue18 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue10 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue11 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue12 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                for(int i = 0; i < 2; i++) {
                    this.Axes[i] = *ptr;
                    ptr = (float*)((IntPtr)ptr + sizeof(float));
                }
                this.AxisValue19 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue20 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue21 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                // AxisValue4 to AxisValue6 sit at float indexes 16 to 18, directly after
                // AxisValue19 to AxisValue21.
                this.AxisValue4 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue5 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue6 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                for(int i = 0; i < 2; i++) {
                    this.HatValues[i] = *ptr;
                    ptr = (float*)((IntPtr)ptr + sizeof(float));
                }
                this.AxisValue22 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue23 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue24 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                for(int i = 0; i < 2; i++) {
                    this.Sliders[i] = *ptr;
                    ptr = (float*)((IntPtr)ptr + sizeof(float));
                }
                this.AxisValue7 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue8 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue9 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                // AxisValue1 to AxisValue3 are the last three floats, indexes 29 to 31, ending 128
                // bytes past byteIndex_axesStart.
                this.AxisValue1 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue2 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                this.AxisValue3 = *ptr;
                ptr = (float*)((IntPtr)ptr + sizeof(float));
                // The hats region has its own offset, so a new pointer starts there. Its two ints
                // go into ButtonStates, not HatValues.
                int* ptr3 = (int*)((byte*)(void*)(IntPtr)state._buffer + state.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) {
                    this.ButtonStates[i] = *ptr3;
                    ptr3 = (int*)((IntPtr)ptr3 + sizeof(int));
                }
            }
        }

    }
}
