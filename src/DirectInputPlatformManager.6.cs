/*
 * Holds controller input snapshots and the state that buffers them. ButtonEventQueue unpacks a raw
 * low-level input event into button flags, axis floats and packed integer words, and it can also
 * copy itself from another snapshot or zero itself. The enclosing buffer keeps a current snapshot,
 * a next snapshot and an event queue, all guarded by SyncLock, and ClearAll resets them together.
 * Disposal follows the standard dispose pattern and detaches the thread-update handler on both the
 * Dispose path and the finalizer path. NormalizeAxis maps raw signed integer readings into the
 * -1..1 range.
 */
using System;
using Rewired;
using Rewired.Utils;
using UnityEngine;

partial class DirectInputPlatformManager : PlatformInputManager, IControllerInput {
    partial class ButtonStateBuffer : IDisposable {
        public partial class ButtonEventQueue {
            /// <summary>
            /// Reads the event's unmanaged buffer at three byte offsets the event supplies: the
            /// button bit words, then a run of floats, then the integer hat words. No bounds are
            /// checked, so the buffer must hold every value read past each offset.
            /// </summary>
            unsafe public void CopyFrom(ref LowLevelInputEvent inputEvent) {
                var buttonIndex = 0;
                // Four 32-bit button words are read, and each one yields EventQueueBatch flags.
                // For example, bit 3 of word 1 lands at ButtonStates[EventQueueBatch + 3].
                while (buttonIndex < 4) {
                    var bits = ((int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_buttonsStart))[buttonIndex];
                    var bit = 0;
                    while (bit < EventQueueBatch) {
                        // Because `<<` binds tighter than `&`, this tests only the single bit
                        // numbered `bit` in the word.
                        ButtonStates[buttonIndex * EventQueueBatch + bit] = ((bits & 1 << bit) != 0);
                        bit++;
                    }
                    buttonIndex++;
                }
                // Exactly 32 floats are read in sequence from here. The order of the assignments
                // below is the buffer layout, so moving any line shifts the meaning of every later
                // field.
                var axis = (float*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for (var index = 0; index < 2; index++) {
                    ExtraAxes[index] = *axis++;
                }
                AxisOne = *axis++;
                Accel = *axis++;
                AxisThree = *axis++;
                AxisFour = *axis++;
                AxisFive = *axis++;
                AxisSix = *axis++;
                AxisSeven = *axis++;
                AxisEight = *axis++;
                AxisNine = *axis++;
                for (var index = 0; index < 2; index++) {
                    Sliders[index] = *axis++;
                }
                AxisTen = *axis++;
                AxisEleven = *axis++;
                AxisTwelve = *axis++;
                AxisThirteen = *axis++;
                AxisFourteen = *axis++;
                AxisFifteen = *axis++;
                for (var index = 0; index < 2; index++) {
                    StickAxesC[index] = *axis++;
                }
                AxisSixteen = *axis++;
                AxisSeventeen = *axis++;
                AxisEighteen = *axis++;
                for (var index = 0; index < 2; index++) {
                    StickAxesD[index] = *axis++;
                }
                AxisNineteen = *axis++;
                AxisTwenty = *axis++;
                AxisTwentyOne = *axis++;
                AxisTwentyTwo = *axis++;
                AxisTwentyThree = *axis++;
                AxisTwentyFour = *axis++;
                // Only the first two ButtonBits entries are filled from the hat region. The
                // remaining entries keep whatever values they held before.
                var hats = (int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for (var index = 0; index < 2; index++) {
                    ButtonBits[index] = *hats++;
                }
            }
            public float AxisTwentyTwo;
            public float AxisTwentyThree;
            public float AxisTwentyFour;
            public float AxisThirteen;
            public float AxisFourteen;
            public float AxisFifteen;
            public float[] StickAxesC = new float[2];
            public readonly int[] ButtonBits = new int[4];
            /// <summary>
            /// The unsafe CopyFrom writes ButtonStates indices up to 4 * EventQueueBatch - 1, so
            /// that product must not exceed EventQueueSize.
            /// </summary>
            public readonly bool[] ButtonStates = new bool[EventQueueSize];
            public float AxisNineteen;
            public float AxisTwenty;
            public float AxisTwentyOne;
            public float AxisSeven;
            public float AxisEight;
            public float AxisNine;
            public readonly float[] StickAxesD = new float[2];
            public float AxisOne;
            public float Accel;
            public float AxisThree;
            public float AxisFour;
            public float AxisFive;
            public float AxisSix;
            public readonly float[] ExtraAxes = new float[2];
            public float AxisTen;
            public float AxisEleven;
            public float AxisTwelve;
            public float AxisSixteen;
            public float AxisSeventeen;
            public float AxisEighteen;
            public readonly float[] Sliders = new float[2];
            /// <summary>
            /// Copies every field from another snapshot, including all four ButtonBits entries.
            /// Arrays are copied element by element, so the two instances never share array
            /// storage. The loops use this instance's array lengths, so each source array must be
            /// at least as long.
            /// </summary>
            public void CopyFrom(DirectInputPlatformManager.ButtonStateBuffer.ButtonEventQueue source) {
                AxisTwentyTwo = source.AxisTwentyTwo;
                AxisTwentyThree = source.AxisTwentyThree;
                AxisTwentyFour = source.AxisTwentyFour;
                AxisThirteen = source.AxisThirteen;
                AxisFourteen = source.AxisFourteen;
                AxisFifteen = source.AxisFifteen;
                for (var index = 0; index < StickAxesC.Length; index++) StickAxesC[index] = source.StickAxesC[index];
                for (var index = 0; index < ButtonBits.Length; index++) ButtonBits[index] = source.ButtonBits[index];
                for (var index = 0; index < ButtonStates.Length; index++) ButtonStates[index] = source.ButtonStates[index];
                AxisNineteen = source.AxisNineteen;
                AxisTwenty = source.AxisTwenty;
                AxisTwentyOne = source.AxisTwentyOne;
                AxisSeven = source.AxisSeven;
                AxisEight = source.AxisEight;
                AxisNine = source.AxisNine;
                for (var index = 0; index < StickAxesD.Length; index++) StickAxesD[index] = source.StickAxesD[index];
                AxisOne = source.AxisOne;
                Accel = source.Accel;
                AxisThree = source.AxisThree;
                AxisFour = source.AxisFour;
                AxisFive = source.AxisFive;
                AxisSix = source.AxisSix;
                for (var index = 0; index < ExtraAxes.Length; index++) ExtraAxes[index] = source.ExtraAxes[index];
                AxisTen = source.AxisTen;
                AxisEleven = source.AxisEleven;
                AxisTwelve = source.AxisTwelve;
                AxisSixteen = source.AxisSixteen;
                AxisSeventeen = source.AxisSeventeen;
                AxisEighteen = source.AxisEighteen;
                for (var index = 0; index < Sliders.Length; index++) Sliders[index] = source.Sliders[index];
            }
            /// <summary>
            /// Sets every scalar to zero and every array element to zero or false. The result
            /// matches a fresh snapshot, except that the existing arrays are reused rather than
            /// reallocated.
            /// </summary>
            public void Reset() {
                AxisTwentyTwo = 0.0f;
                AxisTwentyThree = 0.0f;
                AxisTwentyFour = 0.0f;
                AxisThirteen = 0.0f;
                AxisFourteen = 0.0f;
                AxisFifteen = 0.0f;
                {
                    var index = 0;
                    while (index < StickAxesC.Length) {
                        StickAxesC[index] = 0.0f;
                        index++;
                    }
                }
                {
                    var index = 0;
                    while (index < ButtonBits.Length) {
                        ButtonBits[index] = 0;
                        index++;
                    }
                }
                {
                    var index = 0;
                    while (index < ButtonStates.Length) {
                        ButtonStates[index] = false;
                        index++;
                    }
                }
                AxisNineteen = 0.0f;
                AxisTwenty = 0.0f;
                AxisTwentyOne = 0.0f;
                AxisSeven = 0.0f;
                AxisEight = 0.0f;
                AxisNine = 0.0f;
                {
                    var index = 0;
                    while (index < StickAxesD.Length) {
                        StickAxesD[index] = 0.0f;
                        index++;
                    }
                }
                AxisOne = 0.0f;
                Accel = 0.0f;
                AxisThree = 0.0f;
                AxisFour = 0.0f;
                AxisFive = 0.0f;
                AxisSix = 0.0f;
                {
                    var index = 0;
                    while (index < ExtraAxes.Length) {
                        ExtraAxes[index] = 0.0f;
                        index++;
                    }
                }
                AxisTen = 0.0f;
                AxisEleven = 0.0f;
                AxisTwelve = 0.0f;
                AxisSixteen = 0.0f;
                AxisSeventeen = 0.0f;
                AxisEighteen = 0.0f;
                {
                    var index = 0;
                    while (index < Sliders.Length) {
                        Sliders[index] = 0.0f;
                        index++;
                    }
                }
            }
        }
        /// <summary>
        /// Resets the two snapshots and the event queue inside SyncLock, so no other code holding
        /// that lock sees them half-cleared. AxisEventStore and ButtonLoops are cleared outside the
        /// lock.
        /// </summary>
        void ClearAll() {
            AxisEventStore.Reset();
            lock (SyncLock) {
                CurrentEvents.Reset();
                NextEvents.Reset();
                EventQueue.Clear();
            }
            ButtonLoops.Clear();
        }
        /// <summary>
        /// Runs the managed cleanup path and then suppresses the finalizer, because everything the
        /// finalizer would do has already been done.
        /// </summary>
        public void Dispose() {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }
        ~ButtonStateBuffer() {
            ReleaseResources(false);
        }
        /// <summary>
        /// disposing is true only when called from Dispose. The finalizer passes false and skips
        /// Disable and EventQueue.Dispose, since other managed objects may already have been
        /// finalized by then. The handler unsubscription and the IsDisposed flag run on both paths,
        /// and the early return makes any repeat call do nothing.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing) {
            if (IsDisposed) return;
            if (disposing) {
                Disable();
                EventQueue.Dispose();
            }
            if (InputHost.ThreadUpdater != null) InputHost.ThreadUpdater.ThreadUpdateEvent -= OnThreadUpdate;
            IsDisposed = true;
        }
        /// <summary>
        /// Divides the magnitude of a raw reading by 65535, restores its sign, and then clamps the
        /// result to -1..1. For example, 32767 gives about 0.49999, -65535 gives -1, and 70000 is
        /// clamped to 1. A value of zero returns exactly 0 without any arithmetic.
        /// </summary>
        static float NormalizeAxis(int value) {
            return value == 0 ? 0.0f : MathTools.Clamp((MathTools.Abs(value) / 65535.0f) * MathTools.Sign(value), -1.0f, 1.0f);
        }
    }
}
