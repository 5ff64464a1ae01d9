/*
 * Turns the hardware map's elements into live values for one joystick device. ReadAxisValue gives
 * a float for an axis element and IsButtonPressed gives a bool for a button element, and each
 * branches on the element's source type: axis, button, hat or custom calculation. Axis sources are
 * read through ReadDirectInputAxis from the owner's ButtonEvents. Button and hat states come from
 * the buttonValues and hatValues arrays the caller passes in. Hat readings are in hundredths of a
 * degree, with a negative value meaning centred; IsHatDirectionActive turns them into directions
 * and GetHatAxisValue turns them into -1, 0 or +1 axis values.
 */
using UnityEngine;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

partial class DirectInputManager {
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Returns the element's current value, or 0 for any source it cannot resolve. Zero doubles
        /// as the result for an unset, out-of-range or unknown source, so callers cannot tell
        /// "released" from "unmapped".
        /// </summary>
        float ReadAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, bool[] buttonValues, int[] hatValues) {
            if(axis.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Only source axes 1 through 32 are read; they are cast straight to
                // DirectInputAxis. The value is returned raw, with no dead zone, pole filter or
                // invert applied in this branch.
                if(axis.sourceAxis <= 0) { return 0f; }
                if(axis.sourceAxis > 32) { return 0f; }
                float value = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)axis.sourceAxis);
                return value;
            } else if(axis.sourceType == HardwareElementSourceTypeWithHat.Button) {
                int buttonIndex = axis.sourceButton;
                // Both the device's ButtonCount and a fixed ceiling of 128 bound the index. A
                // mapped button at 130 therefore reads as released even on a device that reports
                // more buttons.
                if(buttonIndex < 0 || buttonIndex >= ButtonCount) { return 0f; }
                if(buttonIndex >= 128) { return 0f; }
                bool pressed = buttonValues[buttonIndex];
                if(!pressed) { return 0f; }
                float contribution = 0f;
                // A held button yields a full-scale value: +1 when the contribution is Positive
                // and -1 for any other pole. A released button yields 0.
                if(axis.buttonAxisContribution != Pole.Positive) { contribution = -1f; }
                else { contribution = 1f; }
                return contribution;
            } else if(axis.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = axis.sourceHat;
                if(hatIndex < 0) { return 0f; }
                // Hats are accepted only below both HatCount and 4. A negative hat value means
                // centred and gives 0.
                if(hatIndex < HatCount) {
                    if(hatIndex >= 4) { return 0f; }
                    int hatValue = hatValues[hatIndex];
                    if(hatValue < 0) { return 0f; }
                    float value = 0f;
                    // Negative direction asks GetHatAxisValue for the horizontal component and
                    // Positive for the vertical one. Example: 13500 (down-right) gives -1
                    // vertically and +1 horizontally.
                    if(axis.sourceHatDirection == AxisDirection.Negative) {
                        value = GetHatAxisValue(hatValue, AxisDirection.Negative);
                        // The range filter drops the half the element does not cover. A Positive
                        // range discards negative results, a Negative range discards positive
                        // ones, and Full keeps both.
                        if(axis.sourceHatRange == AxisRange.Positive) { if(value < 0f) { return 0f; } }
                        else if(axis.sourceHatRange != AxisRange.Full) { if(value > 0f) { return 0f; } }
                    } else {
                        value = GetHatAxisValue(hatValue, AxisDirection.Positive);
                        if(axis.sourceHatRange == AxisRange.Positive) { if(value < 0f) { return 0f; } }
                        else if(axis.sourceHatRange != AxisRange.Full) { if(value > 0f) { return 0f; } }
                    }
                    // Invert is applied after the range filter, so a Positive-range element that
                    // is inverted reports values in 0..-1.
                    if(axis.invert) { value *= -1f; }
                    return value;
                }
                return 0f;
            }
            else if(axis.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                // The element is cast to the shared Element type to reach its custom-calculation
                // settings. A missing calculation, or one whose declared result is not a float,
                // makes the element read 0.
                Rewired.Data.Mapping.CustomCalculation csManager = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)axis).customCalculation;
                if(csManager == null) { return 0f; }
                if(csManager.ResultType != TypeWrapper.DataType.Float) { return 0f; }
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)axis).customCalculationSourceData;
                if(sourceData == null) { return 0f; }
                // Only entries whose source type is Axis feed the calculation here; null entries
                // and other source types are skipped. An axis whose calibration step fails
                // contributes nothing, so the calculation may receive fewer values than there are
                // entries.
                for(int i = 0; i < sourceData.Length; i++) {
                    if(sourceData[i] == null) { continue; }
                    HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                    switch(sourceType) {
                        case HardwareElementSourceTypeWithHat.Axis: {
                                float axisValue;
                                if(!ApplyAxisCalibration(sourceData[i], out axisValue)) { continue; }
                                csManager.AddData(axisValue);
                            } break;
                    }
                }
                // Process runs on whatever data was added in the loop. A failed run or a non-float
                // result reads as 0.
                bool processed = csManager.Process();
                if(!processed) { return 0f; }
                if(csManager.Result.type != TypeWrapper.DataType.Float) { return 0f; }
                return (float)csManager.Result;
            }
            return 0f;
        }

        /// <summary>
        /// Maps a DirectInput axis identifier to one field of the owner's ButtonEvents. The Slider,
        /// VelocitySlider, AccelerationSlider and ForceSlider cases index into SliderValues,
        /// HatValues, TriggerValues and ExtraAxisValues at slots 0 and 1.
        /// </summary>
        float ReadDirectInputAxis(DirectInputAxis directInputAxis) {
            float value = 0f;
            switch(directInputAxis) {
                case DirectInputAxis.X: {
                        value = Owner.ButtonEvents.LeftStickY;
                    } break;
                case DirectInputAxis.Y: {
                        value = Owner.ButtonEvents.DPadX;
                    } break;
                case DirectInputAxis.Z: {
                        value = Owner.ButtonEvents.RightStickX;
                    } break;
                case DirectInputAxis.Rx: {
                        value = Owner.ButtonEvents.RightStickY;
                    } break;
                case DirectInputAxis.Ry: {
                        value = Owner.ButtonEvents.LeftTrigger;
                    } break;
                case DirectInputAxis.Rz: {
                        value = Owner.ButtonEvents.RightTrigger;
                    } break;
                case DirectInputAxis.Slider0: {
                        value = Owner.ButtonEvents.SliderValues[0];
                    } break;
                case DirectInputAxis.Slider1: {
                        value = Owner.ButtonEvents.SliderValues[1];
                    } break;
                case DirectInputAxis.VelocityX: {
                        value = Owner.ButtonEvents.TouchX;
                    } break;
                case DirectInputAxis.VelocityY: {
                        value = Owner.ButtonEvents.TouchY;
                    } break;
                case DirectInputAxis.VelocityZ: {
                        value = Owner.ButtonEvents.LeftStickX;
                    } break;
                case DirectInputAxis.VelocityRx: {
                        value = Owner.ButtonEvents.AccelerationZ;
                    } break;
                case DirectInputAxis.VelocityRy: {
                        value = Owner.ButtonEvents.AngularVelocityY;
                    } break;
                case DirectInputAxis.VelocityRz: {
                        value = Owner.ButtonEvents.AngularVelocityZ;
                    } break;
                case DirectInputAxis.VelocitySlider0: {
                        value = Owner.ButtonEvents.HatValues[0];
                    } break;
                case DirectInputAxis.VelocitySlider1: {
                        value = Owner.ButtonEvents.HatValues[1];
                    } break;
                case DirectInputAxis.AccelerationX: {
                        value = Owner.ButtonEvents.GravityX;
                    } break;
                case DirectInputAxis.AccelerationY: {
                        value = Owner.ButtonEvents.GravityY;
                    } break;
                case DirectInputAxis.AccelerationZ: {
                        value = Owner.ButtonEvents.GravityZ;
                    } break;
                case DirectInputAxis.AccelerationRx: {
                        value = Owner.ButtonEvents.AngularVelocityX;
                    } break;
                case DirectInputAxis.AccelerationRy: {
                        value = Owner.ButtonEvents.AccelerationX;
                    } break;
                case DirectInputAxis.AccelerationRz: {
                        value = Owner.ButtonEvents.AccelerationY;
                    } break;
                case DirectInputAxis.AccelerationSlider0: {
                        value = Owner.ButtonEvents.TriggerValues[0];
                    } break;
                case DirectInputAxis.AccelerationSlider1: {
                        value = Owner.ButtonEvents.TriggerValues[1];
                    } break;
                case DirectInputAxis.ForceX: {
                        value = Owner.ButtonEvents.MagnetometerX;
                    } break;
                case DirectInputAxis.ForceY: {
                        value = Owner.ButtonEvents.MagnetometerY;
                    } break;
                case DirectInputAxis.ForceZ: {
                        value = Owner.ButtonEvents.OrientationX;
                    } break;
                case DirectInputAxis.ForceRx: {
                        value = Owner.ButtonEvents.OrientationY;
                    } break;
                case DirectInputAxis.ForceRy: {
                        value = Owner.ButtonEvents.OrientationZ;
                    } break;
                case DirectInputAxis.ForceRz: {
                        value = Owner.ButtonEvents.OrientationW;
                    } break;
                case DirectInputAxis.ForceSlider0: {
                        value = Owner.ButtonEvents.ExtraAxisValues[0];
                    } break;
                case DirectInputAxis.ForceSlider1: {
                        value = Owner.ButtonEvents.ExtraAxisValues[1];
                    } break;
                // Identifiers with no case here read as 0 rather than failing.
                default: {
                        return 0f;
                    }
            }
            return value;
        }

        /// <summary>
        /// Decides whether a button element is pressed from its source type. Any unresolvable
        /// source reports false.
        /// </summary>
        bool IsButtonPressed(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base button, bool[] buttonValues, int[] hatValues) {
            if(button.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // A suppression list makes the element report released while any listed button is
                // held, before its own source is checked.
                if(button.ignoreIfButtonsActive) {
                    for(int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++) {
                        if(buttonValues[button.ignoreIfButtonsActiveButtons[i]]) { return false; }
                    }
                }
                bool anyRequired = false;
                // Every required button must be held. An empty required list leaves anyRequired
                // false, so it reports released rather than pressed.
                if(button.requireMultipleButtons) {
                    anyRequired = false;
                    int i;
                    for(i = 0; i < button.requiredButtons.Length; i++) {
                        if(!buttonValues[button.requiredButtons[i]]) { return false; }
                        anyRequired = true;
                    }
                    if(anyRequired) { return true; }
                    return false;
                } else
                {
                    // Single-button sources use the same bounds as ReadAxisValue, ButtonCount and
                    // 128.
                    int buttonIndex = button.sourceButton;
                    if(buttonIndex < 0 || buttonIndex >= ButtonCount) { return false; }
                    if(buttonIndex >= 128) { return false; }
                    return buttonValues[buttonIndex];
                }
            } else if(button.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                if(button.sourceAxis <= 0) { return false; }
                if(button.sourceAxis <= 32) {
                    float axisValue;
                    axisValue = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)button.sourceAxis);
                    // A value whose magnitude is at or below axisDeadZone counts as released.
                    // Example: with dead zone 0.2, a value of -0.15 is released, while -0.5 passes
                    // and then needs a Negative pole to count as pressed.
                    if(Rewired.Utils.MathTools.Abs(axisValue) <= button.axisDeadZone) { return false; }
                    if(button.sourceAxisPole == Pole.Positive) { if(axisValue < 0f) { return false; } }
                    else if(axisValue > 0f) { return false; }
                    return true;
                } else
                {
                    return false;
                }
            } else if(button.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                // Hat indices must be below both HatCount and 4.
                int hatIndex = button.sourceHat;
                if(hatIndex < 0 || hatIndex >= HatCount) { return false; }
                if(hatIndex >= 4) { return false; }
                // The eight hat directions become indices 0 to 7, each 45 degrees apart clockwise
                // from Up. IsHatDirectionActive multiplies the index by 4500 to get the centre
                // angle.
                if(button.sourceHatDirection == HatDirection.Up) { return IsHatDirectionActive(hatValues[hatIndex], 0, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Up_Right) { return IsHatDirectionActive(hatValues[hatIndex], 1, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Right) { return IsHatDirectionActive(hatValues[hatIndex], 2, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Right_Down) { return IsHatDirectionActive(hatValues[hatIndex], 3, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Down) { return IsHatDirectionActive(hatValues[hatIndex], 4, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Down_Left) { return IsHatDirectionActive(hatValues[hatIndex], 5, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Left) { return IsHatDirectionActive(hatValues[hatIndex], 6, button.sourceHatType); }
                else if(button.sourceHatDirection == HatDirection.Left_Up) { return IsHatDirectionActive(hatValues[hatIndex], 7, button.sourceHatType); }
                return false;
            } else if(button.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                // The calculation must declare a float result; that float is later read as pressed
                // when it is non-zero.
                Rewired.Data.Mapping.CustomCalculation csManager = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)button).customCalculation;
                if(csManager == null) { return false; }
                if(csManager.ResultType != TypeWrapper.DataType.Float) { return false; }
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)button).customCalculationSourceData;
                if(sourceData == null) { return false; }
                for(int i = 0; i < sourceData.Length; i++) {
                    if(sourceData[i] == null) { continue; }
                    HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                    switch(sourceType) {
                        case HardwareElementSourceTypeWithHat.Axis: {
                                float axisValue;
                                if(!ApplyAxisCalibration(sourceData[i], out axisValue)) { continue; }
                                // For button elements each axis source is reduced to a 1/0 flag
                                // (any non-zero calibrated value is 1), so the calculation works
                                // on on/off inputs.
                                csManager.AddData(axisValue != 0f ? 1f : 0f);
                            } break;
                        case HardwareElementSourceTypeWithHat.Button: {
                                bool pressed;
                                // TryReadSourceButton skips entries whose index is out of range,
                                // so those buttons add no data at all rather than adding a 0.
                                if(!TryReadSourceButton(sourceData[i], buttonValues, out pressed)) { continue; }
                                csManager.AddData(pressed ? 1f : 0f);
                            } break;
                    }
                }
                bool processed = csManager.Process();
                if(!processed) { return false; }
                if(csManager.Result.type != TypeWrapper.DataType.Float) { return false; }
                // Any non-zero result counts as pressed, including negative results.
                return (float)csManager.Result != 0f;
            }
            return false;
        }

        /// <summary>
        /// Tests whether a hat reading, in hundredths of a degree, falls within the sector for one
        /// of the eight directions (0 = Up, 2 = Right, and so on).
        /// </summary>
        bool IsHatDirectionActive(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType) {
            if(hatValue < 0) { return false; }
            // On unknown controllers the helper may rewrite hatType through ref. When it returns
            // false the direction is treated as inactive.
            if(hardwareJoystickMap.isUnknownController) { if(!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) { return false; } }
            // Example: direction 3 (Right_Down) gives a centre of 13500.
            int center = 4500 * direction;
            int wrapThreshold;
            int halfRange;
            // A four-way hat must match the centre exactly, which makes the later range check
            // always pass. An eight-way hat accepts anything strictly within 9000 of the centre,
            // so neighbouring diagonals also count: for Right, 4500, 9000 and 13500 are active.
            if(hatType == HatType.FourWay) {
                if(hatValue != center) { return false; }
                wrapThreshold = 31500;
                halfRange = 4500;
            } else {
                wrapThreshold = 27000;
                halfRange = 9000;
            }
            // Up sits at the 0/36000 seam, so readings past the threshold are shifted negative.
            // Example: in eight-way mode 31500 becomes -4500, which lies within (-9000, 9000), so
            // Left_Up also counts as Up.
            if(direction == 0) {
                if(hatValue > wrapThreshold) { hatValue -= 36000; }
            }
            if(hatValue < center + halfRange && hatValue > center - halfRange) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts a hat reading to -1, 0 or +1 along one axis. Positive gives the vertical
        /// component (up is +1) and Negative gives the horizontal one (right is +1).
        /// </summary>
        float GetHatAxisValue(int hatValue, AxisDirection direction) {
            if(hatValue < 0) { return 0f; }
            // Vertical: values below 9000 or above 27000 (up, up-right, left-up) give +1. Values
            // strictly between 9000 and 27000 give -1. Exactly 9000 or 27000 (pure right or left)
            // gives 0.
            if(direction == AxisDirection.Positive) {
                if(hatValue <= 27000) {
                    if(hatValue < 9000) { return 1f; }
                    if(hatValue < 27000 && hatValue > 9000) { return -1f; }
                    return 0f;
                } else {
                    return 1f;
                }
            } else {
                // Horizontal: values strictly between 0 and 18000 give +1 and values above 18000
                // give -1. Exactly 0 or 18000 (pure up or down) gives 0.
                if(hatValue > 0 && hatValue < 18000) { return 1f; }
                if(hatValue > 18000) { return -1f; }
            }
            return 0f;
        }

        /// <summary>
        /// Reads one button entry of a custom calculation. It returns false, leaving pressed false,
        /// when the entry is not a button source or its index fails the ButtonCount or 128 bounds.
        /// </summary>
        bool TryReadSourceButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttonValues, out bool pressed) {
            pressed = false;
            if((HardwareElementSourceTypeWithHat)sourceData.sourceType != HardwareElementSourceTypeWithHat.Button) { return false; }
            int buttonIndex = sourceData.sourceButton;
            if(buttonIndex < 0 || buttonIndex >= ButtonCount) { return false; }
            if(buttonIndex >= 128) { return false; }
            pressed = buttonValues[buttonIndex];
            return true;
        }
    }
}
