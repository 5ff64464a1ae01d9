/*
 * Decodes raw low-level input events into per-device button and axis state, and tears down the
 * device's data source. ButtonStateStore unpacks one event buffer into fields: four words of
 * button bits, a fixed run of 32 floats spread over named fields and two-element arrays, then two
 * hat integers. Reset zeroes a store and CopyFrom copies another store into it, both reusing the
 * same arrays. ClearPendingInput resets the snapshot and, under syncLock, empties both event
 * buffers and the event queue. Dispose and the finalizer both go through ReleaseResources, which
 * acts once and detaches OnThreadUpdate from the input thread's update event.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickSource {
    private partial class DeviceDataSource : IDisposable {
        public partial class ButtonStateStore {
            /// <summary>
            /// ReadFromEvent fills these fields in buffer order, not declaration order, so check
            /// the read sequence there before moving or adding a field.
            /// </summary>
            public float Axis1;
            public float Axis2;
            public float Axis24;
            public float Axis13;
            public float Axis14;
            public float Axis15;
            public float[] SecondaryAxisValues;
            /// <summary>
            /// Holds four ints, but ReadFromEvent writes only indices 0 and 1 (from the hat
            /// section), so indices 2 and 3 change only through Reset or CopyFrom.
            /// </summary>
            public readonly int[] ButtonWords;
            /// <summary>
            /// ReadFromEvent writes up to index 4 * AxisEventCapacity - 1, so ButtonEventCapacity
            /// must be at least that or the write throws IndexOutOfRangeException.
            /// </summary>
            public readonly bool[] ButtonStates;
            public float Axis19;
            public float Axis20;
            public float Axis21;
            public float Axis07;
            public float Axis08;
            public float Axis09;
            public readonly float[] AxisPairs;
            public float Axis01;
            public float Axis02;
            public float Axis03;
            public float Axis04;
            public float Axis05;
            public float Axis06;
            public readonly float[] AxisGroupB;
            public float Axis10;
            public float Axis11;
            public float Axis12;
            public float Axis16;
            public float Axis17;
            public float Axis18;
            public readonly float[] AxisGroupC;

            /// <summary>
            /// Arrays are allocated once here; Reset and CopyFrom overwrite them in place, so
            /// references to them held elsewhere stay valid.
            /// </summary>
            public ButtonStateStore() {
                SecondaryAxisValues = new float[2];
                ButtonWords = new int[4];
                ButtonStates = new bool[ButtonEventCapacity];
                AxisPairs = new float[2];
                AxisGroupB = new float[2];
                AxisGroupC = new float[2];
            }

            public void Reset() {
                Axis1 = default(float);
                Axis2 = default(float);
                Axis24 = default(float);
                Axis13 = default(float);
                Axis14 = default(float);
                Axis15 = default(float);
                for (int i = default(int); i < SecondaryAxisValues.Length; i++)
                    SecondaryAxisValues[i] = default(float);
                for (int i = default(int); i < ButtonWords.Length; ++i)
                    ButtonWords[i] = default(int);
                for (int i = default(int); i < ButtonStates.Length; ++i)
                    ButtonStates[i] = default(bool);
                Axis19 = default(float);
                Axis20 = default(float);
                Axis21 = default(float);
                Axis07 = default(float);
                Axis08 = default(float);
                Axis09 = default(float);
                for (int i = default(int); i < AxisPairs.Length; i++)
                    AxisPairs[i] = default(float);
                Axis01 = default(float);
                Axis02 = default(float);
                Axis03 = default(float);
                Axis04 = default(float);
                Axis05 = default(float);
                Axis06 = default(float);
                for (int i = default(int); i < AxisGroupB.Length; i++)
                    AxisGroupB[i] = default(float);
                Axis10 = default(float);
                Axis11 = default(float);
                Axis12 = default(float);
                Axis16 = default(float);
                Axis17 = default(float);
                Axis18 = default(float);
                for (int i = default(int); i < AxisGroupC.Length; i++)
                    AxisGroupC[i] = default(float);
            }

            /// <summary>
            /// Loops run over this store's array lengths, so the other store's arrays must be at
            /// least as long; a null argument throws NullReferenceException.
            /// </summary>
            public void CopyFrom(ButtonStateStore other) {
                Axis1 = other.Axis1;
                Axis2 = other.Axis2;
                Axis24 = other.Axis24;
                Axis13 = other.Axis13;
                Axis14 = other.Axis14;
                Axis15 = other.Axis15;
                for (int i = 0; i < SecondaryAxisValues.Length; i++)
                    SecondaryAxisValues[i] = other.SecondaryAxisValues[i];
                for (int i = 0; i < ButtonWords.Length; ++i)
                    ButtonWords[i] = other.ButtonWords[i];
                for (int i = 0; i < ButtonStates.Length; ++i)
                    ButtonStates[i] = other.ButtonStates[i];
                Axis19 = other.Axis19;
                Axis20 = other.Axis20;
                Axis21 = other.Axis21;
                Axis07 = other.Axis07;
                Axis08 = other.Axis08;
                Axis09 = other.Axis09;
                for (int i = 0; i < AxisPairs.Length; i++)
                    AxisPairs[i] = other.AxisPairs[i];
                Axis01 = other.Axis01;
                Axis02 = other.Axis02;
                Axis03 = other.Axis03;
                Axis04 = other.Axis04;
                Axis05 = other.Axis05;
                Axis06 = other.Axis06;
                for (int i = 0; i < AxisGroupB.Length; i++)
                    AxisGroupB[i] = other.AxisGroupB[i];
                Axis10 = other.Axis10;
                Axis11 = other.Axis11;
                Axis12 = other.Axis12;
                Axis16 = other.Axis16;
                Axis17 = other.Axis17;
                Axis18 = other.Axis18;
                for (int i = 0; i < AxisGroupC.Length; i++)
                    AxisGroupC[i] = other.AxisGroupC[i];
            }

            /// <summary>
            /// Reads through raw pointers at offsets carried by the event, with no bounds checks,
            /// so the buffer must hold 4 button ints, 32 floats and 2 hat ints at those offsets.
            /// </summary>
            public unsafe void ReadFromEvent(ref LowLevelInputEvent inputEvent) {
                int* buttons = (int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_buttonsStart);
                for (int word = 0; word < 4; word++) {
                    int bits = buttons[word];
                    // Word w, bit b lands at w * AxisEventCapacity + b; with a capacity of 32, bit
                    // 5 of word 1 sets ButtonStates[37].
                    for (int bit = 0; bit < AxisEventCapacity; bit++)
                        ButtonStates[word * AxisEventCapacity + bit] = !((bits & 1 << bit) == 0);
                }

                // Float run layout: indices 0-1 AxisGroupB, 2-10 Axis01-Axis09, 11-12 AxisGroupC,
                // 13-18 Axis10-Axis15, 19-20 SecondaryAxisValues, 21-23 Axis16-Axis18, 24-25
                // AxisPairs, 26-28 Axis19-Axis21, 29-31 Axis1, Axis2, Axis24. Each read advances
                // the pointer by one float, so dropping or reordering a step shifts every later
                // field.
                float* axes = (float*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    AxisGroupB[i] = *axes;
                    axes++;
                }
                Axis01 = *axes;
                axes++;
                Axis02 = *axes;
                axes++;
                Axis03 = *axes;
                axes++;
                Axis04 = *axes;
                axes++;
                Axis05 = *axes;
                axes++;
                Axis06 = *axes;
                axes++;
                Axis07 = *axes;
                axes++;
                Axis08 = *axes;
                axes++;
                Axis09 = *axes;
                axes++;
                for (int i = 0; i < 2; i++) {
                    AxisGroupC[i] = *axes;
                    axes++;
                }
                Axis10 = *axes;
                axes++;
                Axis11 = *axes;
                axes++;
                Axis12 = *axes;
                axes++;
                Axis13 = *axes;
                axes++;
                Axis14 = *axes;
                axes++;
                Axis15 = *axes;
                axes++;
                for (int i = 0; i < 2; i++) {
                    SecondaryAxisValues[i] = *axes;
                    axes++;
                }
                Axis16 = *axes;
                axes++;
                Axis17 = *axes;
                axes++;
                Axis18 = *axes;
                axes++;
                for (int i = 0; i < 2; i++) {
                    AxisPairs[i] = *axes;
                    axes++;
                }
                Axis19 = *axes;
                axes++;
                Axis20 = *axes;
                axes++;
                Axis21 = *axes;
                axes++;
                // Axis1, Axis2 and Axis24 are the last three floats of the run, indices 29 to 31.
                Axis1 = *axes;
                axes++;
                Axis2 = *axes;
                axes++;
                Axis24 = *axes;
                axes++;

                // Hat values are copied as whole ints and are not split into bits like the button
                // words.
                int* hats = (int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    ButtonWords[i] = *hats;
                    hats++;
                }
            }
        }

        private void ClearPendingInput() {
            snapshot.Reset();
            // Both buffers and the queue are cleared inside one lock, so code that takes syncLock
            // never sees some of them cleared and others still holding events.
            lock (syncLock) {
                primaryEventBuffer.Reset();
                secondaryEventBuffer.Reset();
                eventQueue.Clear();
            }
            // buttonLoop is cleared outside the lock, after the shared buffers.
            buttonLoop.Clear();
        }

        public void Dispose() {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        ~DeviceDataSource() {
            ReleaseResources(false);
        }

        /// <summary>
        /// Called with true from Dispose and with false from the finalizer; the isDisposed guard
        /// makes any later call do nothing.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing) {
            if (isDisposed)
                return;
            // Other managed objects are touched only on the Dispose path, because during
            // finalization they may already have been finalized.
            if (disposing) {
                DisableUpdates();
                eventQueue.Dispose();
            }
            // Runs on both paths so that the thread update event stops calling OnThreadUpdate; the
            // null check handles the case where no InputThreadManager instance exists.
            if (InputThreadManager.Instance != null)
                InputThreadManager.Instance.ThreadUpdateEvent -= OnThreadUpdate;
            // Set only after every step has run, so a call that gets past the guard always
            // finishes the teardown.
            isDisposed = true;
        }

        private static float NormalizeAxis(int value) {
            if (value == 0)
                return 0.0f;
            // Scales by 65535 and keeps the sign, then clamps: 32767 gives about 0.49999, -65535
            // gives -1, and 131070 gives 2, which is clamped to 1.
            return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
        }
    }
}
