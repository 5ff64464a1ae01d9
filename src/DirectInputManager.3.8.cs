/*
 * Turns one DirectInput device's raw state into values for Rewired's mapped joystick elements:
 * GetAxisValue yields a float and IsButtonActive a bool for a given map element. Both branch on
 * the element's source type (button, axis, hat or custom calculation) and read the same
 * caller-supplied buttons and hats arrays, while axis sources come from RawState.EventBuffer
 * through GetRawAxisValue. Hat helpers take POV values in hundredths of a degree, clockwise from
 * up, with a negative value meaning centered. A source that is out of range, unset or of an
 * unhandled type yields 0 or false instead of throwing.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput {

    private partial class DirectInputDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

        /// <summary>
        /// Returns the mapped value of one axis element, from -1 to 1 for button and hat sources.
        /// Axis and custom-calculation sources return whatever value the raw field or the
        /// calculation gives. Each source branch returns early, so only the branch matching
        /// element.sourceType runs.
        /// </summary>
        private float GetAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hats) {
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                int id = element.sourceButton;
                // A button index must be below both the device's ButtonCount and the hard limit of
                // 128 checked next, or the axis reads as released.
                if(id < 0 || id >= ButtonCount) return 0.0f; // out of bounds
                if(id >= 128) return 0.0f;
                if(!buttons[id]) return 0.0f; // button is not pressed
                // A pressed button drives the axis fully to one end: +1 when mapped to the
                // positive pole and -1 for any other pole value.
                if(element.buttonAxisContribution == Pole.Positive) {
                    return 1.0f;
                }
                return -1.0f;
            }
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                // Only axis ids 1 through 31 are read; 0, negatives and 32 or more give 0 before
                // the cast to DirectInputAxis.
                if(element.sourceAxis <= 0 || element.sourceAxis >= 32) return 0.0f;
                float axisValue = GetRawAxisValue((DirectInputAxis)element.sourceAxis);
                return axisValue;
            }
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if(hatIndex < 0 || hatIndex >= HatCount) return 0.0f; // out of bounds
                if(hatIndex >= 4) return 0.0f;
                int hatValue = hats[hatIndex];
                // A negative hat value means the hat is centered, so neither of its axes moves.
                if(hatValue < 0) return 0.0f;
                float value;
                if(element.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal) {
                    value = GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);
                } else {
                    value = GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);
                }
                // Clips the hat axis to the mapped half: a Positive range drops negative values,
                // and any range other than Positive or Full drops positive ones. For example, a
                // Negative range with a hat pushed down gives -1, which invert then turns into 1.
                if(element.sourceHatRange == AxisRange.Positive) {
                    if(value < 0.0f) return 0.0f;
                } else if(element.sourceHatRange != AxisRange.Full) {
                    if(value > 0.0f) return 0.0f;
                }
                // Inversion is applied after the range clip, so the clip always tests the
                // uninverted value.
                if(element.invert) value *= -1.0f;
                return value;
            }
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation customCalc = element.customCalculation;
                if(customCalc == null) return 0.0f;
                // The result is returned as a float, so a calculation that produces any other type
                // maps to 0.
                if(customCalc.ResultType != TypeWrapper.DataType.Single) return 0.0f;

                // Assign sourceData
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = element.customCalculationSourceData;
                if(sourceData == null) return 0.0f;
                // Data is added in sourceData order. Null entries and entries whose axis read
                // fails add nothing, so the calculation receives fewer values than there are
                // entries. Source types other than Axis are ignored for axis elements.
                for(int i = 0; i < sourceData.Length; i++) {
                    if(sourceData[i] == null) continue;
                    switch((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[i].sourceType) {
                        case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if(!CalculateAxisValue(sourceData[i], out axisValue)) continue;
                            customCalc.AddData(axisValue);
                            break;
                        default: break;
                    }
                }
                // When Process fails, or when the result is not a Single, the axis reads 0 rather
                // than a stale or partial value.
                if(!customCalc.Process()) return 0.0f; // missing required data
                if(customCalc.Result.type != TypeWrapper.DataType.Single) return 0.0f;
                return (float)customCalc.Result;
            }

            // element can't be mapped
            return 0.0f;
        }

        /// <summary>
        /// Maps each DirectInputAxis id to one field of the latest raw event buffer. Slider pairs
        /// read index 0 or 1 of their array fields. Any id without a case returns 0.
        /// </summary>
        private float GetRawAxisValue(DirectInputAxis axis) {
            switch(axis) {
                case DirectInputAxis.X: return RawState.EventBuffer.LeftStickX2;
                case DirectInputAxis.Y: return RawState.EventBuffer.LeftStickY;
                case DirectInputAxis.Z: return RawState.EventBuffer.RightStickX;
                case DirectInputAxis.RotationX: return RawState.EventBuffer.LeftStickX;
                case DirectInputAxis.RotationY: return RawState.EventBuffer.DPadX;
                case DirectInputAxis.RotationZ: return RawState.EventBuffer.DPadY;
                case DirectInputAxis.Slider0: return RawState.EventBuffer.ExtraAxes[0];
                case DirectInputAxis.Slider1: return RawState.EventBuffer.ExtraAxes[1];
                case DirectInputAxis.VelocityX: return RawState.EventBuffer.PointerX;
                case DirectInputAxis.VelocityY: return RawState.EventBuffer.PointerY;
                case DirectInputAxis.VelocityZ: return RawState.EventBuffer.ScrollX;
                case DirectInputAxis.AngularVelocityX: return RawState.EventBuffer.ScrollY;
                case DirectInputAxis.AngularVelocityY: return RawState.EventBuffer.DPadUp;
                case DirectInputAxis.AngularVelocityZ: return RawState.EventBuffer.DPadDown;
                case DirectInputAxis.VelocitySlider0: return RawState.EventBuffer.SliderValues[0];
                case DirectInputAxis.VelocitySlider1: return RawState.EventBuffer.SliderValues[1];
                case DirectInputAxis.AccelerationX: return RawState.EventBuffer.AccelX;
                case DirectInputAxis.AccelerationY: return RawState.EventBuffer.AccelY;
                case DirectInputAxis.AccelerationZ: return RawState.EventBuffer.AccelZ;
                case DirectInputAxis.AngularAccelerationX: return RawState.EventBuffer.Axis4;
                case DirectInputAxis.AngularAccelerationY: return RawState.EventBuffer.Axis5;
                case DirectInputAxis.AngularAccelerationZ: return RawState.EventBuffer.Axis6;
                case DirectInputAxis.AccelerationSlider0: return RawState.EventBuffer.TouchAxes[0];
                case DirectInputAxis.AccelerationSlider1: return RawState.EventBuffer.TouchAxes[1];
                case DirectInputAxis.ForceX: return RawState.EventBuffer.Axis7;
                case DirectInputAxis.ForceY: return RawState.EventBuffer.Axis8;
                case DirectInputAxis.ForceZ: return RawState.EventBuffer.Axis9;
                case DirectInputAxis.TorqueX: return RawState.EventBuffer.Axis10;
                case DirectInputAxis.TorqueY: return RawState.EventBuffer.Axis11;
                case DirectInputAxis.TorqueZ: return RawState.EventBuffer.Axis12;
                case DirectInputAxis.ForceSlider0: return RawState.EventBuffer.MotionValues[0];
                case DirectInputAxis.ForceSlider1: return RawState.EventBuffer.MotionValues[1];
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Decides whether one button element is pressed now. Axis sources count as pressed past a
        /// dead zone and hat sources when the hat points in one direction. Custom calculations
        /// count as pressed on a nonzero result.
        /// </summary>
        private bool IsButtonActive(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats) {
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                // Acts as a suppression rule: if any listed button is held, this element reads as
                // released, even when its own source button is down.
                if(element.ignoreIfButtonsActive) {
                    for(int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                        if(buttons[element.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }
                // Every listed button must be held. An empty list leaves allPressed false, so the
                // element then reads as released.
                if(element.requireMultipleButtons) { // require multiple buttons
                    bool allPressed = false;
                    for(int i = 0; i < element.requiredButtons.Length; i++) {
                        if(!buttons[element.requiredButtons[i]]) return false;
                        allPressed = true;
                    }
                    return allPressed;
                }
                int id = element.sourceButton;
                if(id < 0 || id >= ButtonCount) return false;
                if(id >= 128) return false;
                return buttons[id];
            }
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                if(element.sourceAxis <= 0) return false;
                if(element.sourceAxis > 32) return false;
                float value = GetRawAxisValue((DirectInputAxis)element.sourceAxis);
                // The dead zone is inclusive: with axisDeadZone 0.2, a value of exactly ±0.2 is
                // inactive and -0.5 passes.
                if(System.Math.Abs(value) <= element.axisDeadZone) return false; // axis is in deadzone
                // After the dead zone, only the sign must match the pole. For example, -0.5 is
                // active for Negative and inactive for Positive.
                if(element.sourceAxisPole == Pole.Negative) {
                    if(value > 0.0f) return false; // axis is not past axis threshold
                } else {
                    if(value < 0.0f) return false; // axis is not past axis threshold
                }
                return true;
            }
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if(hatIndex < 0 || hatIndex >= HatCount) return false;
                if(hatIndex >= 4) return false;
                // Each direction is passed as a step of 45 degrees clockwise from up, from 0 for
                // Up to 7 for UpLeft; IsHatDirectionActive multiplies it by 4500.
                switch(element.sourceHatDirection) {
                    case Rewired.Data.Mapping.HatDirection.Up: return IsHatDirectionActive(hats[hatIndex], 0, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.Right: return IsHatDirectionActive(hats[hatIndex], 2, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.Down: return IsHatDirectionActive(hats[hatIndex], 4, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.Left: return IsHatDirectionActive(hats[hatIndex], 6, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.UpRight: return IsHatDirectionActive(hats[hatIndex], 1, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.DownRight: return IsHatDirectionActive(hats[hatIndex], 3, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.DownLeft: return IsHatDirectionActive(hats[hatIndex], 5, element.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.UpLeft: return IsHatDirectionActive(hats[hatIndex], 7, element.sourceHatType);
                    default: return false;
                }
            }
            if(element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation customCalc = element.customCalculation;
                if(customCalc == null) return false;
                if(customCalc.ResultType != TypeWrapper.DataType.Single) return false;

                // Assign sourceData
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = element.customCalculationSourceData;
                if(sourceData == null) return false;
                // Button sources are fed in as 1 or 0. Axis sources are reduced to 1 when nonzero
                // and 0 otherwise, so the calculation works on on/off inputs only.
                for(int i = 0; i < sourceData.Length; i++) {
                    if(sourceData[i] == null) continue;
                    switch((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[i].sourceType) {
                        case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
                            bool result;
                            if(!TryReadButtonSource(sourceData[i], buttons, out result)) continue;
                            customCalc.AddData(result ? 1.0f : 0.0f);
                            break;
                        case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if(!CalculateAxisValue(sourceData[i], out axisValue)) continue;
                            customCalc.AddData(axisValue != 0.0f ? 1.0f : 0.0f);
                            break;
                        default: break;
                    }
                }
                if(!customCalc.Process()) return false; // missing required data
                if(customCalc.Result.type != TypeWrapper.DataType.Single) return false;
                // Any nonzero Single result counts as pressed, including negative values.
                return (float)customCalc.Result != 0.0f;
            }

            // element can't be mapped
            return false;
        }

        /// <summary>
        /// Tests whether a POV value falls inside the arc for one of the eight directions.
        /// Eight-way hats need an exact match, while four-way hats accept anything within 90
        /// degrees of the center, exclusive. For unknown controllers, InputTools may change hatType
        /// or reject the direction outright before the test runs.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType) {
            if(hatValue < 0) return false;
            if(hardwareJoystickMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return false;
            // Hundredths of a degree per direction step, so center is direction × 4500; for
            // example, Right (2) is 9000.
            int degreesPerDirection = 4500;
            int center = degreesPerDirection * direction;
            int wrapAbove;
            int range;
            // For eight-way hats, the exact-match test makes the range checks below always pass.
            // For example, a hat at 4500 activates only UpRight.
            if(hatType == Rewired.Data.Mapping.HatType.EightWay) {
                if(hatValue != center) return false;
                wrapAbove = 31500;
                range = 4500;
            } else {
                // For four-way hats, the diagonals count toward both neighbouring directions. For
                // example, 4500 activates Up (0 < 4500 < 9000) and Right (0 < 4500 < 18000), but
                // 9000 does not activate Up.
                wrapAbove = 27000;
                range = 9000;
            }
            // Only Up needs wrapping, because its arc crosses 0. For example, with a four-way hat
            // at 31500, the value becomes -4500, which lies inside -9000 to 9000, so Up is active.
            if(direction == 0 && hatValue > wrapAbove) hatValue -= 36000;
            if(hatValue >= center + range) return false;
            if(hatValue <= center - range) return false;
            return true;
        }

        /// <summary>
        /// Splits a POV value into a -1, 0 or 1 axis value. Exact boundaries give 0: 9000 or 27000
        /// vertically, and 0 or 18000 horizontally.
        /// </summary>
        private float GetHatAxisValue(int hatValue, Rewired.Data.Mapping.AxisDirection direction) {
            if(hatValue < 0) return 0.0f;
            // Vertically, the whole upper half counts as up, including exactly 0. For example,
            // 4500 gives 1 and 13500 gives -1.
            if(direction == Rewired.Data.Mapping.AxisDirection.Vertical) {
                if(hatValue > 27000) return 1.0f;
                if(hatValue < 9000) return 1.0f;
                if(hatValue < 27000 && hatValue > 9000) return -1.0f;
                return 0.0f;
            }
            // Horizontally, right is anything strictly between 0 and 18000 and left is anything
            // above 18000. For example, 4500 gives 1 and 31500 gives -1.
            if(hatValue > 0 && hatValue < 18000) return 1.0f;
            if(hatValue > 18000) return -1.0f;
            return 0.0f;
        }

        /// <summary>
        /// Reads one button-type source entry for a custom calculation. It returns false and leaves
        /// value false when the entry is not a button source or its index is out of range.
        /// </summary>
        private bool TryReadButtonSource(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttons, out bool value) {
            value = false;
            if((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) return false;
            int id = sourceData.sourceButton;
            // Uses the same bounds as direct button reads: below ButtonCount and below 128.
            if(id < 0 || id >= ButtonCount || id >= 128) return false;
            value = buttons[id];
            return true;
        }
    }
}
