/*
 * Holds the teardown and raw-event decoding for the data updater. Disposal is guarded by
 * IsDisposed, so only the first call does any work. ButtonEventProcessor is a snapshot of one
 * device's inputs. ReadFromEvent fills it from a low-level event's unmanaged buffer at three byte
 * offsets: one for button words, one for a block of floats and one for hat words. Reset zeroes the
 * snapshot, and CopyFrom duplicates another one field by field. NormalizeAxis maps a raw signed
 * integer into the range -1 to 1.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Interfaces;

#pragma warning disable 0219, 0618

internal partial class DirectInputManager : PlatformInputManager, IDirectInputManager {

    private partial class DataUpdaterSource : IDisposable {

        #region Destructors

        /// <summary>
        /// The disposing flag separates the two cleanup paths. Disabling and disposing the queue
        /// run only when it is true, while the thread-update unsubscribe runs either way, so the
        /// handler never outlives the object. IsDisposed is set last, so a second call returns at
        /// once.
        /// </summary>
        protected virtual void DisposeCore(bool disposing) {
            if(IsDisposed) return;
            if(disposing) {
                Disable();
                EventQueue.Dispose();
            }
            // Null-checked because the hub's thread updater may be absent, in which case there is
            // nothing to unsubscribe.
            if(InputHub.ThreadUpdater != null) InputHub.ThreadUpdater.ThreadUpdateEvent -= OnThreadUpdate;
            IsDisposed = true;
        }

        #endregion

        /// <summary>
        /// Zero returns early and skips the sign math. Otherwise the magnitude is scaled by 65535
        /// and the sign is reapplied. For example, 32767 gives about 0.49999, -65535 gives -1, and
        /// 70000 would give about 1.068 and is clamped to 1.
        /// </summary>
        private static float NormalizeAxis(int a) {
            if(a == 0) return 0.0f;
            return MathTools.Clamp(MathTools.Abs(a) / 65535.0f * MathTools.Sign(a), -1.0f, 1.0f);
        }

        #region Helper Structs

        public partial class ButtonEventProcessor {
            public float PrimaryAxisW;
            public float SecondaryAxisX;
            public float SecondaryAxisY;
            public float AuxAxisX;
            public float AuxAxisY;
            public float AuxAxisZ;
            public float[] AxisValues;
            /// <summary>
            /// Only entries 0 and 1 are written by ReadFromEvent, from the hats block. Entries 2
            /// and 3 keep whatever Reset or CopyFrom last left in them.
            /// </summary>
            public readonly int[] ButtonWords;
            /// <summary>
            /// Sized by EventQueueSize, but ReadFromEvent writes indices up to 4 * AxisSlotCount -
            /// 1. The array must therefore be at least that long or the decode throws.
            /// </summary>
            public readonly bool[] ButtonStates;
            public float PrimaryAxisX;
            public float PrimaryAxisY;
            public float PrimaryAxisZ;
            public float ExtraAxisX;
            public float ExtraAxisY;
            public float ExtraAxisZ;
            public readonly float[] HatValues;
            public float GyroX;
            public float GyroY;
            public float GyroZ;
            public float GyroW;
            public float AccelX;
            public float AccelY;
            public readonly float[] MotionValues;
            public float Slider0;
            public float Slider1;
            public float Slider2;
            public float Slider3;
            public float Slider4;
            public float Slider5;
            public readonly float[] SliderValues;

            /// <summary>
            /// The arrays are created once with fixed lengths. Reset and CopyFrom then reuse them
            /// instead of reallocating. CopyFrom depends on every instance having the same lengths.
            /// </summary>
            public ButtonEventProcessor() {
                AxisValues = new float[2];
                ButtonWords = new int[4];
                ButtonStates = new bool[EventQueueSize];
                HatValues = new float[2];
                MotionValues = new float[2];
                SliderValues = new float[2];
            }

            /// <summary>
            /// Clears every scalar and every array element in place, so array references handed out
            /// earlier stay valid and read zeros.
            /// </summary>
            public void Reset() {
                PrimaryAxisW = 0.0f;
                SecondaryAxisX = 0.0f;
                SecondaryAxisY = 0.0f;
                AuxAxisX = 0.0f;
                AuxAxisY = 0.0f;
                AuxAxisZ = 0.0f;
                for(int i = 0; i < AxisValues.Length; i++) AxisValues[i] = 0.0f;
                for(int i = 0; i < ButtonWords.Length; i++) ButtonWords[i] = 0;
                for(int i = 0; i < ButtonStates.Length; i++) ButtonStates[i] = false;
                PrimaryAxisX = 0.0f;
                PrimaryAxisY = 0.0f;
                PrimaryAxisZ = 0.0f;
                ExtraAxisX = 0.0f;
                ExtraAxisY = 0.0f;
                ExtraAxisZ = 0.0f;
                for(int i = 0; i < HatValues.Length; i++) HatValues[i] = 0.0f;
                GyroX = 0.0f;
                GyroY = 0.0f;
                GyroZ = 0.0f;
                GyroW = 0.0f;
                AccelX = 0.0f;
                AccelY = 0.0f;
                for(int i = 0; i < MotionValues.Length; i++) MotionValues[i] = 0.0f;
                Slider0 = 0.0f;
                Slider1 = 0.0f;
                Slider2 = 0.0f;
                Slider3 = 0.0f;
                Slider4 = 0.0f;
                Slider5 = 0.0f;
                for(int i = 0; i < SliderValues.Length; i++) SliderValues[i] = 0.0f;
            }

            /// <summary>
            /// Copies values element by element into this instance's own arrays rather than sharing
            /// the source's arrays. Later changes to the source therefore do not show up here. The
            /// source must be non-null.
            /// </summary>
            public void CopyFrom(ButtonEventProcessor state) {
                PrimaryAxisW = state.PrimaryAxisW;
                SecondaryAxisX = state.SecondaryAxisX;
                SecondaryAxisY = state.SecondaryAxisY;
                AuxAxisX = state.AuxAxisX;
                AuxAxisY = state.AuxAxisY;
                AuxAxisZ = state.AuxAxisZ;
                for(int i = 0; i < AxisValues.Length; i++) AxisValues[i] = state.AxisValues[i];
                for(int i = 0; i < ButtonWords.Length; i++) ButtonWords[i] = state.ButtonWords[i];
                for(int i = 0; i < ButtonStates.Length; i++) ButtonStates[i] = state.ButtonStates[i];
                PrimaryAxisX = state.PrimaryAxisX;
                PrimaryAxisY = state.PrimaryAxisY;
                PrimaryAxisZ = state.PrimaryAxisZ;
                ExtraAxisX = state.ExtraAxisX;
                ExtraAxisY = state.ExtraAxisY;
                ExtraAxisZ = state.ExtraAxisZ;
                for(int i = 0; i < HatValues.Length; i++) HatValues[i] = state.HatValues[i];
                GyroX = state.GyroX;
                GyroY = state.GyroY;
                GyroZ = state.GyroZ;
                GyroW = state.GyroW;
                AccelX = state.AccelX;
                AccelY = state.AccelY;
                for(int i = 0; i < MotionValues.Length; i++) MotionValues[i] = state.MotionValues[i];
                Slider0 = state.Slider0;
                Slider1 = state.Slider1;
                Slider2 = state.Slider2;
                Slider3 = state.Slider3;
                Slider4 = state.Slider4;
                Slider5 = state.Slider5;
                for(int i = 0; i < SliderValues.Length; i++) SliderValues[i] = state.SliderValues[i];
            }

            /// <summary>
            /// The layout is read straight from unmanaged memory with no bounds checks. The caller
            /// must ensure the buffer holds four ints at the buttons offset, 32 floats at the axes
            /// offset and two ints at the hats offset.
            /// </summary>
            public unsafe void ReadFromEvent(ref LowLevelInputEvent evt) {
                for(int i = 0; i < 4; i++) {
                    int value = ((int*)((byte*)(void*)evt._buffer + evt.byteIndex_buttonsStart))[i];
                    // Each of the four 32-bit words is unpacked into AxisSlotCount consecutive
                    // flags. Bit j of word i lands at index i * AxisSlotCount + j, so bit 2 of
                    // word 1 goes to AxisSlotCount + 2.
                    for(int j = 0; j < AxisSlotCount; j++) {
                        ButtonStates[i * AxisSlotCount + j] = (value & (1 << j)) != 0;
                    }
                }
                // A single pointer walks the float block, and the assignment order defines the
                // buffer layout, which differs from the field declaration order. For example, the
                // block starts with the two motion values and then the four gyro values.
                // Reordering or removing any step shifts every later field.
                float* src = (float*)((byte*)(void*)evt._buffer + evt.byteIndex_axesStart);
                for(int i = 0; i < 2; ++i) {
                    MotionValues[i] = *src;
                    ++src;
                }
                GyroX = *src;
                ++src;
                GyroY = *src;
                ++src;
                GyroZ = *src;
                ++src;
                GyroW = *src;
                ++src;
                AccelX = *src;
                ++src;
                AccelY = *src;
                ++src;
                ExtraAxisX = *src;
                ++src;
                ExtraAxisY = *src;
                ++src;
                ExtraAxisZ = *src;
                ++src;
                for(int i = 0; i < 2; ++i) {
                    SliderValues[i] = *src;
                    ++src;
                }
                Slider0 = *src;
                ++src;
                Slider1 = *src;
                ++src;
                Slider2 = *src;
                ++src;
                AuxAxisX = *src;
                ++src;
                AuxAxisY = *src;
                ++src;
                AuxAxisZ = *src;
                ++src;
                for(int i = 0; i < 2; ++i) {
                    AxisValues[i] = *src;
                    ++src;
                }
                Slider3 = *src;
                ++src;
                Slider4 = *src;
                ++src;
                Slider5 = *src;
                ++src;
                for(int i = 0; i < 2; ++i) {
                    HatValues[i] = *src;
                    ++src;
                }
                // The last six floats of the block are the primary and secondary axes, which
                // brings the total read to 32.
                PrimaryAxisX = *src;
                ++src;
                PrimaryAxisY = *src;
                ++src;
                PrimaryAxisZ = *src;
                ++src;
                PrimaryAxisW = *src;
                ++src;
                SecondaryAxisX = *src;
                ++src;
                SecondaryAxisY = *src;
                ++src;
                // The hats block is read as two raw integers into the first two button words.
                // Nothing is converted, unlike the float block.
                int* hats = (int*)((byte*)(void*)evt._buffer + evt.byteIndex_hatsStart);
                for(int i = 0; i < 2; ++i) {
                    ButtonWords[i] = *hats;
                    ++hats;
                }
            }
        }
        #endregion
    }
}
