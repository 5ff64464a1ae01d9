/*
 * Decides whether mapped hardware elements on a bridged joystick read as active, using the raw
 * state in InputBuffer. IsElementActive branches on each element's source type: buttons are
 * checked against exclusion and multi-button rules, axes against a dead zone and pole, and hats
 * through IsHatDirectionPressed. Custom elements feed values gathered by TryGetButtonSource and
 * TryGetAxisSource into a calculation. Hat values are angles in hundredths of a degree, with
 * negative meaning centered. LoadHardwareMap builds HardwareMap and copies its axis and button
 * counts.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Platforms;

internal partial class JoystickInputManager : PlatformInputManager, IInputSource2 {

    private partial class BridgedJoystick : Rewired.Interfaces.IInputManagerJoystickPublic {

        /// <summary>
        /// Callers cast an integer already checked to be 1 to 32 into the enum, and 32 cases are
        /// listed here. An enum value with no case yields 0.
        /// </summary>
        private float GetRawDirectInputAxisValue(DirectInputAxis axis) {
            switch (axis) {
                case DirectInputAxis.X: return InputBuffer.Axes.X;
                case DirectInputAxis.Y: return InputBuffer.Axes.Y;
                case DirectInputAxis.Z: return InputBuffer.Axes.Z;
                case DirectInputAxis.RotationX: return InputBuffer.Axes.RotationX;
                case DirectInputAxis.RotationY: return InputBuffer.Axes.RotationY;
                case DirectInputAxis.RotationZ: return InputBuffer.Axes.RotationZ;
                // Each slider pair is read from index 0 or 1 of its array, so those arrays need at
                // least two entries.
                case DirectInputAxis.Slider0: return InputBuffer.Axes.Sliders[0];
                case DirectInputAxis.Slider1: return InputBuffer.Axes.Sliders[1];
                case DirectInputAxis.VelocityX: return InputBuffer.Axes.VelocityX;
                case DirectInputAxis.VelocityY: return InputBuffer.Axes.VelocityY;
                case DirectInputAxis.VelocityZ: return InputBuffer.Axes.VelocityZ;
                case DirectInputAxis.AngularVelocityX: return InputBuffer.Axes.AngularVelocityX;
                case DirectInputAxis.AngularVelocityY: return InputBuffer.Axes.AngularVelocityY;
                case DirectInputAxis.AngularVelocityZ: return InputBuffer.Axes.AngularVelocityZ;
                case DirectInputAxis.VelocitySlider0: return InputBuffer.Axes.VelocitySliders[0];
                case DirectInputAxis.VelocitySlider1: return InputBuffer.Axes.VelocitySliders[1];
                case DirectInputAxis.AccelerationX: return InputBuffer.Axes.AccelerationX;
                case DirectInputAxis.AccelerationY: return InputBuffer.Axes.AccelerationY;
                case DirectInputAxis.AccelerationZ: return InputBuffer.Axes.AccelerationZ;
                case DirectInputAxis.AngularAccelerationX: return InputBuffer.Axes.AngularAccelerationX;
                case DirectInputAxis.AngularAccelerationY: return InputBuffer.Axes.AngularAccelerationY;
                case DirectInputAxis.AngularAccelerationZ: return InputBuffer.Axes.AngularAccelerationZ;
                case DirectInputAxis.AccelerationSlider0: return InputBuffer.Axes.AccelerationSliders[0];
                case DirectInputAxis.AccelerationSlider1: return InputBuffer.Axes.AccelerationSliders[1];
                case DirectInputAxis.ForceX: return InputBuffer.Axes.ForceX;
                case DirectInputAxis.ForceY: return InputBuffer.Axes.ForceY;
                case DirectInputAxis.ForceZ: return InputBuffer.Axes.ForceZ;
                case DirectInputAxis.TorqueX: return InputBuffer.Axes.TorqueX;
                case DirectInputAxis.TorqueY: return InputBuffer.Axes.TorqueY;
                case DirectInputAxis.TorqueZ: return InputBuffer.Axes.TorqueZ;
                case DirectInputAxis.ForceSlider0: return InputBuffer.Axes.ForceSliders[0];
                case DirectInputAxis.ForceSlider1: return InputBuffer.Axes.ForceSliders[1];
            }
            return 0.0f;
        }

        /// <summary>
        /// buttons is indexed by button number and hats holds one angle per hat. Any source type or
        /// hat direction without a branch falls through to false.
        /// </summary>
        private bool IsElementActive(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats) {
            if(element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // Exclusion is checked first, so one held listed button makes the element inactive
                // even when its required buttons are all down.
                if(element.ignoreIfButtonsActive) {
                    for(int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                        if(buttons[element.ignoreIfButtonsActiveButtons[i]]) return false; // button active; return false
                    }
                }
                // Every listed button must be down. With required {2,5}, buttons[2] true and
                // buttons[5] false gives false. An empty list leaves passed false, so it also
                // gives false.
                if(element.requireMultipleButtons) {
                    bool passed = false;
                    for(int i = 0; i < element.requiredButtons.Length; i++) {
                        if(!buttons[element.requiredButtons[i]]) return false;
                        passed = true;
                    }
                    return passed;
                }
                int buttonIndex = element.sourceButton;
                // Out-of-range indices return false instead of indexing past the buttons array.
                if(buttonIndex < 0 || buttonIndex >= BaseButtonCount) return false;
                if(buttonIndex >= 128) return false;
                return buttons[buttonIndex];
            } else if(element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                if(element.sourceAxis <= 0 || element.sourceAxis > 32) return false; // invalid axis specified
                float value = GetRawDirectInputAxisValue((DirectInputAxis)element.sourceAxis);
                // The dead zone is inclusive. With axisDeadZone 0.2, a value of -0.15 is inactive.
                if(Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone) return false;
                // Values near zero were already rejected, so the pole only picks a side. A value
                // of 0.5 is active for Positive and inactive otherwise.
                if(element.sourceAxisPole == Pole.Positive) return value >= 0.0f;
                return value <= 0.0f;
            } else if(element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                // The index must be below both HatCount and 4.
                if(hatIndex < 0 || hatIndex >= HatCount || hatIndex >= 4) return false;
                // Directions become steps 0 to 7, clockwise from Up, with each step covering 45
                // degrees.
                switch(element.sourceHatDirection) {
                    case HatDirection.Up: return IsHatDirectionPressed(hats[hatIndex], 0, element.sourceHatType);
                    case HatDirection.UpRight: return IsHatDirectionPressed(hats[hatIndex], 1, element.sourceHatType);
                    case HatDirection.Right: return IsHatDirectionPressed(hats[hatIndex], 2, element.sourceHatType);
                    case HatDirection.DownRight: return IsHatDirectionPressed(hats[hatIndex], 3, element.sourceHatType);
                    case HatDirection.Down: return IsHatDirectionPressed(hats[hatIndex], 4, element.sourceHatType);
                    case HatDirection.DownLeft: return IsHatDirectionPressed(hats[hatIndex], 5, element.sourceHatType);
                    case HatDirection.Left: return IsHatDirectionPressed(hats[hatIndex], 6, element.sourceHatType);
                    case HatDirection.UpLeft: return IsHatDirectionPressed(hats[hatIndex], 7, element.sourceHatType);
                }
            } else if(element.sourceType == HardwareElementSourceTypeWithHat.Custom) {
                CustomCalculation calculation = element.customCalculation;
                if(calculation == null) return false; // error evaluating; return false to be safe
                if(calculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false; // result of calc is not a float; return false to be safe
                // Each usable source adds one 1 or 0 value in array order. Null entries and
                // sources that fail their Try method add nothing, so the calculation gets fewer
                // values.
                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = element.customCalculationSourceData;
                if(sourceData == null) return false;
                for(int i = 0; i < sourceData.Length; i++) {
                    if(sourceData[i] == null) continue;
                    switch(sourceData[i].sourceType) {
                        case HardwareElementSourceTypeWithHat.Button: {
                            bool value;
                            if(!TryGetButtonSource(sourceData[i], buttons, out value)) continue; // error evaluating source data; skip it
                            calculation.AddData(value ? 1.0f : 0.0f);
                            break;
                        }
                        case HardwareElementSourceTypeWithHat.Axis: {
                            float value;
                            if(!TryGetAxisSource(sourceData[i], out value)) continue; // error evaluating source data; skip it
                            // An axis counts as 1 when it is nonzero after range clipping,
                            // calibration and dead zone.
                            calculation.AddData(value != 0.0f ? 1.0f : 0.0f);
                            break;
                        }
                    }
                }
                bool result = calculation.Process(); // fire the calculation
                if(!result) return false; // error evaluating; return false to be safe
                if(calculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false; // result of calc is not a float; return false to be safe
                // Any nonzero float result means the element is active.
                return (float)calculation.Result != 0.0f;
            }
            return false; // default to false
        }

        /// <summary>
        /// Tests whether a hat angle counts as the given 45-degree step. For 8-way hats the angle
        /// must exactly equal step times 4500. For other hat types any angle strictly within 90
        /// degrees of the step counts, so for Right (9000) both 4500 and 13500 pass.
        /// </summary>
        private bool IsHatDirectionPressed(int hatValue, int step, HatType hatType) {
            if(hatValue < 0) return false; // hat centered
            // For unknown controllers, the helper may change hatType through ref. If it returns
            // false, the step is reported as not pressed.
            if(HardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(step, ref hatType)) return false;
            const int standardHatStepSize = 4500; // 360 / 8 * 100
            // Step 3 (DownRight) gives 13500, meaning 135 degrees.
            int hatStepSize = standardHatStepSize * step;
            if(hatType == HatType.Standard8Way && hatValue != hatStepSize) return false; // not exact match - hat type is 8-way and the value is not an exact match
            int wrapThreshold;
            int rangeOffset;
            if(hatType == HatType.Standard8Way) {
                wrapThreshold = 31500;
                rangeOffset = 4500; // 45 * 100
            } else {
                wrapThreshold = 27000;
                rangeOffset = 9000; // 90 * 100
            }
            // For Up, angles just below 360 are moved below zero so they fall in Up's window. For
            // a non-8-way hat, 31500 becomes -4500, which lies inside (-9000, 9000). An exact
            // 27000 is not moved, so Left does not count as Up.
            if(step == 0 && hatValue > wrapThreshold) hatValue -= 36000;
            return hatValue < hatStepSize + rangeOffset && hatValue > hatStepSize - rangeOffset;
        }

        /// <summary>
        /// Turns a hat angle into -1, 0 or +1 for one axis. Vertical gives +1 for angles within 90
        /// degrees of up and -1 near down. Exactly 9000 and 27000 give 0. Horizontal gives +1
        /// strictly between 0 and 18000, -1 above 18000, and 0 at 0 or 18000. For 4500, both axes
        /// give 1.
        /// </summary>
        private float HatAngleToAxis(int hatValue, AxisDirection direction) {
            if(hatValue < 0) return 0.0f; // hat centered
            if(direction == AxisDirection.Vertical) {
                if(hatValue > 27000 || hatValue < 9000) return 1.0f;
                if(hatValue > 9000 && hatValue < 27000) return -1.0f;
                return 0.0f;
            }
            if(hatValue > 0 && hatValue < 18000) return 1.0f;
            if(hatValue > 18000) return -1.0f;
            return 0.0f;
        }

        // Only handles Button calcs.
        private bool TryGetButtonSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, bool[] buttons, out bool value) {
            // value stays false on each failure path, so callers can skip the entry without
            // reading it.
            value = false;
            if(data.sourceType != HardwareElementSourceTypeWithHat.Button) return false;
            int buttonIndex = data.sourceButton;
            // Same bounds as the button branch of IsElementActive, including the hard limit of
            // 128.
            if(buttonIndex < 0 || buttonIndex >= BaseButtonCount) return false;
            if(buttonIndex >= 128) return false;
            value = buttons[buttonIndex];
            return true;
        }

        private bool TryGetAxisSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, out float value) {
            value = 0.0f;
            if(data.sourceType != HardwareElementSourceTypeWithHat.Axis) return false;
            if(data.sourceAxis <= 0 || data.sourceAxis > 32) return false; // invalid axis specified
            value = GetRawDirectInputAxisValue((DirectInputAxis)data.sourceAxis);

            // Half-range sources clip away the opposite sign before calibration. Positive turns
            // -0.3 into 0, and any other range passes the value through.
            switch(data.sourceAxisRange) {
                case AxisRange.Positive:
                    if(value < 0.0f) value = 0.0f;
                    break;

                case AxisRange.Negative:
                    if(value > 0.0f) value = 0.0f;
                    break;
            }

            // Standard calibration uses a fixed -1 to +1 range around axisZero. FirstFrameScale
            // uses the stored axisMin and axisMax instead. Both pass the dead zone and invert
            // flag.
            if(data.axisCalibrationType == AxisCalibrationType.Standard) {
                value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, data.axisZero, -1.0f, +1.0f, data.axisDeadZone
                    , data.invert, false, AxisSensitivityType.Linear, 1.0f, null);
            } else if(data.axisCalibrationType == AxisCalibrationType.FirstFrameScale) {
                value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, data.axisZero, data.axisMin, data.axisMax, data.axisDeadZone
                    , data.invert, false, AxisSensitivityType.Linear, 1.0f, null);
            } else if(data.axisCalibrationType == AxisCalibrationType.None) {
                // With no calibration only a plain inclusive dead zone applies, and invert is not
                // used. Any other calibration type keeps the clipped raw value and still succeeds.
                if(data.axisDeadZone > 0.0f) {
                    if(Rewired.Utils.MathTools.Abs(value) <= data.axisDeadZone) value = 0.0f;
                }
            }
            return true;
        }

        /// <summary>
        /// Only six element codes map to a device type, and every other code gives Unknown.
        /// </summary>
        private ControlDeviceType ToControlDeviceType(JoystickElementCode elementCode) {
            if(elementCode == JoystickElementCode.Element19) return ControlDeviceType.Keyboard;
            if(elementCode == JoystickElementCode.Element20) return ControlDeviceType.GameController;
            if(elementCode == JoystickElementCode.Element21) return ControlDeviceType.Joystick;
            if(elementCode == JoystickElementCode.Element18) return ControlDeviceType.Mouse;
            if(elementCode == JoystickElementCode.Element23) return ControlDeviceType.Wheel;
            if(elementCode == JoystickElementCode.Element22) return ControlDeviceType.FlightStick;
            return ControlDeviceType.Unknown;
        }

        /// <summary>
        /// The map comes from the factory given the current hardware info.
        /// </summary>
        private void LoadHardwareMap() {
            HardwareMap = HardwareMapFactory(CreateHardwareInfo());
            // On failure the method logs and returns, leaving AxisCount and ButtonCount at their
            // previous values.
            if(HardwareMap == null) {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            this.AxisCount = HardwareMap.axisCount;
            this.ButtonCount = HardwareMap.buttonCount;
        }
    }
}
