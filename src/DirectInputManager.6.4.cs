/*
 * Decodes one low-level input event's raw byte buffer into a reusable snapshot of button bits, 32
 * float axes and two hat integers, and adds a helper that scales a signed integer into -1..1. A
 * ButtonEventSorter allocates its arrays once in the constructor. ReadFromEvent overwrites its
 * fields from the buffer regions that the event's byte offsets point to. Reset zeroes every value
 * but keeps the arrays, and CopyFrom copies one snapshot into another without allocating, so
 * instances can be recycled between events.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputManager : PlatformInputManager {

    private partial class HidReportDecoder : IDisposable {

        /// <summary>
        /// Divides the magnitude by 65535 and puts the sign back, so the result is value / 65535
        /// clamped to [-1, 1]. For example, 32767 gives about 0.49999, -65535 gives -1, and 70000
        /// would give about 1.068 but is clamped to 1.
        /// </summary>
        private static float NormalizeRawAxis(int value) {
            if(value == 0) return 0.0f;
            // The zero check above returns early, so a zero input never reaches Sign or the
            // division.
            return MathTools.Clamp(MathTools.Abs(value) / 65535.0f * MathTools.Sign(value), -1.0f, 1.0f);
        }

        public partial class ButtonEventSorter {

            public float LeftStickY;
            public float DPadX;
            public float RightStickX;
            public float RightStickY;
            public float LeftTrigger;
            public float RightTrigger;
            public float[] SliderValues;
            /// <summary>
            /// Four 32-bit entries, but ReadFromEvent only writes the first two, from the hat
            /// region. Entries 2 and 3 keep whatever Reset or CopyFrom last put there.
            /// </summary>
            public readonly int[] ButtonMasks;
            /// <summary>
            /// One flag per button bit, laid out as word index times EventBufferSize plus bit
            /// index, as ReadFromEvent fills it.
            /// </summary>
            public readonly bool[] ButtonStates;
            public float TouchX;
            public float TouchY;
            public float LeftStickX;
            public float AccelerationZ;
            public float AngularVelocityY;
            public float AngularVelocityZ;
            public readonly float[] HatValues;
            public float GravityX;
            public float GravityY;
            public float GravityZ;
            public float AngularVelocityX;
            public float AccelerationX;
            public float AccelerationY;
            public readonly float[] TriggerValues;
            public float MagnetometerX;
            public float MagnetometerY;
            public float OrientationX;
            public float OrientationY;
            public float OrientationZ;
            public float OrientationW;
            public readonly float[] ExtraAxisValues;

            public ButtonEventSorter() {
                SliderValues = new float[2];
                ButtonMasks = new int[4];
                // ReadFromEvent writes indices up to 4 * EventBufferSize - 1, so QueueCapacity
                // must be at least that large or the unpacking loop throws
                // IndexOutOfRangeException.
                ButtonStates = new bool[QueueCapacity];
                HatValues = new float[2];
                TriggerValues = new float[2];
                ExtraAxisValues = new float[2];
            }

            /// <summary>
            /// Clears values in place and allocates nothing. It also resets ButtonMasks entries 2
            /// and 3, which ReadFromEvent never touches.
            /// </summary>
            public void Reset() {
                LeftStickY = 0.0f;
                DPadX = 0.0f;
                RightStickX = 0.0f;
                RightStickY = 0.0f;
                LeftTrigger = 0.0f;
                RightTrigger = 0.0f;
                for(int i = 0; i < SliderValues.Length; i++) {
                    SliderValues[i] = 0.0f;
                }
                for(int i = 0; i < ButtonMasks.Length; i++) {
                    ButtonMasks[i] = 0;
                }
                for(int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = false;
                }
                TouchX = 0.0f;
                TouchY = 0.0f;
                LeftStickX = 0.0f;
                AccelerationZ = 0.0f;
                AngularVelocityY = 0.0f;
                AngularVelocityZ = 0.0f;
                for(int i = 0; i < HatValues.Length; i++) {
                    HatValues[i] = 0.0f;
                }
                GravityX = 0.0f;
                GravityY = 0.0f;
                GravityZ = 0.0f;
                AngularVelocityX = 0.0f;
                AccelerationX = 0.0f;
                AccelerationY = 0.0f;
                for(int i = 0; i < TriggerValues.Length; i++) {
                    TriggerValues[i] = 0.0f;
                }
                MagnetometerX = 0.0f;
                MagnetometerY = 0.0f;
                OrientationX = 0.0f;
                OrientationY = 0.0f;
                OrientationZ = 0.0f;
                OrientationW = 0.0f;
                for(int i = 0; i < ExtraAxisValues.Length; i++) {
                    ExtraAxisValues[i] = 0.0f;
                }
            }

            /// <summary>
            /// The loops take their bounds from this instance's arrays and read evt's arrays at the
            /// same indices, so evt's arrays must be at least as long. Two instances built by the
            /// constructor match, unless SliderValues, which is not readonly, has been replaced on
            /// one of them. Arrays are copied element by element, so the two instances never share
            /// array storage.
            /// </summary>
            public void CopyFrom(ButtonEventSorter evt) {
                this.LeftStickY = evt.LeftStickY;
                this.DPadX = evt.DPadX;
                this.RightStickX = evt.RightStickX;
                this.RightStickY = evt.RightStickY;
                this.LeftTrigger = evt.LeftTrigger;
                this.RightTrigger = evt.RightTrigger;
                for(int i = 0; i < SliderValues.Length; i++) {
                    this.SliderValues[i] = evt.SliderValues[i];
                }
                for(int i = 0; i < ButtonMasks.Length; i++) {
                    this.ButtonMasks[i] = evt.ButtonMasks[i];
                }
                for(int i = 0; i < ButtonStates.Length; i++) {
                    this.ButtonStates[i] = evt.ButtonStates[i];
                }
                this.TouchX = evt.TouchX;
                this.TouchY = evt.TouchY;
                this.LeftStickX = evt.LeftStickX;
                this.AccelerationZ = evt.AccelerationZ;
                this.AngularVelocityY = evt.AngularVelocityY;
                this.AngularVelocityZ = evt.AngularVelocityZ;
                for(int i = 0; i < HatValues.Length; i++) {
                    this.HatValues[i] = evt.HatValues[i];
                }
                this.GravityX = evt.GravityX;
                this.GravityY = evt.GravityY;
                this.GravityZ = evt.GravityZ;
                this.AngularVelocityX = evt.AngularVelocityX;
                this.AccelerationX = evt.AccelerationX;
                this.AccelerationY = evt.AccelerationY;
                for(int i = 0; i < TriggerValues.Length; i++) {
                    this.TriggerValues[i] = evt.TriggerValues[i];
                }
                this.MagnetometerX = evt.MagnetometerX;
                this.MagnetometerY = evt.MagnetometerY;
                this.OrientationX = evt.OrientationX;
                this.OrientationY = evt.OrientationY;
                this.OrientationZ = evt.OrientationZ;
                this.OrientationW = evt.OrientationW;
                for(int i = 0; i < ExtraAxisValues.Length; i++) {
                    this.ExtraAxisValues[i] = evt.ExtraAxisValues[i];
                }
            }

            /// <summary>
            /// Reads three regions of the event's unmanaged buffer at the offsets it carries, with
            /// no bounds checks. The buffer must hold 4 ints at the button offset, 32 floats (128
            /// bytes) at the axis offset and 2 ints at the hat offset.
            /// </summary>
            public unsafe void ReadFromEvent(ref LowLevelInputEvent evt) {
                // The event's buffer handle is turned into a raw byte pointer so that each region
                // can be reached by adding its byte offset.
                byte* buffer = (byte*)(void*)(IntPtr)evt._buffer;

                // Buttons
                int* buttonPtr = (int*)(buffer + evt.byteIndex_buttonsStart);
                // Each of the 4 ints is a bit mask. Bit p of word i becomes ButtonStates[i *
                // EventBufferSize + p]. For example, if word 1 holds 0b101, the flags at
                // EventBufferSize + 0 and EventBufferSize + 2 are set and every other flag for
                // that word is cleared.
                for(int i = 0; i < 4; ++i) {
                    int buttons = buttonPtr[i];
                    for(int p = 0; p < EventBufferSize; ++p) {
                        ButtonStates[i * EventBufferSize + p] = ((buttons & (1 << p)) != 0);
                    }
                }

                // Axes
                float* axisPtr = (float*)(buffer + evt.byteIndex_axesStart);

                // The axis region is read strictly in sequence, and the order of assignments below
                // is the buffer layout. Reordering, adding or removing any read shifts every later
                // field onto the wrong float.
                for(int i = 0; i < 2; ++i) {
                    TriggerValues[i] = *axisPtr;
                    ++axisPtr;
                }

                GravityX = *axisPtr;
                ++axisPtr;
                GravityY = *axisPtr;
                ++axisPtr;
                GravityZ = *axisPtr;
                ++axisPtr;
                AngularVelocityX = *axisPtr;
                ++axisPtr;
                AccelerationX = *axisPtr;
                ++axisPtr;
                AccelerationY = *axisPtr;
                ++axisPtr;
                AccelerationZ = *axisPtr;
                ++axisPtr;
                AngularVelocityY = *axisPtr;
                ++axisPtr;
                AngularVelocityZ = *axisPtr;
                ++axisPtr;

                // The ExtraAxisValues pair begins at float index 11, after the 2 trigger values
                // and the 9 motion values read above.
                for(int i = 0; i < 2; ++i) {
                    ExtraAxisValues[i] = *axisPtr;
                    ++axisPtr;
                }

                MagnetometerX = *axisPtr;
                ++axisPtr;
                MagnetometerY = *axisPtr;
                ++axisPtr;
                OrientationX = *axisPtr;
                ++axisPtr;
                RightStickY = *axisPtr;
                ++axisPtr;
                LeftTrigger = *axisPtr;
                ++axisPtr;
                RightTrigger = *axisPtr;
                ++axisPtr;

                // The slider pair begins at float index 19, and the hat pair further down begins
                // at index 24.
                for(int i = 0; i < 2; ++i) {
                    SliderValues[i] = *axisPtr;
                    ++axisPtr;
                }

                OrientationY = *axisPtr;
                ++axisPtr;
                OrientationZ = *axisPtr;
                ++axisPtr;
                OrientationW = *axisPtr;
                ++axisPtr;

                for(int i = 0; i < 2; ++i) {
                    HatValues[i] = *axisPtr;
                    ++axisPtr;
                }

                // These last six reads take float indices 26 to 31, which end the 32-float axis
                // region.
                TouchX = *axisPtr;
                ++axisPtr;
                TouchY = *axisPtr;
                ++axisPtr;
                LeftStickX = *axisPtr;
                ++axisPtr;
                LeftStickY = *axisPtr;
                ++axisPtr;
                DPadX = *axisPtr;
                ++axisPtr;
                RightStickX = *axisPtr;
                ++axisPtr;

                // Hat region
                int* hatPtr = (int*)(buffer + evt.byteIndex_hatsStart);
                // The hat region holds two raw ints, which are stored as they are in
                // ButtonMasks[0] and [1] without scaling.
                for(int i = 0; i < 2; ++i) {
                    ButtonMasks[i] = *hatPtr;
                    ++hatPtr;
                }
            }
        }
    }
}
