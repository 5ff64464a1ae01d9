/*
 * Turns a raw controller input buffer into a normalized copy, and writes a buffer's values into
 * the raw bytes of a low-level input event. AxisRangeFilter keeps an InputStateDiff that wraps the
 * caller's source buffer, plus its own output buffer. On each Process2 call the diff first
 * computes its delta; then the filter rescales every axis into its output and copies the button
 * states. ControllerReport.WriteReport packs the button bits, the axis floats and the hat ints of
 * a ButtonStateBuffer into the event buffer at the event's own byte offsets. InputStateDiff holds
 * the source reference next to two buffers of its own.
 */
using System;
using Rewired;
using Rewired.Utils;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputManager
{
    #region AxisRangeFilter

    /// <summary>
    /// Rescales axis values from a configured [axisMin, axisMax] range into a symmetric ±65535
    /// range. Its result lives in a separate output buffer, so the caller's source buffer is only
    /// read.
    /// </summary>
    private class AxisRangeFilter
    {
        #region Properties

        /// <summary>
        /// The filtered output, which is rewritten on each Process2 call that has pending data. It
        /// is the same object for the filter's whole lifetime.
        /// </summary>
        public ButtonStateBuffer State
        {
            get
            {
                return this.state;
            }
        }

        #endregion

        /// <summary>
        /// Output buffer owned by this filter, created empty in the public constructor.
        /// </summary>
        private ButtonStateBuffer state;
        /// <summary>
        /// Wraps the caller's source buffer; Process2 reads from its Current and Previous buffers.
        /// </summary>
        private InputStateDiff timedStates;
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// Extra time added to the diff's Timeout before a quiet filter clears its output.
        /// </summary>
        private float eventTimeout;

        #region Static Functions

        /// <summary>
        /// Returns null instead of throwing when either argument is null, so callers must check the
        /// result.
        /// </summary>
        public static AxisRangeFilter Create(AxisRangeFilter source, ButtonStateBuffer state)
        {
            if (source == null || state == null) return null;
            return new AxisRangeFilter(source, state);
        }

        #endregion

        /// <summary>
        /// Chains to the private constructor first, so the range fields are set before the buffers
        /// are built.
        /// </summary>
        public AxisRangeFilter(ButtonStateBuffer state, int axisMin, int axisMax, int axisZero, float eventTimeout)
            : this(axisMin, axisMax, axisZero, eventTimeout)
        {
            this.timedStates = new InputStateDiff(state);
            this.state = new ButtonStateBuffer();
        }

        /// <summary>
        /// The chained constructor builds fresh buffers around the new state, and CopyFrom then
        /// carries over the contents of source. CopyFrom needs those buffers to exist already.
        /// </summary>
        private AxisRangeFilter(AxisRangeFilter source, ButtonStateBuffer state)
            : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout)
        {
            this.CopyFrom(source);
        }

        private AxisRangeFilter(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.eventTimeout = axisTimeout;
        }

        /// <summary>
        /// Must run once per update with a current time that never goes backwards, because the
        /// timeout test compares it against a stored time.
        /// </summary>
        public void Process2(double currentTime)
        {
            // The delta has to be computed before HasPendingData, Current or Previous are read,
            // because all three reflect this call.
            this.timedStates.ComputeDelta(currentTime);

            if (!this.timedStates.HasPendingData)
            {
                // With no new data, the output is kept until eventTimeout has passed since the
                // diff's Timeout. For example, with Timeout 10.0 and eventTimeout 0.5, a call at
                // 10.4 keeps the values and a call at 10.5 resets them.
                if (currentTime >= this.timedStates.Timeout + this.eventTimeout)
                {
                    // Timed out - reset
                    this.state.Reset();
                }
                return;
            }

            // Buttons are read from Current, but every axis below is read from Previous.
            ButtonStateBuffer current = this.timedStates.Current;
            ButtonStateBuffer previous = this.timedStates.Previous;
            // Check each element in the state for changes and update
            for (int i = 0; i < this.state.TriggerAxes.Length; i++)
            {
                // Every loop is bounded by the output array's length, so the Previous and Current
                // arrays must be at least as long.
                this.state.TriggerAxes[i] = this.NormalizeAxis(previous.TriggerAxes[i]);
            }
            for (int i = 0; i < this.state.HatValues.Length; i++)
            {
                this.state.HatValues[i] = this.NormalizeAxis(previous.HatValues[i]);
            }
            // Button states are copied as they are; only integer axis values go through
            // NormalizeAxis.
            for (int i = 0; i < this.state.ButtonStates.Length; i++)
            {
                this.state.ButtonStates[i] = current.ButtonStates[i];
            }
            // The order of these single-axis assignments does not matter, because each output
            // field depends on just one input field.
            this.state.AxisMisc2 = this.NormalizeAxis(previous.AxisMisc2);
            this.state.AxisMisc3 = this.NormalizeAxis(previous.AxisMisc3);
            this.state.AxisMisc4 = this.NormalizeAxis(previous.AxisMisc4);
            this.state.AxisMisc5 = this.NormalizeAxis(previous.AxisMisc5);
            this.state.AxisMisc6 = this.NormalizeAxis(previous.AxisMisc6);
            this.state.AxisMisc7 = this.NormalizeAxis(previous.AxisMisc7);
            for (int i = 0; i < this.state.SliderAxes.Length; i++)
            {
                this.state.SliderAxes[i] = this.NormalizeAxis(previous.SliderAxes[i]);
            }
            this.state.AxisMisc8 = this.NormalizeAxis(previous.AxisMisc8);
            this.state.AxisMisc9 = this.NormalizeAxis(previous.AxisMisc9);
            this.state.AxisMisc10 = this.NormalizeAxis(previous.AxisMisc10);
            this.state.AxisMisc11 = this.NormalizeAxis(previous.AxisMisc11);
            this.state.AxisMisc12 = this.NormalizeAxis(previous.AxisMisc12);
            this.state.AxisMisc13 = this.NormalizeAxis(previous.AxisMisc13);
            for (int i = 0; i < this.state.LeftStickAxes.Length; i++)
            {
                this.state.LeftStickAxes[i] = this.NormalizeAxis(previous.LeftStickAxes[i]);
            }
            this.state.AxisMisc14 = this.NormalizeAxis(previous.AxisMisc14);
            this.state.AxisMisc15 = this.NormalizeAxis(previous.AxisMisc15);
            this.state.AxisMisc16 = this.NormalizeAxis(previous.AxisMisc16);
            this.state.AxisLeftTrigger = this.NormalizeAxis(previous.AxisLeftTrigger);
            this.state.AxisLeftStickY = this.NormalizeAxis(previous.AxisLeftStickY);
            this.state.AxisRightStickX = this.NormalizeAxis(previous.AxisRightStickX);
            this.state.AxisDpadX = this.NormalizeAxis(previous.AxisDpadX);
            this.state.AxisDpadY = this.NormalizeAxis(previous.AxisDpadY);
            this.state.AxisMisc1 = this.NormalizeAxis(previous.AxisMisc1);
            for (int i = 0; i < this.state.RightStickAxes.Length; i++)
            {
                this.state.RightStickAxes[i] = this.NormalizeAxis(previous.RightStickAxes[i]);
            }
            this.state.AxisMisc17 = this.NormalizeAxis(previous.AxisMisc17);
            this.state.AxisMisc18 = this.NormalizeAxis(previous.AxisMisc18);
            this.state.AxisMisc19 = this.NormalizeAxis(previous.AxisMisc19);
        }

        /// <summary>
        /// Calls CopyFrom on the output buffer and on the diff rather than swapping references, so
        /// this filter keeps its own buffer objects.
        /// </summary>
        public void CopyFrom(AxisRangeFilter source)
        {
            this.state.CopyFrom(source.state);
            this.timedStates.CopyFrom(source.timedStates);
            this.axisMin = source.axisMin;
            this.axisMax = source.axisMax;
            this.axisZero = source.axisZero;
            this.eventTimeout = source.eventTimeout;
        }

        /// <summary>
        /// Passes the configured input bounds and the fixed target range of -65535 to 65535 to
        /// MathTools.ValueInNewRange.
        /// </summary>
        private int NormalizeAxis(int value)
        {
            return MathTools.ValueInNewRange(value, this.axisMin, this.axisMax, -65535, 65535);
        }
    }

    #endregion

    #region DeviceInputSource

    private partial class DeviceInputSource : IDisposable
    {
        public partial class ControllerReport
        {
            #region Static Functions

            /// <summary>
            /// Writes through raw pointers into inputEvent._buffer, so the buffer must be large
            /// enough for every offset used here. The timestamp is stored as a double at byte 4,
            /// and each source array must have at least two elements.
            /// </summary>
            public static unsafe void WriteReport(ButtonStateBuffer source, double timestamp, LowLevelInputEvent inputEvent)
            {
                int[] hats = source.HatValues;
                int[] leftStick = source.LeftStickAxes;
                int[] rightStick = source.RightStickAxes;
                int[] triggers = source.TriggerAxes;
                int[] sliders = source.SliderAxes;

                *(double*)((byte*)((IntPtr)inputEvent._buffer) + 4) = timestamp;

                // buttonVals
                int bits = 0;
                // Button i ends up in int number i / MaxAxisCount, at bit i % MaxAxisCount,
                // counting from byteIndex_buttonsStart.
                int intIndex = 0;
                int bitIndex = 0;
                for (int i = 0; i < EventBufferSize; i++)
                {
                    if (source.ButtonStates[i]) bits |= 1 << bitIndex;
                    // An int is written out only when its group of MaxAxisCount bits fills, and
                    // then the bit accumulator starts again for the next int.
                    if (++bitIndex == MaxAxisCount)
                    {
                        (*(int*)((byte*)((IntPtr)inputEvent._buffer) + inputEvent.byteIndex_buttonsStart + intIndex * sizeof(int))) = bits;
                        bitIndex = 0;
                        bits = 0;
                        intIndex++;
                    }
                }

                // axisVals
                float* axisPtr = (float*)((byte*)((IntPtr)inputEvent._buffer) + inputEvent.byteIndex_axesStart);
                // 32 floats are written one after another from byteIndex_axesStart. The order of
                // writes fixes which slot holds which axis, so reordering them moves values into
                // other slots.
                for (int i = 0; i < 2; i++)
                {
                    (*axisPtr) = NormalizeAxis(leftStick[i]);
                    axisPtr++;
                }
                (*axisPtr) = NormalizeAxis(source.AxisMisc8);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc9);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc10);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc11);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc12);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc13);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc5);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc6);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc7);
                axisPtr++;
                // The right stick fills the two slots after the left stick's pair and the nine
                // single axes.
                for (int i = 0; i < 2; i++)
                {
                    (*axisPtr) = NormalizeAxis(rightStick[i]);
                    axisPtr++;
                }
                (*axisPtr) = NormalizeAxis(source.AxisMisc14);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc15);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc16);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisDpadX);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisDpadY);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc1);
                axisPtr++;
                // The triggers come after the D-pad pair and AxisMisc1.
                for (int i = 0; i < 2; i++)
                {
                    (*axisPtr) = NormalizeAxis(triggers[i]);
                    axisPtr++;
                }
                (*axisPtr) = NormalizeAxis(source.AxisMisc17);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc18);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc19);
                axisPtr++;
                // The sliders are followed by the last six single axes, which end the axis block.
                for (int i = 0; i < 2; i++)
                {
                    (*axisPtr) = NormalizeAxis(sliders[i]);
                    axisPtr++;
                }
                (*axisPtr) = NormalizeAxis(source.AxisMisc2);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc3);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisMisc4);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisLeftTrigger);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisLeftStickY);
                axisPtr++;
                (*axisPtr) = NormalizeAxis(source.AxisRightStickX);
                axisPtr++;

                // hatVals
                int* hatPtr = (int*)((byte*)((IntPtr)inputEvent._buffer) + inputEvent.byteIndex_hatsStart);
                // Only the first two hat values are written, as raw ints with no normalization.
                for (int i = 0; i < 2; i++)
                {
                    (*hatPtr) = hats[i];
                    hatPtr++;
                }
            }

            #endregion
        }
    }

    #endregion

    #region InputStateDiff

    private partial class InputStateDiff
    {
        /// <summary>
        /// Holds the caller's source buffer together with two buffers of its own that are created
        /// empty.
        /// </summary>
        private double lastTimestamp;
        private ButtonStateBuffer currentState;
        private ButtonStateBuffer previousState;
        private ButtonStateBuffer deltaState;
        /// <summary>
        /// Backs HasPendingData; AxisRangeFilter skips updating its output whenever this is false.
        /// </summary>
        private bool hasChanges;
        /// <summary>
        /// Backs Timeout; AxisRangeFilter adds its eventTimeout to this value to decide when to
        /// reset.
        /// </summary>
        private double changedAt;

        #region Properties

        public ButtonStateBuffer Current
        {
            get
            {
                return this.currentState;
            }
        }

        /// <summary>
        /// Returns deltaState, not previousState, so AxisRangeFilter's axis values come from the
        /// delta buffer.
        /// </summary>
        public ButtonStateBuffer Previous
        {
            get
            {
                return this.deltaState;
            }
        }

        public bool HasPendingData
        {
            get
            {
                return this.hasChanges;
            }
        }

        public double Timeout
        {
            get
            {
                return this.changedAt;
            }
        }
        #endregion
        /// <summary>
        /// Keeps a reference to sourceState instead of copying it, so Current always reflects the
        /// caller's buffer.
        /// </summary>
        public InputStateDiff(ButtonStateBuffer sourceState)
        {
            this.currentState = sourceState;
            this.previousState = new ButtonStateBuffer();
            this.deltaState = new ButtonStateBuffer();
        }
    }

    #endregion
}
