/*
 * Turns raw DirectInput readings into the mapped axis and button states of one joystick device.
 * Each hardware-map element names one source: an axis, a button, a hat or a custom calculation.
 * EvaluateAxis and EvaluateButton read that source from the button and hat arrays passed in, or,
 * for axes, from GetDirectInputAxisValue. Hat sources go through IsHatDirectionActive for buttons
 * and GetHatAxisValue for axes. Both read a hat as an angle in hundredths of a degree, with 36000
 * a full turn and a negative value meaning centered. UpdateButton stores each button result in
 * buttonStates and raises anyButtonPressed.
 */
using UnityEngine;
using Rewired;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Platform_RawOrDirectInput = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;
internal partial class DirectInputJoystickManager : PlatformInputManager, IInputSource2 {
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {
        void UpdateButton (Platform_RawOrDirectInput.Button_Base element, int index, bool[] buttonValues, int[] hatValues)
        {
            // The hardware map must not address more buttons than the device was set up with. An
            // out-of-range index aborts the update with an exception rather than writing past
            // buttonStates.
            if (index >= MappedButtonCount) throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonStates[index] = EvaluateButton(element, buttonValues, hatValues);
            // This method only ever sets the flag to true, so one pressed button in a pass keeps
            // it true for the rest of that pass.
            if (!anyButtonPressed && buttonStates[index]) anyButtonPressed = true;
        }

        /// <summary>
        /// Returns the mapped axis value, or 0 for any source that is out of range, missing or of
        /// an unhandled type.
        /// </summary>
        float EvaluateAxis (Platform_RawOrDirectInput.Axis_Base element, bool[] buttonValues, int[] hatValues)
        {
            if (element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Only DirectInput axis ids 1 to 32 are accepted before the cast, so any other id
                // reads as a resting axis.
                if (element.sourceAxis <= 0) return 0.0f;
                if (element.sourceAxis > 32) return 0.0f;
                float axisValue = GetDirectInputAxisValue((DirectInputAxis) element.sourceAxis);
                return axisValue;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0) return 0.0f;
                // The index must lie within both the controller's reported button count and the
                // 128-entry limit of buttonValues.
                if (buttonIndex >= ControllerButtonCount) return 0.0f;
                if (buttonIndex >= 128) return 0.0f;
                bool pressed = buttonValues[buttonIndex];
                float value = pressed ? 1.0f : 0.0f;
                // A button feeding an axis gives 1 when pressed. With a negative contribution it
                // gives -1, so two buttons can drive opposite halves of one axis.
                if (element.buttonAxisContribution == Pole.Negative) value *= -1.0f;
                return value;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                // At most four hats are read, indices 0 to 3, and never past the number the
                // controller reports.
                if (hatIndex < 0 || hatIndex >= ControllerHatCount) return 0.0f;
                if (hatIndex > 3) return 0.0f;
                int hatValue = hatValues[hatIndex];
                if (hatValue < 0) return 0.0f;
                float value = GetHatAxisValue(hatValue, element.sourceHatDirection);
                // A half-range hat axis keeps only its own sign. For example, with a Positive
                // range, a hat pointing down on a vertical axis gives -1 from GetHatAxisValue, and
                // this branch turns that into 0.
                if (element.sourceHatRange != AxisRange.Full) {
                    if (element.sourceHatRange == AxisRange.Positive) {
                        if (value < 0f) return 0.0f;
                    } else {
                        if (value > 0f) return 0.0f;
                    }
                }
                // Inversion is applied after range filtering, so the range test always sees the
                // hat's own sign.
                if (element.invert) value *= -1.0f;
                return value;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation calculation = element.customCalculation;
                if (calculation == null) return 0.0f;
                if (calculation.ResultType != TypeWrapper.DataType.Float) return 0.0f;
                Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceDataList = element.customCalculationSourceData;
                if (sourceDataList == null) return 0.0f;
                // Only axis sources are passed to the calculation here. Null entries, entries of
                // other types and axes that TryGetAxisValue cannot read are skipped, so the
                // calculation receives its inputs in list order minus those gaps.
                foreach (Platform_RawOrDirectInput.CustomCalculationSourceData sourceData in sourceDataList) {
                    if (sourceData == null) continue;
                    HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat) sourceData.sourceType;
                    switch (sourceType) {
                    case HardwareElementSourceTypeWithHat.Axis:
                        float sourceAxisValue;
                        if (!TryGetAxisValue(sourceData, out sourceAxisValue)) continue;
                        calculation.AddData(sourceAxisValue);
                        break;
                    }
                }
                // The result is used only if processing succeeds and still yields a float.
                // Otherwise the axis reads 0.
                bool setSuccessfully = calculation.Process();
                if (!setSuccessfully) return 0.0f;
                if (calculation.Result.type != TypeWrapper.DataType.Float) return 0.0f;
                return (float) calculation.Result;
            }
            return 0f;
        }

        /// <summary>
        /// Maps each DirectInput axis id to a fixed slot of ElementMap.ValueSamples. Ids with no
        /// case, including values the caller already filtered out, read as 0.
        /// </summary>
        float GetDirectInputAxisValue (DirectInputAxis axis) {
            switch (axis) {
                case DirectInputAxis.X : return ElementMap.ValueSamples.AxisRightStickX;
                case DirectInputAxis.Y : return ElementMap.ValueSamples.AxisRightStickY;
                case DirectInputAxis.Z : return ElementMap.ValueSamples.AxisTriggerLeft;
                case DirectInputAxis.RotationX : return ElementMap.ValueSamples.AxisTriggerRight;
                case DirectInputAxis.RotationY : return ElementMap.ValueSamples.AxisLeftStickY;
                case DirectInputAxis.RotationZ : return ElementMap.ValueSamples.AxisLeftStickX;
                case DirectInputAxis.Slider1 : return ElementMap.ValueSamples.AxisValues[0];
                case DirectInputAxis.Slider2 : return ElementMap.ValueSamples.AxisValues[1];
                case DirectInputAxis.VelocityX : return ElementMap.ValueSamples.AxisFaceA;
                case DirectInputAxis.VelocityY : return ElementMap.ValueSamples.AxisFaceB;
                case DirectInputAxis.VelocityZ : return ElementMap.ValueSamples.AxisFaceC;
                case DirectInputAxis.AngularVelocityX : return ElementMap.ValueSamples.AxisFaceD;
                case DirectInputAxis.AngularVelocityY : return ElementMap.ValueSamples.AxisBumperLeft;
                case DirectInputAxis.AngularVelocityZ : return ElementMap.ValueSamples.AxisBumperRight;
                case DirectInputAxis.VelocitySlider1 : return ElementMap.ValueSamples.SliderValues[0];
                case DirectInputAxis.VelocitySlider2 : return ElementMap.ValueSamples.SliderValues[1];
                case DirectInputAxis.AccelerationX : return ElementMap.ValueSamples.AccelX;
                case DirectInputAxis.AccelerationY : return ElementMap.ValueSamples.AccelY;
                case DirectInputAxis.AccelerationZ : return ElementMap.ValueSamples.AccelZ;
                case DirectInputAxis.AngularAccelerationX : return ElementMap.ValueSamples.AccelW;
                case DirectInputAxis.AngularAccelerationY : return ElementMap.ValueSamples.AxisMiscE;
                case DirectInputAxis.AngularAccelerationZ : return ElementMap.ValueSamples.AxisMiscF;
                case DirectInputAxis.AccelerationSlider1 : return ElementMap.ValueSamples.HatValues[0];
                case DirectInputAxis.AccelerationSlider2 : return ElementMap.ValueSamples.HatValues[1];
                case DirectInputAxis.ForceX : return ElementMap.ValueSamples.AxisGyroX;
                case DirectInputAxis.ForceY : return ElementMap.ValueSamples.AxisGyroY;
                case DirectInputAxis.ForceZ : return ElementMap.ValueSamples.AxisGyroZ;
                case DirectInputAxis.TorqueX : return ElementMap.ValueSamples.AxisAccelX;
                case DirectInputAxis.TorqueY : return ElementMap.ValueSamples.AxisAccelY;
                case DirectInputAxis.TorqueZ : return ElementMap.ValueSamples.AxisAccelZ;
                case DirectInputAxis.ForceSlider1 : return ElementMap.ValueSamples.DpadAxes[0];
                case DirectInputAxis.ForceSlider2 : return ElementMap.ValueSamples.DpadAxes[1];
            }
            return 0.0f;
        }

        /// <summary>
        /// Returns whether the mapped element counts as pressed. Failed range checks, null data and
        /// unmatched hat directions all give false.
        /// </summary>
        bool EvaluateButton (Platform_RawOrDirectInput.Button_Base element, bool[] buttonValues, int[] hatValues)
        {
            if (element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                if (element.sourceAxis <= 0) return false;
                if (element.sourceAxis > 32) return false;
                float axisValue = GetDirectInputAxisValue((DirectInputAxis) element.sourceAxis);
                // The value must exceed the dead zone in magnitude and match the configured pole.
                // For example, with a dead zone of 0.2, a value of -0.5 is pressed for a Negative
                // pole but not for a Positive one, and -0.15 is pressed for neither.
                if (MathTools.Abs(axisValue) <= element.axisDeadZone) return false;
                if (element.sourceAxisPole == Pole.Negative) {
                    if (axisValue > 0f) return false;
                } else {
                    if (axisValue < 0f) return false;
                }
                return true;
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // Any listed button held down blocks this element. That lets a button count as
                // pressed only when it is not part of a held combination.
                if (element.ignoreIfButtonsActive) {
                    for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                        if (buttonValues[element.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }
                // Every listed button must be down together. An empty list yields false through
                // anyRequired, so a combination with no buttons never fires.
                if (element.requireMultipleButtons) {
                    bool anyRequired = false;
                    for (int i = 0; i < element.requiredButtons.Length; i++) {
                        if (!buttonValues[element.requiredButtons[i]]) return false;
                        anyRequired = true;
                    }
                    return anyRequired;
                }
                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0) return false;
                if (buttonIndex >= ControllerButtonCount) return false;
                if (buttonIndex >= 128) return false;
                return buttonValues[buttonIndex];
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if (hatIndex < 0) return false;
                if (hatIndex >= ControllerHatCount) return false;
                if (hatIndex > 3) return false;
                int hatValue = hatValues[hatIndex];
                // The eight directions map to 45-degree steps clockwise from Up, index 0, to
                // UpLeft, index 7. A direction with no case leaves the switch and returns false at
                // the end of the method.
                switch (element.sourceHatDirection) {
                    case HatDirection.Up: return IsHatDirectionActive(hatValue, 0, element.sourceHatType);
                    case HatDirection.Right: return IsHatDirectionActive(hatValue, 2, element.sourceHatType);
                    case HatDirection.Down: return IsHatDirectionActive(hatValue, 4, element.sourceHatType);
                    case HatDirection.Left: return IsHatDirectionActive(hatValue, 6, element.sourceHatType);
                    case HatDirection.UpRight: return IsHatDirectionActive(hatValue, 1, element.sourceHatType);
                    case HatDirection.DownRight: return IsHatDirectionActive(hatValue, 3, element.sourceHatType);
                    case HatDirection.DownLeft: return IsHatDirectionActive(hatValue, 5, element.sourceHatType);
                    case HatDirection.UpLeft: return IsHatDirectionActive(hatValue, 7, element.sourceHatType);
                }
            } else if (element.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation calculation = element.customCalculation;
                if (calculation == null) return false;
                if (calculation.ResultType != TypeWrapper.DataType.Float) return false;
                Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceDataList = element.customCalculationSourceData;
                if (sourceDataList == null) return false;
                foreach (Platform_RawOrDirectInput.CustomCalculationSourceData sourceData in sourceDataList) {
                    if (sourceData == null) continue;
                    HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat) sourceData.sourceType;
                    switch (sourceType) {
                    case HardwareElementSourceTypeWithHat.Axis:
                        float sourceAxisValue;
                        if (!TryGetAxisValue(sourceData, out sourceAxisValue)) continue;
                        // Axis sources are reduced to 1 for any nonzero value and to 0 otherwise.
                        // The calculation therefore sees on/off inputs just as it does for button
                        // sources.
                        calculation.AddData(sourceAxisValue != 0.0f ? 1.0f : 0.0f);
                        break;
                    case HardwareElementSourceTypeWithHat.Button:
                        bool sourceButtonValue;
                        if (!TryGetButtonValue(sourceData, buttonValues, out sourceButtonValue)) continue;
                        calculation.AddData(sourceButtonValue ? 1.0f : 0.0f);
                        break;
                    }
                }
                bool setSuccessfully = calculation.Process();
                if (!setSuccessfully) return false;
                if (calculation.Result.type != TypeWrapper.DataType.Float) return false;
                // Any nonzero float result counts as pressed.
                return (float) calculation.Result != 0f;
            }
            return false;
        }

        /// <summary>
        /// Tests whether a hat angle lies inside the window of the direction at directionIndex
        /// times 4500. A negative angle, meaning centered, never matches.
        /// </summary>
        bool IsHatDirectionActive (int hatValue, int directionIndex, HatType hatType)
        {
            if (hatValue < 0) return false;
            if (hardwareMap.isUnknownController == true) {
                // For a map of an unknown controller, InputTools may reject the direction outright
                // or change hatType through the ref parameter before the window test runs.
                if (InputTools.HandleForced4WayHatsOnUnknownControllers(directionIndex, ref hatType) == false) return false;
            }
            int directionAngle = 4500 * directionIndex;
            // A HalfDiagonal hat matches only its exact angle. For example, Right matches 9000 but
            // not 4500, so a diagonal does not also count as its neighbouring straight directions.
            if (hatType == HatType.HalfDiagonal && hatValue != directionAngle) return false;
            if (hatType == HatType.HalfDiagonal) {
                int wrapThreshold = 31500;
                int tolerance = 4500;
                // Up, index 0, sits at the wrap point. Angles near 36000 are shifted down by a
                // full turn so that the window can extend below zero.
                if (directionIndex == 0 && hatValue > wrapThreshold) {
                    hatValue -= 36000;
                }
                if (hatValue >= directionAngle + tolerance) return false;
                if (hatValue <= directionAngle - tolerance) return false;
                return true;
            } else {
                // Any other hat type uses a window of 9000 on each side, exclusive at both ends.
                // For example, Right accepts 0 < angle < 18000, so 4500 counts while 0 and 18000
                // do not. For Up, 31500 becomes -4500 after wrapping and counts, while 27000 is
                // not wrapped and fails.
                int wrapThreshold = 27000;
                int tolerance = 9000;
                if (directionIndex == 0 && hatValue > wrapThreshold) {
                    hatValue -= 36000;
                }
                if (hatValue >= directionAngle + tolerance) return false;
                if (hatValue <= directionAngle - tolerance) return false;
                return true;
            }
        }

        /// <summary>
        /// Converts a hat angle to -1, 0 or 1 on one axis, with up and right positive. For example,
        /// 4500, up-right, gives 1 on both axes.
        /// </summary>
        float GetHatAxisValue (int hatValue, AxisDirection direction)
        {
            if (hatValue < 0) return 0f; // center
            if (direction == AxisDirection.Vertical) {
                // The vertical axis is 1 above 27000 or below 9000, which covers 0 for straight
                // up, and -1 strictly between them. Exactly 9000 or 27000, straight right or left,
                // gives 0.
                if (hatValue > 27000 || hatValue < 9000) return 1f;
                if (hatValue < 27000 && hatValue > 9000) return -1f;
                return 0f;
            } else {
                // The horizontal axis is 1 strictly between 0 and 18000 and -1 above 18000.
                // Straight up at 0 and straight down at 18000 give 0.
                if (hatValue > 0 && hatValue < 18000) return 1f;
                if (hatValue > 18000) return -1f;
                return 0f;
            }
        }

    }

}
