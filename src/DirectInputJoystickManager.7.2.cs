/*
 * Turns raw device readings into calibrated values and writes them into a Rewired low-level input
 * event. AxisProcessor watches a shared EventBuffer through a StateDelta. On each Update2 call, if
 * the delta reports a pending change, it rescales the axis fields of the delta's earlier snapshot
 * into -65535..65535 and copies button flags from the current snapshot. If nothing is pending and
 * the timeout has passed, it clears its output instead. WriteEventBuffer stores a buffer's
 * timestamp, packed button bits, normalized axis floats and two hat ints into the event's
 * unmanaged memory. Each value's slot is fixed by the order in which it is written, so reordering
 * moves values between slots.
 */
using System;

using Rewired;
using Rewired.Utils;

using UnityEngine;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickSource {
    private partial class DeviceDataSource : System.IDisposable {
        public partial class ButtonStateStore {
            public static unsafe void WriteEventBuffer(EventBuffer buffer, double timestamp, Rewired.LowLevelInputEvent inputEvent) {
                // The buffer's arrays are read into locals once; the fixed-count loops below index
                // them directly.
                var buttonWords = buffer.ButtonWords;
                var axisGroupB = buffer.AxisGroupB;
                var axisGroupC = buffer.AxisGroupC;
                var secondaryAxisValues = buffer.SecondaryAxisValues;
                var axisPairs = buffer.AxisPairs;
                *(double*)((IntPtr)inputEvent._buffer + 4) = timestamp;
                // bits gathers one word of button flags, bitIndex is the next bit inside it, and
                // wordIndex is the next int slot after byteIndex_buttonsStart.
                int bits = 0, bitIndex = 0, wordIndex = 0;
                for(int i = 0; i < ButtonEventCapacity; i++) {
                    if(buffer.ButtonStates[i]) {
                        bits |= 1 << bitIndex;
                        }
                    bitIndex++;
                    // A word is stored once bitIndex reaches AxisEventCapacity. For example, if
                    // that value were 32, buttons 0..31 would fill word 0 and button 32 would
                    // start word 1 at bit 0.
                    if(bitIndex == AxisEventCapacity) {
                        ((int*)((byte*)(IntPtr)inputEvent._buffer + inputEvent.byteIndex_buttonsStart))[wordIndex] = bits;
                        bitIndex = 0;
                        bits = 0;
                        wordIndex++;
                        }
                    }
                // Axis floats are written back to back, 4 bytes apart, from byteIndex_axesStart,
                // each passed through NormalizeAxis. The order is: two AxisGroupB, Axis01–09, two
                // AxisGroupC, Axis10–15, two SecondaryAxisValues, Axis16–18, two AxisPairs,
                // Axis19–21, then Axis1, Axis2, Axis24. That is 32 floats, so the event's axis
                // area must hold that many.
                float* axisPtr = (float*)((byte*)(IntPtr)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                // Only the first two entries of each grouped array are written, whatever the
                // array's Length.
                for(int i = 0; i < 2; i++) {
                    *axisPtr = NormalizeAxis(axisGroupB[i]);
                    axisPtr = (float*)((IntPtr)axisPtr + 4);
                    }
                *axisPtr = NormalizeAxis(buffer.Axis01);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis02);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis03);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis04);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis05);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis06);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis07);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis08);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis09);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                for(int i = 0; i < 2; i++) {
                    *axisPtr = NormalizeAxis(axisGroupC[i]);
                    axisPtr = (float*)((IntPtr)axisPtr + 4);
                    }
                *axisPtr = NormalizeAxis(buffer.Axis10);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis11);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis12);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis13);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis14);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis15);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                for(int i = 0; i < 2; i++) {
                    *axisPtr = NormalizeAxis(secondaryAxisValues[i]);
                    axisPtr = (float*)((IntPtr)axisPtr + 4);
                    }
                *axisPtr = NormalizeAxis(buffer.Axis16);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis17);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis18);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                for(int i = 0; i < 2; i++) {
                    *axisPtr = NormalizeAxis(axisPairs[i]);
                    axisPtr = (float*)((IntPtr)axisPtr + 4);
                    }
                *axisPtr = NormalizeAxis(buffer.Axis19);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis20);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis21);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis1);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis2);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                *axisPtr = NormalizeAxis(buffer.Axis24);
                axisPtr = (float*)((IntPtr)axisPtr + 4);
                // The hat slots receive the first two ButtonWords as plain ints, with no
                // NormalizeAxis step, unlike the axes.
                int* hatPtr = (int*)((byte*)(IntPtr)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) {
                    *hatPtr = buttonWords[i];
                    hatPtr = (int*)((IntPtr)hatPtr + 4);
                    }
                }

            }
        }

    // Axis Calibration
    private class AxisProcessor {
        /// <summary>
        /// This processor's own calibrated output, a new buffer separate from the watched input.
        /// </summary>
        private EventBuffer deviceState;
        /// <summary>
        /// Wraps the input buffer and reports whether a change is pending and when the next event
        /// is expected.
        /// </summary>
        private StateDelta stateQueue;

        /// <summary>
        /// The raw calibration range used by RemapAxisValue; copies carry all three values along.
        /// </summary>
        private int axisMinimum, axisMaximum, axisCenter;
        /// <summary>
        /// How long after NextEventTime, in the units of currentTime, an idle processor waits
        /// before clearing its output.
        /// </summary>
        private float eventTimeout;

        public EventBuffer State {
            get { return this.deviceState; }
            }

        /// <summary>
        /// Returns null when either the template or the new input buffer is null. Otherwise it
        /// returns a processor bound to state, with the template's calibration and copied state.
        /// </summary>
        public static AxisProcessor Create(AxisProcessor source, EventBuffer state) {
            if(source == null || state == null) {
                return null;
                }
            return new AxisProcessor(source, state);
            }
        /// <summary>
        /// The chained constructor stores the range first. Then the given state object itself, not
        /// a copy, becomes the StateDelta's current snapshot, and a fresh output buffer is created.
        /// </summary>
        public AxisProcessor(EventBuffer state, int axisMin, int axisMax, int axisZero, float eventTimeout)
            : this(axisMin, axisMax, axisZero, eventTimeout) {
            this.stateQueue = new StateDelta(state);
            this.deviceState = new EventBuffer();
            }

        /// <summary>
        /// First builds fresh buffers from source's range, then CopyFrom overwrites them with
        /// source's output and delta contents.
        /// </summary>
        private AxisProcessor(AxisProcessor source, EventBuffer state)
            : this(state, source.axisMinimum, source.axisMaximum, source.axisCenter, source.eventTimeout) {
            CopyFrom(source);
            }
        private AxisProcessor(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMinimum = axisMin;
            this.axisMaximum = axisMax;
            this.axisCenter = axisZero;
            this.eventTimeout = axisTimeout;
            }

        public void Update2(double currentTime) {
            // The delta is updated for currentTime before IsPending is read, so the branch below
            // reacts to this call's comparison.
            this.stateQueue.ComputeDelta(currentTime);
            if(this.stateQueue.IsPending) {
                // Axes come from PreviousState while button flags come from CurrentState, so the
                // output's axes and buttons can stem from different snapshots.
                EventBuffer previous = this.stateQueue.PreviousState, current = this.stateQueue.CurrentState;
                {
                    this.deviceState.Axis1 = RemapAxisValue(previous.Axis1);
                    this.deviceState.Axis2 = RemapAxisValue(previous.Axis2);
                    this.deviceState.Axis24 = RemapAxisValue(previous.Axis24);
                    // ButtonWords get the same range remap as the axes; WriteEventBuffer later
                    // copies them unnormalized into the hat slots.
                    for(int i = 0; i < this.deviceState.ButtonWords.Length; i++) {
                        this.deviceState.ButtonWords[i] = RemapAxisValue(previous.ButtonWords[i]);
                        }
                    // Button flags are copied unchanged, since a bool has no range to remap.
                    for(int i = 0; i < this.deviceState.ButtonStates.Length; i++) {
                        this.deviceState.ButtonStates[i] = current.ButtonStates[i];
                        }
                    this.deviceState.Axis19 = RemapAxisValue(previous.Axis19);
                    this.deviceState.Axis20 = RemapAxisValue(previous.Axis20);
                    this.deviceState.Axis21 = RemapAxisValue(previous.Axis21);
                    this.deviceState.Axis13 = RemapAxisValue(previous.Axis13);
                    this.deviceState.Axis14 = RemapAxisValue(previous.Axis14);
                    this.deviceState.Axis15 = RemapAxisValue(previous.Axis15);
                    for(int i = 0; i < this.deviceState.SecondaryAxisValues.Length; i++) {
                        this.deviceState.SecondaryAxisValues[i] = RemapAxisValue(previous.SecondaryAxisValues[i]);
                        }
                    this.deviceState.Axis16 = RemapAxisValue(previous.Axis16);
                    this.deviceState.Axis17 = RemapAxisValue(previous.Axis17);
                    this.deviceState.Axis18 = RemapAxisValue(previous.Axis18);
                    this.deviceState.Axis07 = RemapAxisValue(previous.Axis07);
                    this.deviceState.Axis08 = RemapAxisValue(previous.Axis08);
                    this.deviceState.Axis09 = RemapAxisValue(previous.Axis09);
                    for(int i = 0; i < this.deviceState.AxisPairs.Length; i++) {
                        this.deviceState.AxisPairs[i] = RemapAxisValue(previous.AxisPairs[i]);
                        }
                    this.deviceState.Axis01 = RemapAxisValue(previous.Axis01);
                    this.deviceState.Axis02 = RemapAxisValue(previous.Axis02);
                    this.deviceState.Axis03 = RemapAxisValue(previous.Axis03);
                    this.deviceState.Axis04 = RemapAxisValue(previous.Axis04);
                    this.deviceState.Axis05 = RemapAxisValue(previous.Axis05);
                    this.deviceState.Axis06 = RemapAxisValue(previous.Axis06);
                    for(int i = 0; i < this.deviceState.AxisGroupB.Length; i++) {
                        this.deviceState.AxisGroupB[i] = RemapAxisValue(previous.AxisGroupB[i]);
                        }
                    this.deviceState.Axis10 = RemapAxisValue(previous.Axis10);
                    this.deviceState.Axis11 = RemapAxisValue(previous.Axis11);
                    this.deviceState.Axis12 = RemapAxisValue(previous.Axis12);

                    for(int i = 0; i < this.deviceState.AxisGroupC.Length; i++) {
                        this.deviceState.AxisGroupC[i] = RemapAxisValue(previous.AxisGroupC[i]);
                        }
                    }
                } else if(currentTime >= this.stateQueue.NextEventTime + this.eventTimeout) {
                // With no pending change and currentTime at or beyond NextEventTime +
                // eventTimeout, the output is cleared. For example, with NextEventTime 10.0 and a
                // timeout of 0.5, the reset happens from 10.5 onward; before that, the last output
                // stays as it was.
                this.deviceState.Reset();
                }
            }

        /// <summary>
        /// Calls CopyFrom on this processor's existing buffers instead of reassigning references,
        /// then copies the calibration fields directly.
        /// </summary>
        public void CopyFrom(AxisProcessor other) {
            this.deviceState.CopyFrom(other.deviceState);
            this.stateQueue.CopyFrom(other.stateQueue);
            this.axisMinimum = other.axisMinimum;
            this.axisMaximum = other.axisMaximum;
            this.axisCenter = other.axisCenter;
            this.eventTimeout = other.eventTimeout;
            }

        private int RemapAxisValue(int value) {
            // Rescales from axisMinimum..axisMaximum onto -65535..65535. With a range of 0..65535,
            // raw 0 becomes -65535 and raw 65535 stays 65535.
            return MathTools.ValueInNewRange(value, this.axisMinimum, this.axisMaximum, -65535, 65535);
            }
        }

    private partial class StateDelta {
        private double lastValue;
        /// <summary>
        /// The caller's live buffer, held by reference; the next two buffers are created by this
        /// delta.
        /// </summary>
        private EventBuffer currentBuffer;
        private EventBuffer previousBuffer;
        private EventBuffer pendingBuffer;
        /// <summary>
        /// Set while a change waits to be consumed; read through IsPending.
        /// </summary>
        private bool hasPendingDiff;
        /// <summary>
        /// Returned as NextEventTime, from which AxisProcessor measures its timeout.
        /// </summary>
        private double pendingValue;

        public EventBuffer CurrentState {
            get { return this.currentBuffer; }
            }
        public EventBuffer PreviousState {
            // This returns pendingBuffer rather than previousBuffer, and AxisProcessor reads its
            // axis values from it.
            get { return this.pendingBuffer; }
            }
        public bool IsPending {
            get { return this.hasPendingDiff; }
            }
        public double NextEventTime {
            get { return this.pendingValue; }
            }

        /// <summary>
        /// sourceState becomes the current snapshot by reference, so outside writes to it are
        /// visible here.
        /// </summary>
        public StateDelta(EventBuffer sourceState) {
            this.currentBuffer = sourceState;
            this.previousBuffer = new EventBuffer();
            this.pendingBuffer = new EventBuffer();
            }
        }

    }
