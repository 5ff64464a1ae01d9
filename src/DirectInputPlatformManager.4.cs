/*
 * Turns the elements of one DirectInput joystick's hardware map into axis values and button
 * states, using a snapshot of button flags and hat readings. GetAxisValue and IsButtonPressed both
 * branch on the element's source type. Axis sources go through GetDirectAxisValue, which reads a
 * field of mapContainer.AxisEvents. Button sources index the buttons array, and hat sources go
 * through GetHatAxisValue or IsHatDirectionActive, which treat a hat value as an angle in
 * hundredths of a degree clockwise from up, with negatives meaning centered. Calculated sources
 * feed per-source values into the element's custom calculation and read back its float result.
 */
using UnityEngine;
using Rewired;
using Rewired.Platforms;
using Rewired.Data.Mapping;
using Rewired.Utils.Classes;
using Rewired.Utils.Classes.Data;
using Rewired.Internal;
using Rewired.Interfaces;
using Rewired.Utils;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IControllerInput
{
    private partial class ControllerConnectionArgs : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Returns the element's value, in the range -1 to 1 for button and hat sources. A bad
        /// index, a centered hat, missing calculation data or an unknown source type gives 0 rather
        /// than an error.
        /// </summary>
        private float GetAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hats)
        {
            if (element.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // Axis sources are numbered 1 to 32 so they can be cast to DirectInputAxis. Zero,
                // negative or larger numbers give 0.
                if (element.sourceAxis <= 0)
                {
                    return 0f;
                }
                else if (element.sourceAxis > 32)
                {
                    return 0f;
                }
                float value;
                value = GetDirectAxisValue((DirectInputAxis)element.sourceAxis);
                return value;
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                int buttonIndex;
                buttonIndex = element.sourceButton;
                if (buttonIndex < 0)
                {
                    return 0f;
                }
                else
                {
                    // The index must fall inside both the device's ButtonCount and the fixed cap
                    // of 128, so a map written for a larger device reads 0 instead of going past
                    // the array.
                    if (buttonIndex >= ButtonCount)
                    {
                        return 0f;
                    }
                    if (buttonIndex >= 128)
                    {
                        return 0f;
                    }
                    bool pressed;
                    pressed = buttons[buttonIndex];
                    if (pressed == false)
                    {
                        return 0f;
                    }
                    // A held button drives the axis fully to one side. For example, a button with
                    // Pole.Negative contribution gives -1 while held and 0 when released.
                    if (element.buttonAxisContribution == Pole.Positive)
                    {
                        return 1f;
                    }
                    return -1f;
                }
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int hatIndex;
                hatIndex = element.sourceHat;
                if (hatIndex < 0)
                {
                    return 0f;
                }
                else
                {
                    if (hatIndex >= HatCount)
                    {
                        return 0f;
                    }
                    // Hats are capped at four in the same way buttons are capped at 128.
                    if (hatIndex >= 4)
                    {
                        return 0f;
                    }
                    int hatValue;
                    hatValue = hats[hatIndex];
                    // A negative reading means the hat is centered, so the axis rests at 0.
                    if (hatValue < 0)
                    {
                        return 0f;
                    }
                    float axisValue;
                    // Positive selects the horizontal reading of the hat and Negative the vertical
                    // one (see GetHatAxisValue).
                    if (element.sourceHatDirection == AxisDirection.Positive)
                    {
                        axisValue = GetHatAxisValue(hatValue, AxisDirection.Positive);
                    }
                    else
                    {
                        axisValue = GetHatAxisValue(hatValue, AxisDirection.Negative);
                    }
                    // The range filter runs before inversion. For example, a hat at 27000 (left)
                    // read horizontally gives -1. A Positive range turns that into 0, while a Full
                    // range keeps -1, and invert then makes it 1.
                    switch (element.sourceHatRange)
                    {
                        case AxisRange.Positive: if (axisValue < 0f)
                            {
                                return 0f;
                            } break;
                        case AxisRange.Negative: if (axisValue > 0f)
                            {
                                return 0f;
                            } break;
                    }
                    if (element.invert)
                    {
                        axisValue *= -1f;
                    }
                    return axisValue;
                }
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.CalculatedValue)
            {
                // The calculation must exist and be declared to produce a float, otherwise the
                // axis reads 0.
                if (element.customCalculation == null)
                {
                    return 0f;
                }
                if (element.customCalculation.ResultType != TypeWrapper.DataType.Float)
                {
                    return 0f;
                }
                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData;
                sourceData = element.customCalculationSourceData;
                if (sourceData == null)
                {
                    return 0f;
                }
                int i;
                // Null entries are skipped. Only Axis sources add data here, in sourceData order,
                // and a failed TryGetAxisValue adds nothing, so the calculation can receive fewer
                // values than there are entries.
                for (i = 0; i < sourceData.Length; i++)
                {
                    if (sourceData[i] == null)
                    {
                        continue;
                    }
                    HardwareElementSourceTypeWithHat sourceType;
                    sourceType = sourceData[i].sourceType;
                    switch (sourceType)
                    {
                        case HardwareElementSourceTypeWithHat.Axis: float sourceValue;
                            if (TryGetAxisValue(sourceData[i], out sourceValue))
                            {
                                element.customCalculation.AddData(sourceValue);
                            }
                            break;
                    }
                }
                // If Process fails, or the result turns out not to be a float, the axis reads 0.
                bool processed;
                processed = element.customCalculation.Process();
                if (processed == false)
                {
                    return 0f;
                }
                if (element.customCalculation.Result.type == TypeWrapper.DataType.Float)
                {
                    return (float)element.customCalculation.Result;
                }
                return 0f;
            }
            return 0f;
        }
        /// <summary>
        /// Maps a DirectInput axis to the matching field of the container's axis events, using this
        /// fixed table. Enum values outside the table read 0.
        /// </summary>
        private float GetDirectAxisValue(DirectInputAxis axis)
        {
            float result;
            switch (axis)
            {
                case DirectInputAxis.X: result = mapContainer.AxisEvents.AxisTwentyTwo; break;
                case DirectInputAxis.Y: result = mapContainer.AxisEvents.AxisTwentyThree; break;
                case DirectInputAxis.Z: result = mapContainer.AxisEvents.AxisTwentyFour; break;
                case DirectInputAxis.XRotation: result = mapContainer.AxisEvents.AxisThirteen; break;
                case DirectInputAxis.YRotation: result = mapContainer.AxisEvents.AxisFourteen; break;
                case DirectInputAxis.ZRotation: result = mapContainer.AxisEvents.AxisFifteen; break;
                case DirectInputAxis.Slider0: result = mapContainer.AxisEvents.StickAxesC[0]; break;
                case DirectInputAxis.Slider1: result = mapContainer.AxisEvents.StickAxesC[1]; break;
                case DirectInputAxis.Point0_X: result = mapContainer.AxisEvents.AxisNineteen; break;
                case DirectInputAxis.Point0_Y: result = mapContainer.AxisEvents.AxisTwenty; break;
                case DirectInputAxis.Point1_X: result = mapContainer.AxisEvents.AxisTwentyOne; break;
                case DirectInputAxis.Point1_Y: result = mapContainer.AxisEvents.AxisSeven; break;
                case DirectInputAxis.Point2_X: result = mapContainer.AxisEvents.AxisEight; break;
                case DirectInputAxis.Point2_Y: result = mapContainer.AxisEvents.AxisNine; break;
                case DirectInputAxis.Point3_X: result = mapContainer.AxisEvents.StickAxesD[0]; break;
                case DirectInputAxis.Point3_Y: result = mapContainer.AxisEvents.StickAxesD[1]; break;
                case DirectInputAxis.Point4_X: result = mapContainer.AxisEvents.AxisOne; break;
                case DirectInputAxis.Point4_Y: result = mapContainer.AxisEvents.Accel; break;
                case DirectInputAxis.Point5_X: result = mapContainer.AxisEvents.AxisThree; break;
                case DirectInputAxis.Point5_Y: result = mapContainer.AxisEvents.AxisFour; break;
                case DirectInputAxis.Point6_X: result = mapContainer.AxisEvents.AxisFive; break;
                case DirectInputAxis.Point6_Y: result = mapContainer.AxisEvents.AxisSix; break;
                case DirectInputAxis.Point7_X: result = mapContainer.AxisEvents.ExtraAxes[0]; break;
                case DirectInputAxis.Point7_Y: result = mapContainer.AxisEvents.ExtraAxes[1]; break;
                case DirectInputAxis.Point8_X: result = mapContainer.AxisEvents.AxisTen; break;
                case DirectInputAxis.Point8_Y: result = mapContainer.AxisEvents.AxisEleven; break;
                case DirectInputAxis.Point9_X: result = mapContainer.AxisEvents.AxisTwelve; break;
                case DirectInputAxis.Point9_Y: result = mapContainer.AxisEvents.AxisSixteen; break;
                case DirectInputAxis.Point10_X: result = mapContainer.AxisEvents.AxisSeventeen; break;
                case DirectInputAxis.Point10_Y: result = mapContainer.AxisEvents.AxisEighteen; break;
                case DirectInputAxis.Point11_X: result = mapContainer.AxisEvents.Sliders[0]; break;
                case DirectInputAxis.Point11_Y: result = mapContainer.AxisEvents.Sliders[1]; break;
                default: return 0f;
            }
            return result;
        }
        /// <summary>
        /// Returns whether the element counts as pressed in this snapshot. Button, axis, hat and
        /// calculated sources each have their own test, and any unhandled case returns false.
        /// </summary>
        private bool IsButtonPressed(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats)
        {
            if (element.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // Any listed button being held suppresses this element, and this check runs before
                // the multi-button and single-button tests.
                if (element.ignoreIfButtonsActive)
                {
                    for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++)
                    {
                        if (buttons[element.ignoreIfButtonsActiveButtons[i]])
                        {
                            return false;
                        }
                    }
                }
                // Every required button must be held. For example, with requiredButtons {2, 5},
                // buttons[2] true and buttons[5] false gives false. An empty list also gives false
                // because anyRequired is never set.
                if (element.requireMultipleButtons)
                {
                    bool anyRequired;
                    anyRequired = false;
                    int j;
                    for (j = 0; j < element.requiredButtons.Length; j++)
                    {
                        if (buttons[element.requiredButtons[j]] == false)
                        {
                            return false;
                        }
                        anyRequired = true;
                    }
                    return anyRequired;
                }
                int buttonIndex;
                buttonIndex = element.sourceButton;
                if (buttonIndex < 0)
                {
                    return false;
                }
                else
                {
                    // Same bounds as in GetAxisValue: the index must be below ButtonCount and
                    // below 128.
                    if (buttonIndex >= ButtonCount)
                    {
                        return false;
                    }
                    if (buttonIndex >= 128)
                    {
                        return false;
                    }
                    return buttons[buttonIndex];
                }
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // An axis acts as a button only past the dead zone and on the chosen side.
                if (element.sourceAxis <= 0)
                {
                    return false;
                }
                else if (element.sourceAxis > 32)
                {
                    return false;
                }
                float value;
                value = GetDirectAxisValue((DirectInputAxis)element.sourceAxis);
                // For example, with axisDeadZone 0.2, a value of -0.5 passes here. It is then
                // pressed for a Negative pole and not pressed for a Positive one. A value of
                // exactly 0.2 is not pressed.
                if (MathTools.Abs(value) <= element.axisDeadZone)
                {
                    return false;
                }
                if (element.sourceAxisPole == Pole.Positive)
                {
                    if (value < 0f)
                    {
                        return false;
                    }
                }
                else
                {
                    if (value > 0f)
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int hatIndex;
                hatIndex = element.sourceHat;
                if (hatIndex < 0)
                {
                    return false;
                }
                else
                {
                    if (hatIndex >= HatCount)
                    {
                        return false;
                    }
                    if (hatIndex >= 4)
                    {
                        return false;
                    }
                    // Direction indexes run 0 to 7 clockwise from Up, each 45 degrees (4500)
                    // apart. A direction not listed here falls through to the final false.
                    switch (element.sourceHatDirection)
                    {
                        case HatDirection.Up: return IsHatDirectionActive(hats[hatIndex], 0, element.sourceHatType);
                        case HatDirection.UpRight: return IsHatDirectionActive(hats[hatIndex], 1, element.sourceHatType);
                        case HatDirection.Right: return IsHatDirectionActive(hats[hatIndex], 2, element.sourceHatType);
                        case HatDirection.DownRight: return IsHatDirectionActive(hats[hatIndex], 3, element.sourceHatType);
                        case HatDirection.Down: return IsHatDirectionActive(hats[hatIndex], 4, element.sourceHatType);
                        case HatDirection.DownLeft: return IsHatDirectionActive(hats[hatIndex], 5, element.sourceHatType);
                        case HatDirection.Left: return IsHatDirectionActive(hats[hatIndex], 6, element.sourceHatType);
                        case HatDirection.UpLeft: return IsHatDirectionActive(hats[hatIndex], 7, element.sourceHatType);
                    }
                }
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.CalculatedValue)
            {
                if (element.customCalculation == null)
                {
                    return false;
                }
                if (element.customCalculation.ResultType != TypeWrapper.DataType.Float)
                {
                    return false;
                }
                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData;
                sourceData = element.customCalculationSourceData;
                if (sourceData == null)
                {
                    return false;
                }
                int i;
                for (i = 0; i < sourceData.Length; i++)
                {
                    if (sourceData[i] == null)
                    {
                        continue;
                    }
                    HardwareElementSourceTypeWithHat sourceType;
                    sourceType = sourceData[i].sourceType;
                    switch (sourceType)
                    {
                        // Button sources contribute 1 when held and 0 when released.
                        case HardwareElementSourceTypeWithHat.Button: bool sourcePressed;
                            if (TryGetButtonValue(sourceData[i], buttons, out sourcePressed))
                            {
                                element.customCalculation.AddData(sourcePressed ? 1f : 0f);
                            }
                            break;
                        case HardwareElementSourceTypeWithHat.Axis: float sourceValue;
                            if (TryGetAxisValue(sourceData[i], out sourceValue))
                            {
                                // Axis sources are reduced to 1 for any nonzero value and 0
                                // otherwise, so the calculation only sees on/off inputs here.
                                element.customCalculation.AddData(sourceValue != 0f ? 1f : 0f);
                            }
                            break;
                    }
                }
                bool processed;
                processed = element.customCalculation.Process();
                if (processed == false)
                {
                    return false;
                }
                // Any nonzero float result counts as pressed.
                if (element.customCalculation.Result.type == TypeWrapper.DataType.Float)
                {
                    return (float)element.customCalculation.Result != 0f;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Tests whether a hat reading falls within one of the eight directions. Four-way hats need
        /// an exact match, while eight-way hats accept a window around the direction's center.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int directionIndex, HatType hatType)
        {
            if (hatValue < 0)
            {
                return false;
            }
            // For unknown controllers the helper may reject this direction outright, or change
            // hatType through ref before the test below.
            if (hardwareMap.isUnknownController)
            {
                if (InputTools.HandleForced4WayHatsOnUnknownControllers(directionIndex, ref hatType) == false)
                {
                    return false;
                }
            }
            int step;
            step = 4500;
            int center;
            // For example, direction 2 (Right) has center 9000.
            center = step * directionIndex;
            int wrapThreshold;
            int tolerance;
            if (hatType == HatType.FourWay)
            {
                // A four-way hat matches only its exact center, so a diagonal reading such as 4500
                // activates none of the four cardinal directions.
                if (hatValue != center)
                {
                    return false;
                }
                wrapThreshold = 31500;
                tolerance = 4500;
            }
            else
            {
                // With a tolerance of 9000, an eight-way direction is active strictly within 90
                // degrees either side of its center. A diagonal reading of 4500 therefore
                // activates Up (center 0), Right (center 9000) and UpRight (center 4500).
                wrapThreshold = 27000;
                tolerance = 9000;
            }
            // Only direction 0 unwraps. A reading above the threshold is moved below zero so that
            // it lies near center 0. For example, 31500 (up-left) becomes -4500, which is inside
            // Up's window of -9000 to 9000.
            if (directionIndex == 0)
            {
                if (hatValue > wrapThreshold)
                {
                    hatValue -= 36000;
                }
            }
            // Both bounds are exclusive. On an eight-way hat, Right at center 9000 is therefore
            // not active for a reading of 0 or 18000.
            if (hatValue < center + tolerance)
            {
                if (hatValue > center - tolerance)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reduces a hat angle to -1, 0 or 1 on one axis, and returns 0 when the hat is centered
        /// (negative reading).
        /// </summary>
        private float GetHatAxisValue(int hatValue, AxisDirection direction)
        {
            if (hatValue < 0)
            {
                return 0f;
            }
            // Horizontal: readings between 0 and 18000 point right and give 1, readings above
            // 18000 point left and give -1. Exactly 0 (up) or 18000 (down) gives 0.
            if (direction == AxisDirection.Positive)
            {
                if (hatValue > 0)
                {
                    if (hatValue < 18000)
                    {
                        return 1f;
                    }
                    if (hatValue > 18000)
                    {
                        return -1f;
                    }
                }
            }
            else
            {
                // Vertical: readings below 9000 or above 27000 lie in the upper half and give 1,
                // so straight up (0) gives 1. Readings between 9000 and 27000 give -1, and exactly
                // 9000 or 27000 (right or left) gives 0.
                if (hatValue < 9000)
                {
                    return 1f;
                }
                if (hatValue > 27000)
                {
                    return 1f;
                }
                if (hatValue > 9000)
                {
                    if (hatValue < 27000)
                    {
                        return -1f;
                    }
                }
            }
            return 0f;
        }
    }
}
