/*
 * Packs a controller-state buffer into a raw input event and keeps a scaled, time-limited copy of
 * the latest state change. WriteToEvent writes a timestamp, packed button bits, a fixed sequence
 * of normalized axis floats and two integer words into the event's unmanaged buffer.
 * PendingInputEvent wraps an InputDeltaTracker: each Update2 asks the tracker for a delta,
 * rescales every axis of that delta into filteredState, and clears filteredState once no sample
 * has arrived within eventTimeout. InputDeltaTracker holds the live buffer it was built with, plus
 * its own previous and delta buffers.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputManager : PlatformInputManager, IPlatformInputManager {
    private partial class HidReportDecoder : IDisposable {
        public partial class ButtonEventSorter {
            public float LeftStickY;
            public float DPadX;
            public float RightStickX;
            public float RightStickY;
            public float LeftTrigger;
            public float RightTrigger;
            public float[] SliderValues;
            /// <summary>
            /// The arrays below are readonly references, but their elements stay writable; callers
            /// update them in place.
            /// </summary>
            public readonly int[] ButtonMasks;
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
            /// <summary>
            /// Writes through a raw pointer with no bounds checks, so the event buffer must already
            /// be large enough for every offset used here.
            /// </summary>
            public unsafe static void WriteToEvent(ButtonStateBuffer state, float timestamp, LowLevelInputEvent inputEvent) {
                int[] masks = state.ButtonMasks;
                int[] triggerValues = state.TriggerValues;
                int[] extraValues = state.ExtraAxisValues;
                int[] sliderValues = state.SliderValues;
                int[] hatValues = state.HatValues;
                byte* buffer = (byte*)(void*)inputEvent._buffer;
                *(float*)(buffer + 4) = timestamp;
                // Packs ButtonStates into int words, least significant bit first. For example, if
                // only states 0 and 2 are true, the first word is 0b101 = 5. A word is stored each
                // time EventBufferSize bits have been gathered, and then packing starts again at
                // bit 0.
                int bits = 0;
                int wordIndex = 0;
                int bitIndex = 0;
                for (int i = 0; i < QueueCapacity; i++) {
                    if (state.ButtonStates[i]) {
                        bits |= 1 << bitIndex;
                    }
                    bitIndex++;
                    if (bitIndex == EventBufferSize) {
                        ((int*)(buffer + inputEvent.byteIndex_buttonsStart))[wordIndex] = bits;
                        bitIndex = 0;
                        bits = 0;
                        wordIndex++;
                    }
                }
                // Writes 32 axis floats in a fixed order. The order is also the layout the event's
                // reader sees, so inserting, removing or moving a line shifts every later axis.
                // Each of the four array loops reads only indexes 0 and 1, so each of those arrays
                // needs at least two entries.
                float* axis = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    *axis++ = NormalizeRawAxis(triggerValues[i]);
                }
                *axis++ = NormalizeRawAxis(state.GravityX);
                *axis++ = NormalizeRawAxis(state.GravityY);
                *axis++ = NormalizeRawAxis(state.GravityZ);
                *axis++ = NormalizeRawAxis(state.AngularVelocityX);
                *axis++ = NormalizeRawAxis(state.AccelerationX);
                *axis++ = NormalizeRawAxis(state.AccelerationY);
                *axis++ = NormalizeRawAxis(state.AccelerationZ);
                *axis++ = NormalizeRawAxis(state.AngularVelocityY);
                *axis++ = NormalizeRawAxis(state.AngularVelocityZ);
                for (int i = 0; i < 2; i++) {
                    *axis++ = NormalizeRawAxis(extraValues[i]);
                }
                *axis++ = NormalizeRawAxis(state.MagnetometerX);
                *axis++ = NormalizeRawAxis(state.MagnetometerY);
                *axis++ = NormalizeRawAxis(state.OrientationX);
                *axis++ = NormalizeRawAxis(state.RightStickY);
                *axis++ = NormalizeRawAxis(state.LeftTrigger);
                *axis++ = NormalizeRawAxis(state.RightTrigger);
                for (int i = 0; i < 2; i++) {
                    *axis++ = NormalizeRawAxis(sliderValues[i]);
                }
                *axis++ = NormalizeRawAxis(state.OrientationY);
                *axis++ = NormalizeRawAxis(state.OrientationZ);
                *axis++ = NormalizeRawAxis(state.OrientationW);
                for (int i = 0; i < 2; i++) {
                    *axis++ = NormalizeRawAxis(hatValues[i]);
                }
                *axis++ = NormalizeRawAxis(state.TouchX);
                *axis++ = NormalizeRawAxis(state.TouchY);
                *axis++ = NormalizeRawAxis(state.LeftStickX);
                *axis++ = NormalizeRawAxis(state.LeftStickY);
                *axis++ = NormalizeRawAxis(state.DPadX);
                *axis++ = NormalizeRawAxis(state.RightStickX);
                // After the axes, the first two ButtonMasks entries are written as raw ints at the
                // hats offset, with no normalization.
                int* hat = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    *hat++ = masks[i];
                }
            }
        }
    }
    /// <summary>
    /// Holds the axis range and timeout used to rescale the tracker's delta into filteredState. It
    /// also holds axisZero, which is set and copied but not read in the code here.
    /// </summary>
    private class PendingInputEvent {
        private ButtonStateBuffer filteredState;
        private InputDeltaTracker sampleBuffer;
        private int axisMinimum;
        private int axisMaximum;
        private int axisZero;
        private float eventTimeout;
        /// <summary>
        /// Returns the live filteredState reference, not a copy, so later Update2 calls change what
        /// callers already hold.
        /// </summary>
        public ButtonStateBuffer CurrentState {
            get {
                return filteredState;
            }
        }
        /// <summary>
        /// Returns null, not an exception, when either argument is null.
        /// </summary>
        public static PendingInputEvent Create(PendingInputEvent source, ButtonStateBuffer state) {
            if (source == null || state == null) {
                return null;
            }
            return new PendingInputEvent(source, state);
        }
        /// <summary>
        /// The chained private constructor runs first and stores the range and timeout. This body
        /// then builds a tracker around the given state and an empty output buffer.
        /// </summary>
        public PendingInputEvent(ButtonStateBuffer state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            sampleBuffer = new InputDeltaTracker(state);
            filteredState = new ButtonStateBuffer();
        }
        /// <summary>
        /// Builds fresh buffers for the given state, then CopyFrom overwrites their contents and
        /// the settings with those of source.
        /// </summary>
        private PendingInputEvent(PendingInputEvent source, ButtonStateBuffer state) : this(state, source.axisMinimum, source.axisMaximum, source.axisZero, source.eventTimeout) {
            CopyFrom(source);
        }
        private PendingInputEvent(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            axisMinimum = axisMin;
            axisMaximum = axisMax;
            this.axisZero = axisZero;
            eventTimeout = axisTimeout;
        }
        /// <summary>
        /// Must be called with a time value on the same clock as the tracker's sample times,
        /// because the timeout test compares the two directly.
        /// </summary>
        public void Update2(float time) {
            sampleBuffer.ComputeDelta(time);
            if (sampleBuffer.HasSample) {
                // Previous returns the tracker's delta buffer, so every axis below is a rescaled
                // change, not an absolute position.
                ButtonStateBuffer delta = sampleBuffer.Previous;
                ButtonStateBuffer current = sampleBuffer.Current;
                filteredState.LeftStickY = ScaleAxis(delta.LeftStickY);
                filteredState.DPadX = ScaleAxis(delta.DPadX);
                filteredState.RightStickX = ScaleAxis(delta.RightStickX);
                filteredState.RightStickY = ScaleAxis(delta.RightStickY);
                filteredState.LeftTrigger = ScaleAxis(delta.LeftTrigger);
                filteredState.RightTrigger = ScaleAxis(delta.RightTrigger);
                // Each loop is bounded by filteredState's array length, so the delta and current
                // arrays must be at least as long.
                for (int i = 0; i < filteredState.SliderValues.Length; i++) {
                    filteredState.SliderValues[i] = ScaleAxis(delta.SliderValues[i]);
                }
                for (int i = 0; i < filteredState.ButtonMasks.Length; i++) {
                    filteredState.ButtonMasks[i] = ScaleAxis(delta.ButtonMasks[i]);
                }
                // Button states are copied from the current raw state, not from the delta, and are
                // not scaled.
                for (int i = 0; i < filteredState.ButtonStates.Length; i++) {
                    filteredState.ButtonStates[i] = current.ButtonStates[i];
                }
                filteredState.TouchX = ScaleAxis(delta.TouchX);
                filteredState.TouchY = ScaleAxis(delta.TouchY);
                filteredState.LeftStickX = ScaleAxis(delta.LeftStickX);
                filteredState.AccelerationZ = ScaleAxis(delta.AccelerationZ);
                filteredState.AngularVelocityY = ScaleAxis(delta.AngularVelocityY);
                filteredState.AngularVelocityZ = ScaleAxis(delta.AngularVelocityZ);
                for (int i = 0; i < filteredState.HatValues.Length; i++) {
                    filteredState.HatValues[i] = ScaleAxis(delta.HatValues[i]);
                }
                filteredState.GravityX = ScaleAxis(delta.GravityX);
                filteredState.GravityY = ScaleAxis(delta.GravityY);
                filteredState.GravityZ = ScaleAxis(delta.GravityZ);
                filteredState.AngularVelocityX = ScaleAxis(delta.AngularVelocityX);
                filteredState.AccelerationX = ScaleAxis(delta.AccelerationX);
                filteredState.AccelerationY = ScaleAxis(delta.AccelerationY);
                for (int i = 0; i < filteredState.TriggerValues.Length; i++) {
                    filteredState.TriggerValues[i] = ScaleAxis(delta.TriggerValues[i]);
                }
                filteredState.MagnetometerX = ScaleAxis(delta.MagnetometerX);
                filteredState.MagnetometerY = ScaleAxis(delta.MagnetometerY);
                filteredState.OrientationX = ScaleAxis(delta.OrientationX);
                filteredState.OrientationY = ScaleAxis(delta.OrientationY);
                filteredState.OrientationZ = ScaleAxis(delta.OrientationZ);
                filteredState.OrientationW = ScaleAxis(delta.OrientationW);
                for (int i = 0; i < filteredState.ExtraAxisValues.Length; i++) {
                    filteredState.ExtraAxisValues[i] = ScaleAxis(delta.ExtraAxisValues[i]);
                }
                // A fresh sample skips the timeout check, so the output is never cleared in the
                // same call that filled it.
                return;
            }
            // Clears the output once eventTimeout has passed since the last sample. For example,
            // with a last sample at 2.0 and a timeout of 0.5, Update2(2.5) resets the output, but
            // Update2(2.4) leaves it unchanged.
            if (time >= sampleBuffer.LastSampleTime + eventTimeout) {
                filteredState.Reset();
            }
        }
        /// <summary>
        /// Copies buffer contents through each object's own CopyFrom, so this object keeps its own
        /// buffer instances.
        /// </summary>
        public void CopyFrom(PendingInputEvent source) {
            filteredState.CopyFrom(source.filteredState);
            sampleBuffer.CopyFrom(source.sampleBuffer);
            axisMinimum = source.axisMinimum;
            axisMaximum = source.axisMaximum;
            axisZero = source.axisZero;
            eventTimeout = source.eventTimeout;
        }
        /// <summary>
        /// Passes the value, the configured minimum and maximum, and the target bounds -65535 and
        /// 65535 to MathTools.ValueInNewRange.
        /// </summary>
        private int ScaleAxis(int value) {
            return MathTools.ValueInNewRange(value, axisMinimum, axisMaximum, -65535, 65535);
        }
    }
    private partial class InputDeltaTracker {
        private float lastSampleTime;
        /// <summary>
        /// Holds the buffer passed to the constructor by reference, so changes the caller makes to
        /// that buffer show up through Current.
        /// </summary>
        private ButtonStateBuffer currentState;
        private ButtonStateBuffer previousState;
        /// <summary>
        /// Previous exposes this buffer, not previousState.
        /// </summary>
        private ButtonStateBuffer deltaState;
        /// <summary>
        /// HasSample reports this flag. Update2 reads it right after ComputeDelta to decide between
        /// rescaling and the timeout check.
        /// </summary>
        private bool hasPendingDelta;
        private float lastStep;
        public ButtonStateBuffer Current {
            get {
                return currentState;
            }
        }
        public ButtonStateBuffer Previous {
            get {
                return deltaState;
            }
        }
        public bool HasSample {
            get {
                return hasPendingDelta;
            }
        }
        /// <summary>
        /// Returns lastStep, not lastSampleTime. PendingInputEvent adds eventTimeout to this value
        /// for its reset test.
        /// </summary>
        public float LastSampleTime {
            get {
                return lastStep;
            }
        }
        /// <summary>
        /// Only currentState is shared with the caller. The previous and delta buffers are new and
        /// belong to this tracker.
        /// </summary>
        public InputDeltaTracker(ButtonStateBuffer sourceState) {
            currentState = sourceState;
            previousState = new ButtonStateBuffer();
            deltaState = new ButtonStateBuffer();
        }
    }
}
