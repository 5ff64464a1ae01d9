/*
 * Evaluates one device's mapped hardware elements against the button and hat states the caller
 * passes in, producing either an axis value or a pressed/not-pressed result. GetElementAxisValue
 * and IsButtonSourceActive each switch on an element's source type. Axes are read live through
 * GetDirectAxisValue, which maps each DirectInputAxis to a field of RawSource.AxisValues. Hats are
 * given as angles in hundredths of a degree clockwise from up, with negative meaning centered;
 * IsHatDirectionActive and ConvertHatAngleToAxis interpret them. Custom calculations are fed one
 * value per usable source entry, in array order, then processed, and only a float result is
 * accepted.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager {
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {
        #region GetElementAxisValue

        /// <summary>
        /// Gets the value of an axis element.
        /// </summary>
        /// <returns></returns>
        private float GetElementAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axisElement, bool[] prevButtons, int[] prevHats) {
            // Every path that cannot produce a value yields 0, including source types not handled
            // here.
            switch(axisElement.sourceType) {
                case HardwareElementSourceTypeWithHat.Axis: { // Axis: no custom calculation
                        if(axisElement.sourceAxis <= 0) return 0.0f; // null axis element
                        // Indexes of 32 or more fall through to the break and the final return of
                        // 0.
                        if(axisElement.sourceAxis < 32 /* max num axes */) return GetDirectAxisValue((DirectInputAxis)axisElement.sourceAxis);
                    }
                    break;
                case HardwareElementSourceTypeWithHat.Button: { // Button: no custom calculation
                        int buttonId = axisElement.sourceButton;
                        // A button index must lie below both the device's button count and 128,
                        // the size assumed for prevButtons.
                        if(buttonId < 0 || buttonId >= buttonCount || buttonId >= 128) return 0.0f; // null button
                        bool isPressed = prevButtons[buttonId];
                        if(!isPressed) return 0.0f; // button is not pressed
                        // A pressed button gives a digital full deflection whose sign comes from
                        // the element's pole: +1 for Positive, -1 for anything else.
                        return (axisElement.buttonAxisContribution == Pole.Positive) ? 1.0f : -1.0f;
                    }
                // Only the first four hats are read, and a negative angle means the hat is
                // centered.
                case HardwareElementSourceTypeWithHat.Hat: { // Hat: no custom calculation
                        int hatId = axisElement.sourceHat;
                        if(hatId < 0 || hatId >= hatCount) return 0.0f; // null hat
                        if(hatId >= 4) return 0.0f; // unsupported hat
                        int angle = prevHats[hatId];
                        if(angle < 0) return 0.0f; // null hat
                        float value;
                        // The hat angle collapses to -1, 0 or +1 along one axis. For example,
                        // 31500 (up-left) gives +1 vertically and -1 horizontally.
                        if(axisElement.sourceHatDirection == AxisDirection.Horizontal) value = ConvertHatAngleToAxis(angle, AxisDirection.Horizontal);
                        else value = ConvertHatAngleToAxis(angle, AxisDirection.Vertical);
                        // Positive keeps only values of 0 or more, Full keeps everything, and any
                        // other range keeps only values of 0 or less.
                        if(axisElement.sourceHatRange == AxisRange.Positive) {
                            if(value < 0f) return 0.0f; // Only positive, axis is not in positive range.
                        } else if(axisElement.sourceHatRange != AxisRange.Full) {
                            if(value > 0f) return 0.0f; // Only negative, axis is not in negative range.
                        }
                        // Inversion comes after the range filter, so a Negative-range element with
                        // invert turns a down press (angle 18000, vertical -1) into +1.
                        if(axisElement.invert) value *= -1f;
                        return value;
                    }
                // The calculation object receives data through AddData and is then run by Process,
                // so the inputs must all be added before processing.
                case HardwareElementSourceTypeWithHat.CustomCalculation: { // Custom Calculation
                        CustomCalculation customCalculation = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)axisElement).customCalculation;
                        if(customCalculation == null) return 0.0f; // no calculation
                        // The calculation is skipped unless its declared result type is float. The
                        // result's actual type is checked again after processing.
                        if(customCalculation.ResultType != TypeWrapper.DataType.Single) return 0.0f; // result is not float

                        HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)axisElement).customCalculationSourceData;
                        if(sourceData == null) return 0.0f; // no data

                        // Only axis source entries are fed in. Null entries, other source types
                        // and entries for which ComputeAxisValue reports failure are all skipped
                        // without stopping the loop.
                        for(int i = 0; i < sourceData.Length; i++) {
                            var sourceDataElement = sourceData[i];
                            if(sourceDataElement == null) continue;
                            if((HardwareElementSourceTypeWithHat)sourceDataElement.sourceType != HardwareElementSourceTypeWithHat.Axis) continue; // only axes are added
                            float value;
                            if(!ComputeAxisValue(sourceDataElement, out value)) continue;
                            customCalculation.AddData(value); // add axis element value to calculation
                        }
                        // A failed Process, or a result that is not a float, gives 0 rather than a
                        // partial value.
                        if(!customCalculation.Process()) return 0.0f;
                        if(customCalculation.Result.type != TypeWrapper.DataType.Single) return 0.0f;
                        return (float)customCalculation.Result;
                    }
                default: break;
            }
            // This is reached by axis indexes out of range and by unhandled source types.
            return 0.0f;
        }

        /// <summary>
        /// Gets the value of a single axis.
        /// </summary>
        /// <param name="axis">Axis.</param>
        private float GetDirectAxisValue(DirectInputAxis axis) {
            // Each DirectInput axis reads a fixed field or array slot of the raw source's axis
            // values at call time. These values are not cached between calls.
            switch(axis) {
                case DirectInputAxis.X: return RawSource.AxisValues.LeftTrigger;
                case DirectInputAxis.Y: return RawSource.AxisValues.PrimaryAxisY;
                case DirectInputAxis.Z: return RawSource.AxisValues.LeftStickX;
                case DirectInputAxis.RotationX: return RawSource.AxisValues.LeftStickY;
                case DirectInputAxis.RotationY: return RawSource.AxisValues.RightStickX;
                case DirectInputAxis.RotationZ: return RawSource.AxisValues.RightStickY;
                case DirectInputAxis.Slider1: return RawSource.AxisValues.StickAxes[0];
                case DirectInputAxis.Slider2: return RawSource.AxisValues.StickAxes[1];
                case DirectInputAxis.VelocityX: return RawSource.AxisValues.Dial;
                case DirectInputAxis.VelocityY: return RawSource.AxisValues.QuaternaryAxisY;
                case DirectInputAxis.VelocityZ: return RawSource.AxisValues.Brake;
                case DirectInputAxis.AngularVelocityX: return RawSource.AxisValues.Clutch;
                case DirectInputAxis.AngularVelocityY: return RawSource.AxisValues.QuinaryAxisY;
                case DirectInputAxis.AngularVelocityZ: return RawSource.AxisValues.Handbrake;
                case DirectInputAxis.VelocitySlider1: return RawSource.AxisValues.HatValues[0];
                case DirectInputAxis.VelocitySlider2: return RawSource.AxisValues.HatValues[1];
                case DirectInputAxis.AccelerationX: return RawSource.AxisValues.Pitch;
                case DirectInputAxis.AccelerationY: return RawSource.AxisValues.Roll;
                case DirectInputAxis.AccelerationZ: return RawSource.AxisValues.SenaryAxisZ;
                case DirectInputAxis.AngularAccelerationX: return RawSource.AxisValues.SeptenaryAxisX;
                case DirectInputAxis.AngularAccelerationY: return RawSource.AxisValues.SeptenaryAxisY;
                case DirectInputAxis.AngularAccelerationZ: return RawSource.AxisValues.SeptenaryAxisZ;
                case DirectInputAxis.AccelerationSlider1: return RawSource.AxisValues.DpadAxes[0];
                case DirectInputAxis.AccelerationSlider2: return RawSource.AxisValues.DpadAxes[1];
                case DirectInputAxis.ForceX: return RawSource.AxisValues.Gas;
                case DirectInputAxis.ForceY: return RawSource.AxisValues.OctonaryAxisY;
                case DirectInputAxis.ForceZ: return RawSource.AxisValues.Lift;
                case DirectInputAxis.TorqueX: return RawSource.AxisValues.NonaryAxisY;
                case DirectInputAxis.TorqueY: return RawSource.AxisValues.NonaryAxisZ;
                case DirectInputAxis.TorqueZ: return RawSource.AxisValues.DenaryAxisX;
                case DirectInputAxis.ForceSlider1: return RawSource.AxisValues.SampleValues[0];
                case DirectInputAxis.ForceSlider2: return RawSource.AxisValues.SampleValues[1];
            }
            // Any DirectInputAxis value without a case here, including 0, reads as a resting axis.
            return 0f; // bad axis
        }
        #endregion

        #region IsButtonSourceActive
        /// <summary>
        /// Decides whether a mapped button element counts as pressed, reading buttons and hats from
        /// the supplied arrays and axes live. Anything that can't be resolved returns false.
        /// </summary>
        private bool IsButtonSourceActive(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base buttonElement, bool[] prevButtons, int[] prevHats) {
            switch(buttonElement.sourceType) {
                case HardwareElementSourceTypeWithHat.Button: { // Button: No custom calculation
                        // First check if any buttons prevent this one from returning true
                        if(buttonElement.ignoreIfButtonsActive) {
                            // Any one pressed button in the ignore list suppresses this element.
                            // This check runs before the required-buttons or single-button test.
                            for(int i = 0; i < buttonElement.ignoreIfButtonsActiveButtons.Length; i++) {
                                if(prevButtons[buttonElement.ignoreIfButtonsActiveButtons[i]]) return false;
                            }
                        }
                        // In chord mode every listed button must be pressed. The match flag makes
                        // an empty required list return false rather than true.
                        if(buttonElement.requireMultipleButtons) {
                            bool match = false; // assume start with false
                            for(int i = 0; i < buttonElement.requiredButtons.Length; i++) {
                                // Must match all buttons
                                if(!prevButtons[buttonElement.requiredButtons[i]]) return false; // this one didn't match, fail
                                match = true; // found at least one match so set to true
                            }
                            if(match) return true; // all buttons matched
                            return false; // there weren't any buttons set, fail
                        } else {
                            // Single-button mode uses the same bounds as the axis path: below both
                            // the button count and 128.
                            int buttonId = buttonElement.sourceButton;
                            if(buttonId < 0 || buttonId >= buttonCount || buttonId >= 128) return false; // null button
                            return prevButtons[buttonId];
                        }
                    }
                case HardwareElementSourceTypeWithHat.Axis: { // Axis: No custom calculation
                        // Axis indexes from 1 through 32 are accepted here.
                        if(buttonElement.sourceAxis <= 0 || buttonElement.sourceAxis > 32 /* max num axes */) return false; // null axis
                        float value = GetDirectAxisValue((DirectInputAxis)buttonElement.sourceAxis);
                        // Values inside the dead zone never count, whatever the pole. With a dead
                        // zone of 0.2, a value of -0.15 is inactive.
                        if(MathTools.Abs(value) <= buttonElement.axisDeadZone) return false;
                        // Past the dead zone, the sign must match the pole. For example, -0.5 is
                        // active for a Negative pole but not for a Positive one.
                        if(buttonElement.sourceAxisPole == Pole.Positive) {
                            if(value < 0f) return false;
                        } else {
                            if(value > 0f) return false;
                        }
                    }
                    return true;
                case HardwareElementSourceTypeWithHat.Hat: { // Hat: No custom calculation
                        int hatId = buttonElement.sourceHat;
                        if(hatId < 0 || hatId >= hatCount) return false; // null hat
                        if(hatId >= 4) return false; // unsupported hat
                        int angle = prevHats[hatId];
                        // Directions are numbered clockwise in 45-degree steps from up = 0, so
                        // right is 2, down is 4, left is 6, and odd numbers are the diagonals.
                        switch(buttonElement.sourceHatDirection) {
                            case HatDirection.Up: return IsHatDirectionActive(angle, 0, buttonElement.sourceHatType);
                            case HatDirection.Right: return IsHatDirectionActive(angle, 2, buttonElement.sourceHatType);
                            case HatDirection.Down: return IsHatDirectionActive(angle, 4, buttonElement.sourceHatType);
                            case HatDirection.Left: return IsHatDirectionActive(angle, 6, buttonElement.sourceHatType);
                            case HatDirection.UpRight: return IsHatDirectionActive(angle, 1, buttonElement.sourceHatType);
                            case HatDirection.DownRight: return IsHatDirectionActive(angle, 3, buttonElement.sourceHatType);
                            case HatDirection.DownLeft: return IsHatDirectionActive(angle, 5, buttonElement.sourceHatType);
                            case HatDirection.UpLeft: return IsHatDirectionActive(angle, 7, buttonElement.sourceHatType);
                        }
                    }
                    // A hat direction outside the eight listed cases ends here and returns false.
                    break;
                case HardwareElementSourceTypeWithHat.CustomCalculation: { // Custom Calculation
                        CustomCalculation customCalculation = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)buttonElement).customCalculation;
                        if(customCalculation == null) return false; // no calculation
                        if(customCalculation.ResultType != TypeWrapper.DataType.Single) return false; // result is not float
                        HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)buttonElement).customCalculationSourceData;
                        if(sourceData == null) return false; // no data
                        // Button and axis sources are both reduced to 1 or 0 before being added.
                        // Null entries, entries with other source types and entries whose compute
                        // call fails are skipped.
                        for(int i = 0; i < sourceData.Length; i++) {
                            var sourceDataElement = sourceData[i];
                            if(sourceDataElement == null) continue;
                            switch((HardwareElementSourceTypeWithHat)sourceDataElement.sourceType) {
                                case HardwareElementSourceTypeWithHat.Button: { // Button
                                        bool value;
                                        if(!ComputeButtonValue(sourceDataElement, prevButtons, out value)) continue;
                                        customCalculation.AddData(value ? 1.0f : 0.0f);
                                    }
                                    break;
                                case HardwareElementSourceTypeWithHat.Axis: { // Axis
                                        float value;
                                        if(!ComputeAxisValue(sourceDataElement, out value)) continue;
                                        // An axis source counts as 1 for any nonzero value, with
                                        // no dead zone applied.
                                        customCalculation.AddData(value != 0f ? 1f : 0f);
                                    }
                                    break;
                            }
                        }
                        if(!customCalculation.Process()) return false;
                        if(customCalculation.Result.type != TypeWrapper.DataType.Single) return false;
                        // Any nonzero float result means pressed.
                        return (float)customCalculation.Result != 0f;
                    }
                default: break;
            }
            return false;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Tests whether a hat angle, in hundredths of a degree, selects the given direction index
        /// (0 to 7, each worth 4500). Eight-way hats need an exact match, while four-way hats
        /// accept anything strictly within 9000 either side.
        /// </summary>
        private bool IsHatDirectionActive(int angle, int direction, HatType type) {
            if(angle < 0) return false; // null hat

            // For unknown controllers a helper may change the hat type through the ref parameter.
            // If it returns false, the direction is treated as inactive.
            if(hardwareMap.isUnknownController) {
                if(!InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref type)) return false;
            }

            // The index becomes a target angle, for example direction 3 (down-right) gives 13500.
            int hatMatchAngle = 4500 * direction;
            int wrapAngle;
            int hatMatchAngleRange;
            // An eight-way hat must report the exact angle. Given that, the range checks below
            // always pass, except for up at angle 0, which the wrap step leaves alone.
            if(type == HatType.Way8) {
                if(angle != hatMatchAngle) return false;
                wrapAngle = 31500;
                hatMatchAngleRange = 4500;
            } else {
                // On a four-way hat the diagonal angles also count for the neighbouring
                // directions. For example, right (9000) is active for any angle strictly between 0
                // and 18000, including 4500 and 13500.
                wrapAngle = 27000;
                hatMatchAngleRange = 9000;
            }

            // For up, large angles are shifted below zero so they fall inside the window. For
            // example, 31500 becomes -4500, which lies within the four-way range of -9000 to 9000.
            if(direction == 0 && angle > wrapAngle) angle -= 36000; // wrap around up

            // Both bounds are exclusive, so on a four-way hat, up rejects exactly 9000 and 27000.
            if(angle >= hatMatchAngle + hatMatchAngleRange) return false;
            if(angle <= hatMatchAngle - hatMatchAngleRange) return false;
            return true;
        }

        /// <summary>
        /// Gets a hat axis value from a hat angle.
        /// up: 0, right: 9000, down: 18000, left: 27000
        /// </summary>
        /// <returns>The hat axis value from angle.</returns>
        /// <param name="angle">Angle.</param>
        /// <param name="direction">Direction.</param>
        private float ConvertHatAngleToAxis(int angle, AxisDirection direction) {
            // A negative angle means the hat is centered, which gives 0.
            if(angle < 0) return 0f;
            // Up counts as positive. Angles below 9000 or above 27000 give +1, angles strictly
            // between give -1, and exactly 9000 or 27000 (pure right or left) give 0.
            if(direction == AxisDirection.Vertical) {
                if(angle > 27000 || angle < 9000) return 1.0f;
                if(angle < 27000 && angle > 9000) return -1.0f;
                return 0f;
            }
            // Right counts as positive. Angles strictly between 0 and 18000 give +1, angles above
            // 18000 give -1, and exactly 0 or 18000 (pure up or down) give 0.
            if(angle > 0 && angle < 18000) return 1.0f;
            if(angle > 18000) return -1.0f;
            return 0f;
        }

        #endregion
    }
}
