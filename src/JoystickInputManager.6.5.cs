/*
 * Tears down a button input sampler and turns raw device events into a flat snapshot of controller
 * values. ButtonInputSampler follows the dispose pattern: both an explicit Dispose and the
 * finalizer go through DisposeResources, which does its work once and, on either path, unhooks the
 * sampler from the alternate input thread's update event. ControllerState is a mutable snapshot.
 * LoadFromEvent fills it from an event's native buffer by reading button words, a fixed run of
 * floats and hat words at the offsets the event carries. ResetState zeroes a snapshot, and
 * CopyFrom duplicates one into the existing arrays.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputPlatform {

    private partial class ButtonInputSampler : IDisposable {

        /// <summary>
        /// Released only on an explicit Dispose, never from the finalizer path.
        /// </summary>
        private readonly DualThreadLowLevelInputEventQueue eventQueue;
        /// <summary>
        /// Set at the end of DisposeResources, so a second call returns at once.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Suppressing finalization after cleanup keeps the finalizer from running DisposeResources
        /// again.
        /// </summary>
        public void Dispose() {
            DisposeResources(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false, so Disable and the queue's Dispose are skipped here, because other managed
        /// objects may already be finalized; only the event unsubscription runs.
        /// </summary>
        ~ButtonInputSampler() {
            DisposeResources(false);
        }
        /// <summary>
        /// disposing is true when called from Dispose and false when called from the finalizer.
        /// </summary>
        protected virtual void DisposeResources(bool disposing) {
            if(isDisposed) return;
            if (disposing) {
                Disable();
                eventQueue.Dispose();
            }
            // Runs on both paths; a null alternate thread means there is no subscription to
            // remove.
            if (InputThreadManager.InputThreadAlt != null) {
                InputThreadManager.InputThreadAlt.ThreadUpdateEvent -= this.OnThreadUpdate;
            }

            isDisposed = true;
        }

        /// <summary>
        /// Divides the magnitude by 65535, reapplies the sign and clamps to [-1, 1]; zero returns
        /// early. For example, 32767 gives about 0.49999, -65535 gives -1, and 131070 gives 2
        /// before it is clamped to 1.
        /// </summary>
        private static float ToNormalizedAxis(int i) {
            if(i == 0) return 0.0f;
            return MathTools.Clamp(MathTools.Abs(i) / 65535f * MathTools.Sign(i), -1.0f, 1.0f);
        }
        public partial class ControllerState {

            public float Pitch;
            public float Roll;
            public float Yaw;
            public float Throttle;
            public float Rudder;
            public float Brake;
            /// <summary>
            /// Unlike the other arrays, this one is not readonly, so it can be replaced; ResetState
            /// and CopyFrom loop over its current length.
            /// </summary>
            public float[] Axes = new float[2];
            /// <summary>
            /// LoadFromEvent writes only the first two words, taken from the hat block.
            /// </summary>
            public readonly int[] ButtonBits = new int[4];
            /// <summary>
            /// LoadFromEvent fills this as word * MaxAxisCount + bit.
            /// </summary>
            public readonly bool[] ButtonStates = new bool[MaxEventCount];
            public float LeftStickX;
            public float LeftStickY;
            public float RightStickX;
            public float RightStickY;
            public float TriggerLeft;
            public float TriggerRight;
            public readonly float[] SliderValues = new float[2];
            public float HatX;
            public float HatY;
            public float DPadX;
            public float DPadY;
            public float AccelX;
            public float AccelY;
            public readonly float[] GyroValues = new float[2];
            public float MotionA;
            public float MotionB;
            public float MotionC;
            public float MotionD;
            public float FaceX;
            public float FaceY;
            public readonly float[] ExtraValues = new float[2];

            /// <summary>
            /// Clears in place without reallocating, so any outside references to these arrays see
            /// the zeros.
            /// </summary>
            public void ResetState() {
                Pitch = 0f;
                Roll = 0f;
                Yaw = 0f;
                Throttle = 0f;
                Rudder = 0f;
                Brake = 0f;
                for(int i = 0; i < Axes.Length; i++) Axes[i] = 0f;
                for(int i = 0; i < ButtonBits.Length; i++) ButtonBits[i] = 0;
                for(int i = 0; i < ButtonStates.Length; i++) ButtonStates[i] = false;
                LeftStickX = 0f;
                LeftStickY = 0f;
                RightStickX = 0f;
                RightStickY = 0f;
                TriggerLeft = 0f;
                TriggerRight = 0f;
                for(int i = 0; i < SliderValues.Length; i++) SliderValues[i] = 0f;
                HatX = 0f;
                HatY = 0f;
                DPadX = 0f;
                DPadY = 0f;
                AccelX = 0f;
                AccelY = 0f;
                for(int i = 0; i < GyroValues.Length; i++) GyroValues[i] = 0f;
                MotionA = 0f;
                MotionB = 0f;
                MotionC = 0f;
                MotionD = 0f;
                FaceX = 0f;
                FaceY = 0f;
                for(int i = 0; i < ExtraValues.Length; i++) ExtraValues[i] = 0f;
            }

            /// <summary>
            /// Copies element by element into this instance's own arrays, so the two states never
            /// share an array. Each array in d must be at least as long as the matching array here,
            /// or indexing throws.
            /// </summary>
            public void CopyFrom(ControllerState d) {
                Pitch = d.Pitch;
                Roll = d.Roll;
                Yaw = d.Yaw;
                Throttle = d.Throttle;
                Rudder = d.Rudder;
                Brake = d.Brake;
                for(int i = 0; i < Axes.Length; i++) Axes[i] = d.Axes[i];
                for(int i = 0; i < ButtonBits.Length; i++) ButtonBits[i] = d.ButtonBits[i];
                for(int i = 0; i < ButtonStates.Length; i++) ButtonStates[i] = d.ButtonStates[i];
                LeftStickX = d.LeftStickX;
                LeftStickY = d.LeftStickY;
                RightStickX = d.RightStickX;
                RightStickY = d.RightStickY;
                TriggerLeft = d.TriggerLeft;
                TriggerRight = d.TriggerRight;
                for(int i = 0; i < SliderValues.Length; i++) SliderValues[i] = d.SliderValues[i];
                HatX = d.HatX;
                HatY = d.HatY;
                DPadX = d.DPadX;
                DPadY = d.DPadY;
                AccelX = d.AccelX;
                AccelY = d.AccelY;
                for(int i = 0; i < GyroValues.Length; i++) GyroValues[i] = d.GyroValues[i];
                MotionA = d.MotionA;
                MotionB = d.MotionB;
                MotionC = d.MotionC;
                MotionD = d.MotionD;
                FaceX = d.FaceX;
                FaceY = d.FaceY;
                for(int i = 0; i < ExtraValues.Length; i++) ExtraValues[i] = d.ExtraValues[i];
            }

            /// <summary>
            /// Reads through raw pointers with no bounds checks. The buffer must hold 4 button
            /// ints, 32 floats and 2 hat ints at the event's offsets.
            /// </summary>
            public unsafe void LoadFromEvent(ref LowLevelInputEvent inputEvent) {
                byte* buffer = (byte*)(void*)(IntPtr)inputEvent._buffer;

                int* buttonWords = (int*)(buffer + inputEvent.byteIndex_buttonsStart);
                for(int i = 0; i < 4; i++) {
                    int bits = buttonWords[i];
                    for(int j = 0; j < MaxAxisCount; j++) {
                        // Shift binds tighter than &, so this tests bit j; for example, bits = 5
                        // sets j = 0 and j = 2 to true. Index i * MaxAxisCount + j must stay below
                        // ButtonStates.Length.
                        ButtonStates[i * MaxAxisCount + j] = (bits & 1 << j) != 0;
                    }
                }

                // The 32 floats arrive in a fixed order that differs from the field declaration
                // order; moving any read shifts every value after it.
                float* p = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for(int i = 0; i < 2; i++) { GyroValues[i] = *p; p++; }
                HatX = *p; p++;
                HatY = *p; p++;
                DPadX = *p; p++;
                DPadY = *p; p++;
                AccelX = *p; p++;
                AccelY = *p; p++;
                RightStickY = *p; p++;
                TriggerLeft = *p; p++;
                TriggerRight = *p; p++;
                for(int i = 0; i < 2; i++) { ExtraValues[i] = *p; p++; }
                MotionA = *p; p++;
                MotionB = *p; p++;
                MotionC = *p; p++;
                Throttle = *p; p++;
                Rudder = *p; p++;
                Brake = *p; p++;
                for(int i = 0; i < 2; i++) { Axes[i] = *p; p++; }
                MotionD = *p; p++;
                FaceX = *p; p++;
                FaceY = *p; p++;
                for(int i = 0; i < 2; i++) { SliderValues[i] = *p; p++; }
                LeftStickX = *p; p++;
                LeftStickY = *p; p++;
                RightStickX = *p; p++;
                Pitch = *p; p++;
                Roll = *p; p++;
                // This is the last float, so p is not advanced.
                Yaw = *p;

                // The two hat ints are stored as raw words in ButtonBits[0] and [1]; [2] and [3]
                // keep their earlier values.
                int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) { ButtonBits[i] = *hats; hats++; }
            }
        }
    }
}
