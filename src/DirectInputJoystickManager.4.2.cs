/*
 * Turns one DirectInput device's raw input (a button array, up to four hat values and an axis
 * state buffer) into values for the elements of a hardware map. UpdateButtonState stores each
 * mapped button's result from IsButtonPressed and latches anyButtonPressed, while ReadAxisValue
 * produces axis values. Both methods branch on the element's source type (hat, button, axis or
 * custom calculation) and return 0 or false for any source they cannot resolve. Axis sources are
 * read through GetPlatformAxisValue's fixed table of state buffer fields, and hat-driven buttons
 * go through IsHatDirectionActive, which compares angles in hundredths of a degree.
 */
using UnityEngine;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Data;
using Rewired.Platforms;
using Rewired.Interfaces;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickSource {

    private partial class DeviceJoystick : IInputManagerJoystick, IInputManagerJoystickPublic {

        private void UpdateButtonState(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, int elementIndex, bool[] buttons, int[] hatValues) {
            // An element index at or above MappedButtonCount means the hardware map lists more
            // buttons than were set up for this device, so the update stops with an exception.
            if (elementIndex >= MappedButtonCount) throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonStates[elementIndex] = IsButtonPressed(element, buttons, hatValues);
            // anyButtonPressed is only ever raised here and never cleared, so once any button
            // reads pressed it stays true until code outside this method resets it.
            if (!anyButtonPressed) {
                if (buttonStates[elementIndex]) anyButtonPressed = true;
            }
        }

        private float ReadAxisValue(global::Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hatValues) {
            if (element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hat = element.sourceHat;
                // The hat index must be below AxisCount and below 4, the number of hat slots read
                // here; otherwise the axis reads 0.
                if (hat < 0 || hat >= AxisCount) return 0.0f;
                if (hat >= 4) return 0.0f;
                int hatValue = hatValues[hat];
                // A negative hat value is the centred position, which gives no axis movement.
                if (hatValue < 0) return 0.0f;
                float directionResult = GetPovAxisValue(hatValue, element.sourceHatDirection);
                // The range filter splits a hat direction into half-axes: a Positive element drops
                // negative results, so -1 becomes 0, and a Negative element drops positive ones.
                if (element.sourceHatRange == AxisRange.Positive) {
                    if (directionResult < 0.0f) return 0.0f;
                } else if (element.sourceHatRange == AxisRange.Negative) {
                    if (directionResult > 0.0f) return 0.0f;
                }
                // Inversion is applied after the range filter, so an inverted Positive element
                // yields values of 0 or below.
                if (element.invert) directionResult *= -1.0f;
                return directionResult;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                var sourceButton = element.sourceButton;
                // Buttons beyond ButtonCount or past index 127 read as 0.
                if (sourceButton < 0 || sourceButton >= ButtonCount) return 0.0f;
                // Max 128 buttons supported when using buttons as axes (Button1-128): 
                if (sourceButton >= 128) return 0.0f;
                bool buttonResult = buttons[sourceButton];
                // A button used as an axis gives only 0 or a full 1 or -1, with the sign chosen by
                // buttonAxisContribution.
                if (!buttonResult) return 0.0f;
                float value;
                if (element.buttonAxisContribution == Pole.Positive) {
                    value = 1.0f;
                } else {
                    value = -1.0f;
                }
                return value;
            }
            else if (element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Only axis numbers 1 to 32 are passed on; GetPlatformAxisValue also returns 0 for
                // any value it has no case for.
                if (element.sourceAxis <= 0) return 0.0f;
                if (element.sourceAxis > 32) return 0.0f;

                float rawValue = GetPlatformAxisValue((DirectInputAxis)element.sourceAxis);
                return rawValue;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {

                CustomCalculation customCalc = element.customCalculation;
                if (customCalc == null) return 0.0f;
                // Only calculations declared to produce a float are used for axes.
                if (customCalc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;

                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = element.customCalculationSourceData;
                if (sourceData == null) return 0.0f;
                // Only Axis entries feed the calculation, in array order; null entries, other
                // source types and failed reads add nothing, so the calculation may receive fewer
                // inputs than listed.
                for (int i = 0; i < sourceData.Length; i++) {
                    if (sourceData[i] == null) continue;

                    switch (sourceData[i].sourceType) {
                        case HardwareElementSourceTypeWithHat.Axis:
                            {
                                float sourceResult;
                                if (!TryGetCustomAxisValue(sourceData[i], out sourceResult)) continue;
                                customCalc.AddData(sourceResult);
                            }
                            break;
                        default:
                            continue;
                    }
                }
                bool success = customCalc.Process();
                if (!success) return 0.0f;
                // The result type is checked again after Process before the cast, and anything but
                // a float reads as 0.
                if (customCalc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
                return (float)customCalc.Result;
            }

            return 0.0f;
        }

        /// <summary>
        /// Maps a DirectInputAxis value to a state buffer field by a fixed table whose order does
        /// not follow the buffer's own field names; for example RightStickX reads Axis24 and Axis7
        /// reads SecondaryAxisValues[0]. Changing an entry changes the raw value for every map that
        /// uses that axis, and unmatched values return 0.
        /// </summary>
        private float GetPlatformAxisValue(DirectInputAxis axis) {
            switch (axis) {
                case DirectInputAxis.LeftStickX: return PlatformData.StateBuffer.Axis1;
                case DirectInputAxis.LeftStickY: return PlatformData.StateBuffer.Axis2;
                case DirectInputAxis.RightStickX: return PlatformData.StateBuffer.Axis24;
                case DirectInputAxis.RightStickY: return PlatformData.StateBuffer.Axis13;
                case DirectInputAxis.LeftTrigger: return PlatformData.StateBuffer.Axis14;
                case DirectInputAxis.RightTrigger: return PlatformData.StateBuffer.Axis15;
                case DirectInputAxis.Axis7: return PlatformData.StateBuffer.SecondaryAxisValues[0];
                case DirectInputAxis.Axis8: return PlatformData.StateBuffer.SecondaryAxisValues[1];
                case DirectInputAxis.Axis9: return PlatformData.StateBuffer.Axis19;
                case DirectInputAxis.Axis10: return PlatformData.StateBuffer.Axis20;
                case DirectInputAxis.Axis11: return PlatformData.StateBuffer.Axis21;
                case DirectInputAxis.Axis12: return PlatformData.StateBuffer.Axis07;
                case DirectInputAxis.Axis13: return PlatformData.StateBuffer.Axis08;
                case DirectInputAxis.Axis14: return PlatformData.StateBuffer.Axis09;
                case DirectInputAxis.Axis15: return PlatformData.StateBuffer.AxisPairs[0];
                case DirectInputAxis.Axis16: return PlatformData.StateBuffer.AxisPairs[1];
                case DirectInputAxis.Axis17: return PlatformData.StateBuffer.Axis01;
                case DirectInputAxis.Axis18: return PlatformData.StateBuffer.Axis02;
                case DirectInputAxis.Axis19: return PlatformData.StateBuffer.Axis03;
                case DirectInputAxis.Axis20: return PlatformData.StateBuffer.Axis04;
                case DirectInputAxis.Axis21: return PlatformData.StateBuffer.Axis05;
                case DirectInputAxis.Axis22: return PlatformData.StateBuffer.Axis06;
                case DirectInputAxis.Axis23: return PlatformData.StateBuffer.AxisGroupB[0];
                case DirectInputAxis.Axis24: return PlatformData.StateBuffer.AxisGroupB[1];
                case DirectInputAxis.Axis25: return PlatformData.StateBuffer.Axis10;
                case DirectInputAxis.Axis26: return PlatformData.StateBuffer.Axis11;
                case DirectInputAxis.Axis27: return PlatformData.StateBuffer.Axis12;
                case DirectInputAxis.Axis28: return PlatformData.StateBuffer.Axis16;
                case DirectInputAxis.Axis29: return PlatformData.StateBuffer.Axis17;
                case DirectInputAxis.Axis30: return PlatformData.StateBuffer.Axis18;
                case DirectInputAxis.Axis31: return PlatformData.StateBuffer.AxisGroupC[0];
                case DirectInputAxis.Axis32: return PlatformData.StateBuffer.AxisGroupC[1];
            }
            return 0.0f;
        }

        private bool IsButtonPressed(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hatValues) {
            if (element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                if (element.ignoreIfButtonsActive) {
                    // Any listed button held down suppresses this element; these indexes are used
                    // without the range checks applied to sourceButton.
                    for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                        if (buttons[element.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }
                if (element.requireMultipleButtons) {
                    // allButtonsActive turns true only if the loop runs at least once, so an empty
                    // requiredButtons array never reads as pressed; with required buttons 2 and 5,
                    // button 5 released returns false even if 2 is held.
                    bool allButtonsActive = false;
                    for (int i = 0; i < element.requiredButtons.Length; i++) {
                        if (!buttons[element.requiredButtons[i]]) return false;
                        if (!allButtonsActive) allButtonsActive = true;
                    }
                    if (!allButtonsActive) return false;
                    return true;
                } else {
                    int sourceButton = element.sourceButton;
                    // A single source button must lie below ButtonCount and below 128, otherwise
                    // it reads as released.
                    if (sourceButton < 0 || sourceButton >= ButtonCount) return false;
                    // Max 128 buttons supported when using buttons as buttons
                    if (sourceButton >= 128) return false;
                    return buttons[sourceButton];
                }
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                if (element.sourceAxis <= 0) return false;
                if (element.sourceAxis > 32) return false;
                float value = GetPlatformAxisValue((DirectInputAxis)element.sourceAxis);
                // The axis must be strictly beyond the dead zone and on the chosen pole: with a
                // dead zone of 0.5, a value of -0.7 is pressed for a Negative pole and released
                // for a Positive one, and exactly 0.5 is released either way.
                if (MathTools.Abs(value) <= element.axisDeadZone) return false;
                if (element.sourceAxisPole == Pole.Positive) {
                    if (value < 0.0f) return false;
                } else {
                    if (value > 0.0f) return false;
                }
                return true;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if (hatIndex < 0 || hatIndex >= AxisCount) return false;
                // Same hat index limits as ReadAxisValue, below AxisCount and below 4.
                if (hatIndex >= 4) return false;
                int hatValue = hatValues[hatIndex];;
                // The eight directions are numbered 0 to 7 clockwise from Up, each a 45-degree
                // step for IsHatDirectionActive.
                switch (element.sourceHatDirection) {
                    case HatDirection.Up:
                        return IsHatDirectionActive(hatValue, 0, element.sourceHatType);
                    case HatDirection.UpRight:
                        return IsHatDirectionActive(hatValue, 1, element.sourceHatType);
                    case HatDirection.Right:
                        return IsHatDirectionActive(hatValue, 2, element.sourceHatType);
                    case HatDirection.DownRight:
                        return IsHatDirectionActive(hatValue, 3, element.sourceHatType);
                    case HatDirection.Down:
                        return IsHatDirectionActive(hatValue, 4, element.sourceHatType);
                    case HatDirection.DownLeft:
                        return IsHatDirectionActive(hatValue, 5, element.sourceHatType);
                    case HatDirection.Left:
                        return IsHatDirectionActive(hatValue, 6, element.sourceHatType);
                    case HatDirection.UpLeft:
                        return IsHatDirectionActive(hatValue, 7, element.sourceHatType);
                    default: // invalid
                        return false;
                }
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation customCalc = element.customCalculation;
                if (customCalc == null) return false;
                if (customCalc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = element.customCalculationSourceData;
                if (sourceData == null) return false;
                for (int i = 0; i < sourceData.Length; i++) {
                    if (sourceData[i] == null) continue;

                    // Button sources add 1 or 0 to the calculation and Axis sources add 1 for any
                    // nonzero value, so the calculation sees only on or off inputs; other types
                    // are skipped.
                    switch (sourceData[i].sourceType) {
                        case HardwareElementSourceTypeWithHat.Button:
                            {
                                bool sourceResult;
                                if (!TryGetButtonState(sourceData[i], buttons, out sourceResult)) continue;
                                customCalc.AddData(sourceResult ? 1.0f : 0.0f);
                            }
                            break;
                        case HardwareElementSourceTypeWithHat.Axis:
                            {
                                float sourceResult;
                                if (!TryGetCustomAxisValue(sourceData[i], out sourceResult)) continue;
                                customCalc.AddData(sourceResult != 0.0f ? 1.0f : 0.0f);
                            }
                            break;
                        default:
                            continue;
                    }
                }
                bool success = customCalc.Process();
                if (!success) return false;
                if (customCalc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                // A nonzero float result counts as pressed.
                return ((float)customCalc.Result) != 0.0f;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a hat value, in hundredths of a degree clockwise from Up, matches a
        /// direction index from 0 to 7.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int direction, HatType hatType) {
            if (hatValue < 0) return false; // neutral position, return false

            // For unknown controllers the InputTools helper may change hatType through the ref
            // argument or reject the direction outright, which reads as inactive.
            if (hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return false;

            // For example Right is 2, giving 9000, and DownLeft is 5, giving 22500.
            int directionResult = (4500 * direction); // 4500 is one 45-degree step in the Hat value
            int upperLimit;
            int range;
            if (hatType == HatType.FourWayCardinal) {
                // A four-way cardinal hat needs an exact match, so a diagonal reading such as 4500
                // never counts as Up or Right; the range test below then always passes.
                if (hatValue != directionResult) return false;
                upperLimit = 31500;
                range = 4500;
            } else {
                // Other hats accept anything strictly within 9000 of the direction, so with Right
                // at 9000 the range 0 to 18000 is open at both ends and a diagonal such as 4500
                // counts for both Up and Right.
                upperLimit = 27000;
                range = 9000;
            }
            // Up sits at 0, so readings past the upper limit are moved below zero to be compared;
            // 31500 (UpLeft) becomes -4500, which lies within -9000 to 9000 and counts as Up,
            // while 27000 (Left) is not moved and does not.
            if (direction == 0 && hatValue > upperLimit) hatValue -= 36000; // Up: wrap values left of Up below zero
            if (hatValue < (directionResult + range) &&
                hatValue > (directionResult - range)) return true;
            return false;
        }
    }
}
