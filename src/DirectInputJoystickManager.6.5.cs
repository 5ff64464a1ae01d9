/*
 * Rescales a joystick's integer axis readings and writes them into the unmanaged buffer of a
 * LowLevelInputEvent. StateDelta wraps a live InputEventStore, keeping that same object as
 * LatestState and exposing a separate NextState plus timing values. On each tick,
 * AxisRemapper.Update2 first advances its StateDelta, then either resets its own output store
 * after a timeout or rescales every NextState axis into that store. WriteToEventBuffer serializes
 * a store into an event buffer in a fixed layout: a timestamp, 128 buttons packed into four ints,
 * 32 normalized floats, and two hat ints.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager {

    private partial class ButtonEventBuffer : IDisposable {

        public partial class ControllerState {

            /// <summary>
            /// Every write goes through raw pointers at offsets taken from inputEvent, with no
            /// bounds checks, so the event's buffer must already be large enough for the timestamp,
            /// four button words, 32 floats and two hat ints. The caller must also keep that buffer
            /// alive for the duration of the call.
            /// </summary>
            public static unsafe void WriteToEventBuffer(InputEventStore store, double timestamp, LowLevelInputEvent inputEvent) {
                // The store's arrays are read into locals once so the long write sequence below
                // indexes them directly.
                int[] buttonWords = store.ButtonWords;
                int[] dpadAxes = store.DpadAxes;
                int[] sampleValues = store.SampleValues;
                int[] stickAxes = store.StickAxes;
                int[] hatValues = store.HatValues;

                // The timestamp is stored as an 8-byte double starting at byte 4 of the buffer.
                byte* buffer = (byte*)((IntPtr)inputEvent._buffer).ToPointer();
                *(double*)(buffer + 4) = timestamp;

                // Buttons are packed 32 to a word
                int* buttons = (int*)(buffer + inputEvent.byteIndex_buttonsStart);
                // Bits build up in a local and are flushed to memory only when 32 have been
                // collected. For example, ButtonStates[33] lands in word 1 as bit 1. Because 128
                // is an exact multiple of 32, exactly four words are written and none are left
                // partial; a count that was not a multiple of 32 would drop the trailing bits.
                int bits = 0;
                int wordIndex = 0;
                int bitIndex = 0;
                for (int i = 0; i < 128; i++) {
                    if (store.ButtonStates[i]) {
                        // Bit 31 sets the sign bit of the int, so a word with the last button
                        // pressed reads as negative.
                        bits |= 1 << bitIndex;
                    }
                    bitIndex++;
                    if (bitIndex == 32) {
                        buttons[wordIndex] = bits;
                        bitIndex = 0;
                        bits = 0;
                        wordIndex++;
                    }
                }

                // Exactly 32 floats are written in this fixed sequence: 11, then 13, 19, 21, 24,
                // 26 and 32 after each group. Whatever reads the buffer depends on each axis
                // sitting at this position, so reordering or inserting a line shifts every later
                // axis.
                float* axes = (float*)(buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    *axes++ = NormalizeAxisValue(dpadAxes[i]);
                }
                *axes++ = NormalizeAxisValue(store.Pitch);
                *axes++ = NormalizeAxisValue(store.Roll);
                *axes++ = NormalizeAxisValue(store.SenaryAxisZ);
                *axes++ = NormalizeAxisValue(store.SeptenaryAxisX);
                *axes++ = NormalizeAxisValue(store.SeptenaryAxisY);
                *axes++ = NormalizeAxisValue(store.SeptenaryAxisZ);
                *axes++ = NormalizeAxisValue(store.Clutch);
                *axes++ = NormalizeAxisValue(store.QuinaryAxisY);
                *axes++ = NormalizeAxisValue(store.Handbrake);
                for (int i = 0; i < 2; i++) {
                    *axes++ = NormalizeAxisValue(sampleValues[i]);
                }
                *axes++ = NormalizeAxisValue(store.Gas);
                *axes++ = NormalizeAxisValue(store.OctonaryAxisY);
                *axes++ = NormalizeAxisValue(store.Lift);
                *axes++ = NormalizeAxisValue(store.LeftStickY);
                *axes++ = NormalizeAxisValue(store.RightStickX);
                *axes++ = NormalizeAxisValue(store.RightStickY);
                for (int i = 0; i < 2; i++) {
                    *axes++ = NormalizeAxisValue(stickAxes[i]);
                }
                *axes++ = NormalizeAxisValue(store.NonaryAxisY);
                *axes++ = NormalizeAxisValue(store.NonaryAxisZ);
                *axes++ = NormalizeAxisValue(store.DenaryAxisX);
                for (int i = 0; i < 2; i++) {
                    *axes++ = NormalizeAxisValue(hatValues[i]);
                }
                *axes++ = NormalizeAxisValue(store.Dial);
                *axes++ = NormalizeAxisValue(store.QuaternaryAxisY);
                *axes++ = NormalizeAxisValue(store.Brake);
                *axes++ = NormalizeAxisValue(store.LeftTrigger);
                *axes++ = NormalizeAxisValue(store.PrimaryAxisY);
                *axes++ = NormalizeAxisValue(store.LeftStickX);

                // The two hat slots are copied as raw ints from ButtonWords, without passing
                // through NormalizeAxisValue.
                int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    hats[i] = buttonWords[i];
                }
            }
        }
    }

    /// <summary>
    /// Turns a sampled InputEventStore into a store whose axes are rescaled from the device's own
    /// range into -65535..65535.
    /// </summary>
    private class AxisRemapper {
        /// <summary>
        /// The output store, created fresh for each instance and rewritten by Update2; it is never
        /// the caller's store.
        /// </summary>
        private InputEventStore currentState;
        /// <summary>
        /// Holds a reference to the caller's live store, which it exposes as LatestState.
        /// </summary>
        private StateDelta stateSampler;
        private int axisMinimum;
        private int axisMaximum;
        private int axisCenter;
        /// <summary>
        /// Added to the sampler's SampleInterval to decide when an idle output is reset.
        /// </summary>
        private float eventTimeout;

        /// <summary>
        /// Returns null instead of throwing when either argument is null, so callers must check the
        /// result.
        /// </summary>
        public static AxisRemapper Create(AxisRemapper source, InputEventStore state) {
            if (source == null || state == null) return null;
            return new AxisRemapper(source, state);
        }

        /// <summary>
        /// Constructor chaining sets the four range fields before this body creates the sampler and
        /// the empty output store.
        /// </summary>
        public AxisRemapper(InputEventStore state, int axisMin, int axisMax, int axisZero, float eventTimeout)
            : this(axisMin, axisMax, axisZero, eventTimeout) {
            this.stateSampler = new StateDelta(state);
            this.currentState = new InputEventStore();
        }

        /// <summary>
        /// The chained constructor builds new objects first, then CopyFrom overwrites their
        /// contents and the range fields with the source's values.
        /// </summary>
        private AxisRemapper(AxisRemapper source, InputEventStore state)
            : this(state, source.axisMinimum, source.axisMaximum, source.axisCenter, source.eventTimeout) {
            this.CopyFrom(source);
        }

        // Inits the regualr values but not the states.
        private AxisRemapper(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMinimum = axisMin;
            this.axisMaximum = axisMax;
            this.axisCenter = axisZero;
            this.eventTimeout = axisTimeout;
        }

        /// <summary>
        /// ComputeDelta must run before any state is read, because HasStarted, SampleInterval and
        /// NextState all depend on it.
        /// </summary>
        public void Update2(double time) {
            this.stateSampler.ComputeDelta(time);
            if (!this.stateSampler.HasStarted) {
                // For example, with SampleInterval 0.5 and eventTimeout 2, the output is cleared
                // once time reaches 2.5. Below that, the previous output is left unchanged.
                if (time >= this.stateSampler.SampleInterval + eventTimeout) {
                    this.currentState.Reset();
                }
                return;
            }
            InputEventStore next = this.stateSampler.NextState;
            InputEventStore latest = this.stateSampler.LatestState;
            // Axes are read from NextState, not from the live LatestState.
            this.currentState.LeftTrigger = this.ScaleAxis(next.LeftTrigger);
            this.currentState.PrimaryAxisY = this.ScaleAxis(next.PrimaryAxisY);
            this.currentState.LeftStickX = this.ScaleAxis(next.LeftStickX);
            this.currentState.LeftStickY = this.ScaleAxis(next.LeftStickY);
            this.currentState.RightStickX = this.ScaleAxis(next.RightStickX);
            this.currentState.RightStickY = this.ScaleAxis(next.RightStickY);
            for (int i = 0; i < this.currentState.StickAxes.Length; i++) {
                this.currentState.StickAxes[i] = this.ScaleAxis(next.StickAxes[i]);
            }
            // ButtonWords pass through the same axis rescaling as the analog values.
            for (int j = 0; j < this.currentState.ButtonWords.Length; j++) {
                this.currentState.ButtonWords[j] = this.ScaleAxis(next.ButtonWords[j]);
            }
            // Button states are copied unscaled from the live store rather than from NextState.
            for (int j = 0; j < this.currentState.ButtonStates.Length; j++) {
                this.currentState.ButtonStates[j] = latest.ButtonStates[j];
            }
            this.currentState.Dial = this.ScaleAxis(next.Dial);
            this.currentState.QuaternaryAxisY = this.ScaleAxis(next.QuaternaryAxisY);
            this.currentState.Brake = this.ScaleAxis(next.Brake);
            this.currentState.Clutch = this.ScaleAxis(next.Clutch);
            this.currentState.QuinaryAxisY = this.ScaleAxis(next.QuinaryAxisY);
            this.currentState.Handbrake = this.ScaleAxis(next.Handbrake);
            for (int l = 0; l < this.currentState.HatValues.Length; l++) {
                this.currentState.HatValues[l] = this.ScaleAxis(next.HatValues[l]);
            }
            this.currentState.Pitch = this.ScaleAxis(next.Pitch);
            this.currentState.Roll = this.ScaleAxis(next.Roll);
            this.currentState.SenaryAxisZ = this.ScaleAxis(next.SenaryAxisZ);
            this.currentState.SeptenaryAxisX = this.ScaleAxis(next.SeptenaryAxisX);
            this.currentState.SeptenaryAxisY = this.ScaleAxis(next.SeptenaryAxisY);
            this.currentState.SeptenaryAxisZ = this.ScaleAxis(next.SeptenaryAxisZ);
            for (int k = 0; k < this.currentState.DpadAxes.Length; k++) {
                this.currentState.DpadAxes[k] = this.ScaleAxis(next.DpadAxes[k]);
            }
            this.currentState.Gas = this.ScaleAxis(next.Gas);
            this.currentState.OctonaryAxisY = this.ScaleAxis(next.OctonaryAxisY);
            this.currentState.Lift = this.ScaleAxis(next.Lift);
            this.currentState.NonaryAxisY = this.ScaleAxis(next.NonaryAxisY);
            this.currentState.NonaryAxisZ = this.ScaleAxis(next.NonaryAxisZ);
            this.currentState.DenaryAxisX = this.ScaleAxis(next.DenaryAxisX);
            for (int m = 0; m < this.currentState.SampleValues.Length; m++) {
                this.currentState.SampleValues[m] = this.ScaleAxis(next.SampleValues[m]);
            }
        }

        /// <summary>
        /// Copies contents into this instance's own objects, so the two remappers stay independent
        /// afterwards.
        /// </summary>
        public void CopyFrom(AxisRemapper source) {
            this.currentState.CopyFrom(source.currentState);
            this.stateSampler.CopyFrom(source.stateSampler);
            this.axisMinimum = source.axisMinimum;
            this.axisMaximum = source.axisMaximum;
            this.axisCenter = source.axisCenter;
            this.eventTimeout = source.eventTimeout;
        }

        /// <summary>
        /// The source range is axisMinimum..axisMaximum and the target range is the fixed
        /// -65535..65535 that every rescaled axis shares.
        /// </summary>
        private int ScaleAxis(int v) {
            return MathTools.ValueInNewRange(v, this.axisMinimum, this.axisMaximum, -65535, 65535);
        }
    }

    private partial class StateDelta {
        private double elapsed;
        /// <summary>
        /// The same object passed to the constructor, not a copy, so LatestState always reflects
        /// the caller's latest writes.
        /// </summary>
        private InputEventStore current;
        private InputEventStore previous;
        private InputEventStore delta;
        /// <summary>
        /// Exposed as HasStarted; Update2 skips rescaling while it is false.
        /// </summary>
        private bool hasChange;
        /// <summary>
        /// Exposed as SampleInterval and combined with the remapper's eventTimeout.
        /// </summary>
        private double lastElapsed;

        public InputEventStore LatestState {
            get {
                return this.current;
            }
        }

        public InputEventStore NextState {
            get {
                return this.delta;
            }
        }

        public bool HasStarted {
            get {
                return this.hasChange;
            }
        }

        public double SampleInterval {
            get {
                return this.lastElapsed;
            }
        }

        /// <summary>
        /// Only the current store is shared with the caller; previous and delta are private to this
        /// instance.
        /// </summary>
        public StateDelta(InputEventStore sourceState) {
            this.current = sourceState;
            this.previous = new InputEventStore();
            this.delta = new InputEventStore();
        }
    }
}
