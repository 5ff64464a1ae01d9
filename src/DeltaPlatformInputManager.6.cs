/*
 * Decodes raw low-level controller events into a reusable snapshot of axis, hat and button values,
 * and passes button states on with their event timestamps. ProcessEvents drains the event queue,
 * lets AxisSnapshot.ReadEvent decode each event's buffer by byte offsets, and then copies each
 * button's state into buttonLoopSet. ClearAll zeros the snapshot and, under syncLock, resets the
 * event collections. ReleaseResources follows the dispose pattern: it disables and disposes the
 * queue only on an explicit Dispose, and detaches OnThreadUpdate from the active input thread in
 * both the Dispose and finalizer paths.
 */
using Rewired;
using Rewired.Utils;
using System;

internal partial class DeltaPlatformInputManager : PlatformInputManager, IPlatformInput
{
    private partial class ControllerInputBuffer : IDisposable
    {
        public partial class AxisSnapshot
        {
            public float FirstAxisX;

            public float BrakeAxis;

            public float ClutchAxis;

            public float LeftTriggerAxis;

            public float RightTriggerAxis;

            public float SecondAxisZ;

            /// <summary>
            /// Not readonly, unlike the other arrays, so another array could be assigned here;
            /// Reset and CopyFrom loop over whatever length it then has.
            /// </summary>
            public float[] DpadAxes;

            public readonly int[] HatSwitches;

            public readonly bool[] ButtonStates;

            public float ThirdAxisX;

            public float PitchAxis;

            public float ThirdAxisZ;

            public float FourthAxisX;

            public float FourthAxisY;

            public float FourthAxisZ;

            public readonly float[] TouchpadAxes;

            public float RightStickX;

            public float RightStickY;

            public float PointerX;

            public float LeftPaddleAxis;

            public float PointerZ;

            public float PointerW;

            public readonly float[] SliderAxes;

            public float GyroX;

            public float GyroY;

            public float GyroZ;

            public float AccelX;

            public float AccelY;

            public float AccelZ;

            public readonly float[] ButtonValues;

            /// <summary>
            /// Every array is allocated once here, and Reset, CopyFrom and ReadEvent write into
            /// these same arrays rather than replacing them. ButtonStates is sized by
            /// EventQueueSize, and ReadEvent's bit indexing has to stay within that length.
            /// </summary>
            public AxisSnapshot()
            {
                DpadAxes = new float[2];
                HatSwitches = new int[4];
                ButtonStates = new bool[EventQueueSize];
                TouchpadAxes = new float[2];
                SliderAxes = new float[2];
                ButtonValues = new float[2];
            }

            /// <summary>
            /// Zeroes every scalar and every array element in place, so any reference to one of
            /// these arrays sees the cleared values.
            /// </summary>
            public void Reset()
            {
                FirstAxisX = 0f;
                BrakeAxis = 0f;
                ClutchAxis = 0f;
                LeftTriggerAxis = 0f;
                RightTriggerAxis = 0f;
                SecondAxisZ = 0f;
                for (int i = 0; i < DpadAxes.Length; i++)
                {
                    DpadAxes[i] = 0f;
                }
                for (int i = 0; i < HatSwitches.Length; i++)
                {
                    HatSwitches[i] = 0;
                }
                for (int i = 0; i < ButtonStates.Length; i++)
                {
                    ButtonStates[i] = false;
                }
                ThirdAxisX = 0f;
                PitchAxis = 0f;
                ThirdAxisZ = 0f;
                FourthAxisX = 0f;
                FourthAxisY = 0f;
                FourthAxisZ = 0f;
                for (int i = 0; i < TouchpadAxes.Length; i++)
                {
                    TouchpadAxes[i] = 0f;
                }
                RightStickX = 0f;
                RightStickY = 0f;
                PointerX = 0f;
                LeftPaddleAxis = 0f;
                PointerZ = 0f;
                PointerW = 0f;
                for (int i = 0; i < SliderAxes.Length; i++)
                {
                    SliderAxes[i] = 0f;
                }
                GyroX = 0f;
                GyroY = 0f;
                GyroZ = 0f;
                AccelX = 0f;
                AccelY = 0f;
                AccelZ = 0f;
                for (int i = 0; i < ButtonValues.Length; i++)
                {
                    ButtonValues[i] = 0f;
                }
            }

            /// <summary>
            /// Copies element by element into this snapshot's own arrays, so both snapshots keep
            /// separate storage. Each loop runs to this snapshot's array length, so other's arrays
            /// must be at least as long. A null other throws on the first access.
            /// </summary>
            public void CopyFrom(AxisSnapshot other)
            {
                FirstAxisX = other.FirstAxisX;
                BrakeAxis = other.BrakeAxis;
                ClutchAxis = other.ClutchAxis;
                LeftTriggerAxis = other.LeftTriggerAxis;
                RightTriggerAxis = other.RightTriggerAxis;
                SecondAxisZ = other.SecondAxisZ;
                for (int i = 0; i < DpadAxes.Length; i++)
                {
                    DpadAxes[i] = other.DpadAxes[i];
                }
                for (int i = 0; i < HatSwitches.Length; i++)
                {
                    HatSwitches[i] = other.HatSwitches[i];
                }
                for (int i = 0; i < ButtonStates.Length; i++)
                {
                    ButtonStates[i] = other.ButtonStates[i];
                }
                ThirdAxisX = other.ThirdAxisX;
                PitchAxis = other.PitchAxis;
                ThirdAxisZ = other.ThirdAxisZ;
                FourthAxisX = other.FourthAxisX;
                FourthAxisY = other.FourthAxisY;
                FourthAxisZ = other.FourthAxisZ;
                for (int i = 0; i < TouchpadAxes.Length; i++)
                {
                    TouchpadAxes[i] = other.TouchpadAxes[i];
                }
                RightStickX = other.RightStickX;
                RightStickY = other.RightStickY;
                PointerX = other.PointerX;
                LeftPaddleAxis = other.LeftPaddleAxis;
                PointerZ = other.PointerZ;
                PointerW = other.PointerW;
                for (int i = 0; i < SliderAxes.Length; i++)
                {
                    SliderAxes[i] = other.SliderAxes[i];
                }
                GyroX = other.GyroX;
                GyroY = other.GyroY;
                GyroZ = other.GyroZ;
                AccelX = other.AccelX;
                AccelY = other.AccelY;
                AccelZ = other.AccelZ;
                for (int i = 0; i < ButtonValues.Length; i++)
                {
                    ButtonValues[i] = other.ButtonValues[i];
                }
            }

            /// <summary>
            /// Reads straight from the event's unmanaged buffer with no bounds checks. The buffer
            /// must hold four ints at byteIndex_buttonsStart, 32 floats at byteIndex_axesStart and
            /// two ints at byteIndex_hatsStart.
            /// </summary>
            public unsafe void ReadEvent(ref LowLevelInputEvent inputEvent)
            {
                // Each of the four 32-bit words supplies AxisQueueSize button flags. For example,
                // bits = 5 (binary 101) in word i = 1 sets ButtonStates[AxisQueueSize] and
                // ButtonStates[AxisQueueSize + 2] to true and clears the other flags in that
                // word's range.
                for (int i = 0; i < 4; i++)
                {
                    int bits = ((int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_buttonsStart))[i];
                    for (int bit = 0; bit < AxisQueueSize; bit++)
                    {
                        ButtonStates[i * AxisQueueSize + bit] = (bits & (1 << bit)) != 0;
                    }
                }

                // The floats are read in a fixed buffer order that differs from the declaration
                // order of the fields. Moving or dropping any read shifts every later value onto
                // the wrong field. The 32 reads are 2 slider, 9 stick/pointer/fourth, 2
                // button-value, 3 gyro, 3 trigger, 2 dpad, 3 accel, 2 touchpad and 6 remaining
                // axes.
                float* axis = (float*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++)
                {
                    SliderAxes[i] = *axis;
                    axis++;
                }
                RightStickX = *axis;
                axis++;
                RightStickY = *axis;
                axis++;
                PointerX = *axis;
                axis++;
                LeftPaddleAxis = *axis;
                axis++;
                PointerZ = *axis;
                axis++;
                PointerW = *axis;
                axis++;
                FourthAxisX = *axis;
                axis++;
                FourthAxisY = *axis;
                axis++;
                FourthAxisZ = *axis;
                axis++;
                for (int i = 0; i < 2; i++)
                {
                    ButtonValues[i] = *axis;
                    axis++;
                }
                GyroX = *axis;
                axis++;
                GyroY = *axis;
                axis++;
                GyroZ = *axis;
                axis++;
                LeftTriggerAxis = *axis;
                axis++;
                RightTriggerAxis = *axis;
                axis++;
                SecondAxisZ = *axis;
                axis++;
                for (int i = 0; i < 2; i++)
                {
                    DpadAxes[i] = *axis;
                    axis++;
                }
                AccelX = *axis;
                axis++;
                AccelY = *axis;
                axis++;
                AccelZ = *axis;
                axis++;
                for (int i = 0; i < 2; i++)
                {
                    TouchpadAxes[i] = *axis;
                    axis++;
                }
                ThirdAxisX = *axis;
                axis++;
                PitchAxis = *axis;
                axis++;
                ThirdAxisZ = *axis;
                axis++;
                FirstAxisX = *axis;
                axis++;
                BrakeAxis = *axis;
                axis++;
                ClutchAxis = *axis;
                axis++;

                // Only HatSwitches[0] and [1] are written here; entries 2 and 3 keep whatever
                // Reset or CopyFrom last stored.
                int* hats = (int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++)
                {
                    HatSwitches[i] = *hats;
                    hats++;
                }
            }
        }

        /// <summary>
        /// Loops until ProcessNewEvents reports no further event, so one call consumes every queued
        /// event. Each pass overwrites axisState, which therefore ends holding the last event's
        /// values.
        /// </summary>
        private void ProcessEvents()
        {
            while (eventQueue.ProcessNewEvents())
            {
                axisState.ReadEvent(ref eventQueue.currentEvent);
                // buttonCount must not exceed ButtonStates.Length, or the index throws. Each value
                // is stamped with the current event's timestamp, not the time of this call.
                for (int i = 0; i < buttonCount; i++)
                {
                    buttonLoopSet.SetValue(i, axisState.ButtonStates[i], eventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// The snapshot reset runs outside the lock, while the two event collections and the queue
        /// are cleared together under syncLock, so code holding the same lock never sees them
        /// partly cleared.
        /// </summary>
        private void ClearAll()
        {
            axisState.Reset();
            lock (syncLock)
            {
                currentEvents.Reset();
                processedEvents.Reset();
                eventQueue.Clear();
            }
            buttonLoopSet.Clear();
        }

        /// <summary>
        /// Suppressing finalization after the managed cleanup keeps the finalizer from running
        /// ReleaseResources a second time.
        /// </summary>
        public void Dispose()
        {
            ReleaseResources(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes disposing false, so the finalizer does not call Disable or dispose the queue,
        /// which may already have been finalized.
        /// </summary>
        ~ControllerInputBuffer()
        {
            ReleaseResources(disposing: false);
        }

        /// <summary>
        /// isDisposed makes repeat calls do nothing. It is set only at the end, so an exception
        /// from Disable or eventQueue.Dispose leaves it false and a later call tries again.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }
            if (disposing)
            {
                Disable();
                eventQueue.Dispose();
            }
            // The handler is removed from whichever thread is active at this moment. When no
            // thread is active, nothing is unsubscribed.
            if (InputThreadManager.ActiveInputThread != null)
            {
                InputThreadManager.ActiveInputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            isDisposed = true;
        }

        /// <summary>
        /// Scales a signed integer by 65535 and clamps the result to [-1, 1], with zero mapping
        /// straight to 0. For example, 65535 gives 1, -32768 gives about -0.50001, and 100000
        /// clamps to 1.
        /// </summary>
        private static float NormalizeAxis(int value)
        {
            return (value != 0) ? MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f) : 0f;
        }
    }
}
