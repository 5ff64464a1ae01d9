/*
 * Turns raw button and axis samples into per-update changes and republishes them scaled to ±65535.
 * JoystickState holds a source sample and a saved baseline. Each ComputeDelta subtracts the
 * baseline from the sample field by field and, when HasPendingInput reports input, records the
 * time and moves the baseline up to the sample. StateInterpolator drives that tracker: Interpolate
 * must call ComputeDelta first, then either writes the rescaled deltas into its output set or
 * clears the output once no change has come for a full interpolation window. CopyFrom lets one
 * interpolator take over another's whole state.
 */
using Rewired.Utils;
using UnityEngine;

///<summary>
///Provides input from your target platform's native input subsystem to Rewired.
///</summary>
internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IInputStateSink
{

    private partial class StateInterpolator
    {
        /// <summary>
        /// Advances the tracker to currentTime and refreshes outputState from it. When nothing
        /// changed, the output keeps its last values until the window runs out, so a change stays
        /// visible for interpolationWindow after it was sampled.
        /// </summary>
        public void Interpolate(float currentTime)
        {
            // Must come first, because IsChanged, Delta and SampleTime below are refreshed only by
            // this call.
            deltaTracker.ComputeDelta(currentTime);

            if (deltaTracker.IsChanged)
            {
                ButtonStateSet delta = deltaTracker.Delta;
                ButtonStateSet current = deltaTracker.CurrentState;

                outputState.xboxGamepadDPadUp = RemapToAxisRange(delta.xboxGamepadDPadUp);
                outputState.xboxGamepadDPadDown = RemapToAxisRange(delta.xboxGamepadDPadDown);
                outputState.xboxGamepadDPadLeft = RemapToAxisRange(delta.xboxGamepadDPadLeft);
                outputState.xboxGamepadDPadRight = RemapToAxisRange(delta.xboxGamepadDPadRight);
                outputState.xboxGamepadStart = RemapToAxisRange(delta.xboxGamepadStart);
                outputState.xboxGamepadBack = RemapToAxisRange(delta.xboxGamepadBack);
                // Each array loop runs to the output array's length and indexes the delta array
                // the same way, so every ButtonStateSet involved needs arrays at least as long as
                // outputState's.
                for (int i = 0; i < outputState.keyboardKeys.Length; i++)
                {
                    outputState.keyboardKeys[i] = RemapToAxisRange(delta.keyboardKeys[i]);
                }
                for (int i = 0; i < outputState.joystickButtons.Length; i++)
                {
                    outputState.joystickButtons[i] = RemapToAxisRange(delta.joystickButtons[i]);
                }
                for (int i = 0; i < outputState.wGamepadConnected.Length; i++)
                {
                    // Connection flags come from the raw sample rather than the delta, because in
                    // the delta they only mark whether the connection changed. They are booleans
                    // and are not rescaled.
                    outputState.wGamepadConnected[i] = current.wGamepadConnected[i];
                }

                // Buttons
                outputState.kbMouseButton0 = RemapToAxisRange(delta.kbMouseButton0);
                outputState.kbMouseButton1 = RemapToAxisRange(delta.kbMouseButton1);
                outputState.kbMouseButton2 = RemapToAxisRange(delta.kbMouseButton2);
                outputState.kbMouseButton3 = RemapToAxisRange(delta.kbMouseButton3);
                outputState.kbMouseButton4 = RemapToAxisRange(delta.kbMouseButton4);
                outputState.kbMouseButton5 = RemapToAxisRange(delta.kbMouseButton5);
                for (int i = 0; i < outputState.wGamepadButtons.Length; i++)
                {
                    outputState.wGamepadButtons[i] = RemapToAxisRange(delta.wGamepadButtons[i]);
                }
                outputState.xboxGamepadGuide = RemapToAxisRange(delta.xboxGamepadGuide);
                outputState.xboxGamepadLeftThumb = RemapToAxisRange(delta.xboxGamepadLeftThumb);
                outputState.xboxGamepadRightThumb = RemapToAxisRange(delta.xboxGamepadRightThumb);
                outputState.xboxGamepadLeftShoulder = RemapToAxisRange(delta.xboxGamepadLeftShoulder);
                outputState.xboxGamepadRightShoulder = RemapToAxisRange(delta.xboxGamepadRightShoulder);
                outputState.xboxGamepadA = RemapToAxisRange(delta.xboxGamepadA);
                for (int i = 0; i < outputState.wGamepadDPads.Length; i++)
                {
                    outputState.wGamepadDPads[i] = RemapToAxisRange(delta.wGamepadDPads[i]);
                }
                outputState.xboxGamepadB = RemapToAxisRange(delta.xboxGamepadB);
                outputState.xboxGamepadX = RemapToAxisRange(delta.xboxGamepadX);
                outputState.xboxGamepadY = RemapToAxisRange(delta.xboxGamepadY);
                outputState.kbMouseButton6 = RemapToAxisRange(delta.kbMouseButton6);

                // Keyboard Wheel Axes
                outputState.mouseWheelTotal = RemapToAxisRange(delta.mouseWheelTotal);
                outputState.mouseWheelTotalX = RemapToAxisRange(delta.mouseWheelTotalX);
                for (int i = 0; i < outputState.wGamepadThumbSticks.Length; i++)
                {
                    outputState.wGamepadThumbSticks[i] = RemapToAxisRange(delta.wGamepadThumbSticks[i]);
                }
            }
            else if (currentTime >= deltaTracker.SampleTime + interpolationWindow)
            {
                // Reached only when nothing changed. SampleTime holds the time of the last change,
                // so with SampleTime 2.0 and interpolationWindow 0.5 the output is kept at 2.3 and
                // cleared from 2.5 on.
                outputState.Clear();
            }
        }

        /// <summary>
        /// Makes this interpolator mirror other. Output and tracker are copied through their own
        /// CopyFrom, and the range, sample count and window settings are taken over so that later
        /// Interpolate calls behave the same.
        /// </summary>
        public void CopyFrom(StateInterpolator other)
        {
            outputState.CopyFrom(other.outputState);
            deltaTracker.CopyFrom(other.deltaTracker);
            minValue = other.minValue;
            maxValue = other.maxValue;
            sampleCount = other.sampleCount;
            interpolationWindow = other.interpolationWindow;
        }

        /// <summary>
        /// Rescales a delta from the configured minValue..maxValue range to -65535..65535 with
        /// Rewired's MathTools, so every output shares one scale whatever the source range.
        /// </summary>
        private int RemapToAxisRange(int value)
        {
            return MathTools.ValueInNewRange(value, minValue, maxValue, -65535, 65535);
        }
    }

    private partial class JoystickState
    {
        /// <summary>
        /// Time of the latest ComputeDelta call, set whether or not input changed.
        /// </summary>
        private float Timestamp;
        /// <summary>
        /// The source state handed to the constructor, read on every ComputeDelta and exposed as
        /// CurrentState.
        /// </summary>
        private ButtonStateSet Sample;
        /// <summary>
        /// Baseline taken from the last sample that counted as a change; deltas are measured
        /// against it.
        /// </summary>
        private ButtonStateSet Previous;
        /// <summary>
        /// Per-field result of Sample minus Previous, exposed as Delta.
        /// </summary>
        private ButtonStateSet Current;
        private bool hasChanged;
        /// <summary>
        /// Time of the last ComputeDelta that found input. Unlike Timestamp, it is left alone on
        /// calls with no change.
        /// </summary>
        private float sampleTime;

        public ButtonStateSet CurrentState
        {
            get { return Sample; }
        }

        public ButtonStateSet Delta
        {
            get { return Current; }
        }

        public bool IsChanged
        {
            get { return hasChanged; }
        }

        public float SampleTime
        {
            get { return sampleTime; }
        }

        /// <summary>
        /// Previous starts as a fresh set, so the first ComputeDelta measures the sample against
        /// that fresh set's values.
        /// </summary>
        public JoystickState(ButtonStateSet sourceState)
        {
            this.Sample = sourceState;
            this.Previous = new ButtonStateSet();
            this.Current = new ButtonStateSet();
        }

        public void ComputeDelta(float currentTime)
        {
            Timestamp = currentTime;

            // Each numeric field becomes Sample minus Previous. A button going from 0 to 1 gives
            // 1, one going from 1 to 0 gives -1, and an unchanged one gives 0.
            Current.xboxGamepadDPadUp = Sample.xboxGamepadDPadUp - Previous.xboxGamepadDPadUp;
            Current.xboxGamepadDPadDown = Sample.xboxGamepadDPadDown - Previous.xboxGamepadDPadDown;
            Current.xboxGamepadDPadLeft = Sample.xboxGamepadDPadLeft - Previous.xboxGamepadDPadLeft;
            Current.xboxGamepadDPadRight = Sample.xboxGamepadDPadRight - Previous.xboxGamepadDPadRight;
            Current.xboxGamepadStart = Sample.xboxGamepadStart - Previous.xboxGamepadStart;
            Current.xboxGamepadBack = Sample.xboxGamepadBack - Previous.xboxGamepadBack;
            // These loops run to the sample's array lengths, so Current and Previous need arrays
            // at least that long.
            for (int i = 0; i < Sample.keyboardKeys.Length; i++)
            {
                Current.keyboardKeys[i] = Sample.keyboardKeys[i] - Previous.keyboardKeys[i];
            }
            for (int i = 0; i < Sample.joystickButtons.Length; i++)
            {
                Current.joystickButtons[i] = Sample.joystickButtons[i] - Previous.joystickButtons[i];
            }
            for (int i = 0; i < Sample.wGamepadConnected.Length; i++)
            {
                // For connection flags the delta is true when the flag differs from the baseline,
                // not a difference of values.
                Current.wGamepadConnected[i] = !(Sample.wGamepadConnected[i] == Previous.wGamepadConnected[i]);
            }

            // Buttons
            Current.kbMouseButton0 = Sample.kbMouseButton0 - Previous.kbMouseButton0;
            Current.kbMouseButton1 = Sample.kbMouseButton1 - Previous.kbMouseButton1;
            Current.kbMouseButton2 = Sample.kbMouseButton2 - Previous.kbMouseButton2;
            Current.kbMouseButton3 = Sample.kbMouseButton3 - Previous.kbMouseButton3;
            Current.kbMouseButton4 = Sample.kbMouseButton4 - Previous.kbMouseButton4;
            Current.kbMouseButton5 = Sample.kbMouseButton5 - Previous.kbMouseButton5;
            for (int i = 0; i < Sample.wGamepadButtons.Length; i++)
            {
                Current.wGamepadButtons[i] = Sample.wGamepadButtons[i] - Previous.wGamepadButtons[i];
            }
            Current.xboxGamepadGuide = Sample.xboxGamepadGuide - Previous.xboxGamepadGuide;
            Current.xboxGamepadLeftThumb = Sample.xboxGamepadLeftThumb - Previous.xboxGamepadLeftThumb;
            Current.xboxGamepadRightThumb = Sample.xboxGamepadRightThumb - Previous.xboxGamepadRightThumb;
            Current.xboxGamepadLeftShoulder = Sample.xboxGamepadLeftShoulder - Previous.xboxGamepadLeftShoulder;
            Current.xboxGamepadRightShoulder = Sample.xboxGamepadRightShoulder - Previous.xboxGamepadRightShoulder;
            Current.xboxGamepadA = Sample.xboxGamepadA - Previous.xboxGamepadA;
            for (int i = 0; i < Sample.wGamepadDPads.Length; i++)
            {
                Current.wGamepadDPads[i] = Sample.wGamepadDPads[i] - Previous.wGamepadDPads[i];
            }
            Current.xboxGamepadB = Sample.xboxGamepadB - Previous.xboxGamepadB;
            Current.xboxGamepadX = Sample.xboxGamepadX - Previous.xboxGamepadX;
            Current.xboxGamepadY = Sample.xboxGamepadY - Previous.xboxGamepadY;
            Current.kbMouseButton6 = Sample.kbMouseButton6 - Previous.kbMouseButton6;

            // Keyboard Wheel Axes
            Current.mouseWheelTotal = Sample.mouseWheelTotal - Previous.mouseWheelTotal;
            Current.mouseWheelTotalX = Sample.mouseWheelTotalX - Previous.mouseWheelTotalX;
            for (int i = 0; i < Sample.wGamepadThumbSticks.Length; i++)
            {
                Current.wGamepadThumbSticks[i] = Sample.wGamepadThumbSticks[i] - Previous.wGamepadThumbSticks[i];
            }

            // HasPendingInput decides whether this call counts as a change. On false, the baseline
            // and sampleTime stay put, so the next call is still measured against the last changed
            // sample.
            hasChanged = HasPendingInput();
            if (!hasChanged) return;

            // Only on a change does the baseline move up to the sample, so the next delta covers
            // just what happens after this point.
            sampleTime = currentTime;

            // Save a copy of the source state
            Previous.CopyFrom(Sample);
        }
    }
}
