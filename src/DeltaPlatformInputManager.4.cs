/*
 * Turns one bridged controller's raw input into the values that Rewired hardware joystick map
 * elements expect. Callers pass in the current button array and hat array. Axis values are read
 * from Source.CurrentState through the DirectInput axis switch. ReadButton stores each button
 * result in buttonStates and raises buttonStateDirty. ReadAxis returns a float for an axis
 * element, and IsButtonPressed decides button elements. Either element kind can take its source
 * from a button, an axis, a hat direction or a serialized custom calculation. Index checks against
 * ButtonCount, AxisCount, HatCount and fixed caps keep lookups inside the arrays.
 */
using System;
using UnityEngine;
using Rewired;
using Rewired.Utils.Classes.Data;

internal partial class DeltaPlatformInputManager : Rewired.PlatformInputManager, IPlatformInput {

    private partial class BridgedJoystick : Rewired.Interfaces.IInputManagerJoystick,
        Rewired.Interfaces.IInputManagerJoystickPublic {

        #region Calculate HardwareJoystickMap
        // Calculate HardwareJoystickMap methods

        private void ReadButton
     (Rewired.Data.
    Mapping.HardwareJoystickMap
    .Platform_RawOrDirectInput.Button_Base element, int index, bool[] buttons, int[] hats) {
            // The element index must fit the controller's button count. A hardware map listing
            // more buttons than the device reports is treated as an error, not skipped.
            if (index >= ButtonCount)
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            // The stored state is whatever IsButtonPressed derives for this element, so a mapped
            // button can be driven by an axis, a hat or a calculation.
            buttonStates[index] = IsButtonPressed(element, buttons, hats);
            // The dirty flag is only ever raised here, never cleared, so a single pressed button
            // anywhere in a pass leaves it true. Clearing it must happen elsewhere.
            if (!buttonStateDirty && buttonStates[index])
                buttonStateDirty = true;
        }

        /// <summary>
        /// Returns 0 for any source that cannot be read, including out-of-range indices, an unknown
        /// source type and a failed calculation. A bad mapping therefore gives a resting axis
        /// rather than an exception.
        /// </summary>
        private
        float ReadAxis
     (Rewired.Data.
    Mapping.HardwareJoystickMap
    .Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hats) {
            // An axis source is a 1-based DirectInput axis number, valid from 1 to 32. Zero,
            // negative or larger numbers are rejected before the enum cast.
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                if (element.sourceAxis <= 0) return 0.0f;
                if (element.sourceAxis > 32) return 0.0f;
                return
             ReadDirectInputAxis
          ((Rewired.Platforms.
         DirectInputAxis)element.sourceAxis);
            }
            // A button feeding an axis gives a digital value. It is +1 or -1 while held, depending
            // on buttonAxisContribution, and 0 when released.
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0) return 0.0f;
                // This index is bounded by AxisCount and by a cap of 128, not by ButtonCount.
                if (buttonIndex >= AxisCount) return 0.0f;
                if (buttonIndex >= 128) return 0.0f;
                bool pressed = buttons[buttonIndex];
                if (!pressed) return 0.0f;
                float contribution =
                element.buttonAxisContribution == Pole.Positive ? 1.0f : -1.0f;
                return contribution;
            }
            // Hat indices are limited both by the device's HatCount and by a cap of 4 hats.
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if (hatIndex < 0) return 0.0f;
                if (hatIndex >= HatCount) return 0.0f;
                if (hatIndex >= 4) return 0.0f;
                int hatValue = hats[hatIndex];
                // A negative hat value counts as no reading and yields 0 before any direction
                // math.
                if (hatValue < 0) return 0.0f;
                // Any direction other than Vertical takes the horizontal branch below. The two
                // branches are identical apart from the axis passed to GetHatAxisValue.
                if (element.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical) {
                    float value =
                 GetHatAxisValue
                  (hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);
                    // With Full range the signed hat value passes through, negated when invert is
                    // set. For example, 1 becomes -1.
                    if (element.sourceHatRange ==
                        Rewired.AxisRange.Full) {
                        if (element.invert) {
                            value *= -1;
                        }
                        return value;
                    }
                    else if (element.sourceHatRange == Rewired.AxisRange.Positive) {
                        // Positive range drops the negative half to 0. Inversion is applied
                        // afterwards, so with invert set a reading of 1 comes out as -1.
                        if (value < 0.0f) return 0.0f;
                        else {
                            if (element.invert) {
                                value *= -1;
                            }
                            return value;
                        }
                    }
                    else {
                        // Negative range keeps only values at or below 0. With invert set a
                        // reading of -1 comes out as +1.
                        if (value > 0.0f) return 0.0f;
                        else {
                            if (element.invert) {
                                value *= -1;
                            }
                            return value;
                        }
                    }
                }
                else {
                    float value =
                 GetHatAxisValue
                  (hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);
                    // Same range and invert handling as the vertical branch, applied to the
                    // horizontal hat value.
                    if (element.sourceHatRange ==
                        Rewired.AxisRange.Full) {
                        if (element.invert) {
                            value *= -1;
                        }
                        return value;
                    }
                    else if (element.sourceHatRange == Rewired.AxisRange.Positive) {
                        // Negative horizontal readings are clipped to 0. Inversion is applied only
                        // to what remains.
                        if (value < 0.0f) return 0.0f;
                        else {
                            if (element.invert) {
                                value *= -1;
                            }
                            return value;
                        }
                    }
                    else {
                        // Positive horizontal readings are clipped to 0, so only the negative
                        // side, optionally flipped, is returned.
                        if (value > 0.0f) return 0.0f;
                        else {
                            if (element.invert) {
                                value *= -1;
                            }
                            return value;
                        }
                    }
                }
            }
            // The element's serialized custom calculation computes the axis value from its listed
            // sources.
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.SetCustomCalculation) {
                Rewired.Data.Mapping.CustomCalculation calculation =
                ((
                Rewired.Data.
                Mapping.HardwareJoystickMap
                .Platform_RawOrDirectInput.Element)element).customCalculation;
                // No calculation means no value.
                if (calculation == null) return 0.0f;
                Rewired.Utils.Classes.SerializedMethod method = (Rewired.Utils.Classes.SerializedMethod)calculation;
                // Only calculations declared to produce a float are evaluated. Any other result
                // type reads as 0.
                if (
                 method.ResultType !=
                TypeWrapper.DataType.Float)
                    return 0.0f;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData
                = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
                // With no source list the calculation is not run at all, unlike IsButtonPressed,
                // which still runs it with no inputs.
                if (sourceData == null) {
                    return 0.0f;
                }
                // Null entries are skipped. Only Axis sources are fed to the method, and other
                // source types add nothing. An axis that TryGetCustomAxisValue cannot read is
                // silently left out, so the calculation may receive fewer inputs than listed.
                for (int i = 0; i < sourceData.Length; i++) {
                    var data = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData)sourceData[i];
                    if (data == null) continue;
                    var sourceType
                    = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)
                    sourceData[i].sourceType;
                    // Raw axis values are passed unchanged here. IsButtonPressed instead reduces
                    // them to 1 or 0.
                    switch (sourceType) {
                        case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if (TryGetCustomAxisValue(data, out axisValue)) {
                                method.AddData(axisValue);
                            }
                            break;
                    }
                }
                // Process runs on the data just added. A false return or a non-float result both
                // give 0.
                bool processed = method.Process();
                if (!processed) return 0.0f;
                if (method.
                 Result.type !=
                (TypeWrapper.DataType.Float))
                    return 0.0f;
                var result
                = (float)method.Result;
                return result;
            }
            // Any other source type produces a resting value.
            return 0.0f;
        }

        /// <summary>
        /// Maps each DirectInput axis identifier to one field of Source.CurrentState. The pairing
        /// is fixed by this switch and not derived from the field names, so changing a case changes
        /// which physical input every map entry using that axis reads.
        /// </summary>
        private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis axis) {
            switch (axis) {
                case Rewired.Platforms.DirectInputAxis.X:
                return Source.
                 CurrentState.FirstAxisX
                 ;
                case Rewired.Platforms.DirectInputAxis.Y:
                return Source.
                 CurrentState.BrakeAxis
                 ;
                case Rewired.Platforms.DirectInputAxis.Z:
                return Source.
                 CurrentState.ClutchAxis
                 ;
                case Rewired.Platforms.DirectInputAxis.RotationX:
                return Source.
                 CurrentState.LeftTriggerAxis
                 ;
                case Rewired.Platforms.DirectInputAxis.RotationY:
                return Source.
                 CurrentState.RightTriggerAxis
                 ;
                case Rewired.Platforms.DirectInputAxis.RotationZ:
                return Source.
                 CurrentState.SecondAxisZ
                 ;
                // The slider, touchpad and button-value cases read the first or second slot of an
                // array field, so those arrays must hold at least two entries.
                case Rewired.Platforms.DirectInputAxis.Slider1:
                return Source.
                 CurrentState.DpadAxes[0]
                 ;
                case Rewired.Platforms.DirectInputAxis.Slider2:
                return Source.
                 CurrentState.DpadAxes[1]
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView1X:
                return Source.
                 CurrentState.ThirdAxisX
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView1Y:
                return Source.
                 CurrentState.PitchAxis
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView2X:
                return Source.
                 CurrentState.ThirdAxisZ
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView2Y:
                return Source.
                 CurrentState.FourthAxisX
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView3X:
                return Source.
                 CurrentState.FourthAxisY
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView3Y:
                return Source.
                 CurrentState.FourthAxisZ
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView4X:
                return Source.
                 CurrentState.TouchpadAxes[0]
                 ;
                case Rewired.Platforms.DirectInputAxis.PointOfView4Y:
                return Source.
                 CurrentState.TouchpadAxes[1]
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocityX:
                return Source.
                 CurrentState.RightStickX
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocityY:
                return Source.
                 CurrentState.RightStickY
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocityZ:
                return Source.
                 CurrentState.PointerX
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocityRotationX:
                return Source.
                 CurrentState.LeftPaddleAxis
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocityRotationY:
                return Source.
                 CurrentState.PointerZ
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocityRotationZ:
                return Source.
                 CurrentState.PointerW
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocitySlider1:
                return Source.
                 CurrentState.SliderAxes[0]
                 ;
                case Rewired.Platforms.DirectInputAxis.VelocitySlider2:
                return Source.
                 CurrentState.SliderAxes[1]
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationX:
                return Source.
                 CurrentState.GyroX
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationY:
                return Source.
                 CurrentState.GyroY
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationZ:
                return Source.
                 CurrentState.GyroZ
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationRotationX:
                return Source.
                 CurrentState.AccelX
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationRotationY:
                return Source.
                 CurrentState.AccelY
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationRotationZ:
                return Source.
                 CurrentState.AccelZ
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationSlider1:
                return Source.
                 CurrentState.ButtonValues[0]
                 ;
                case Rewired.Platforms.DirectInputAxis.AccelerationSlider2:
                return Source.
                 CurrentState.ButtonValues[1]
                 ;
                // Identifiers without a case read as 0 instead of throwing.
                default:
                return 0.0f;
            }
        }

        /// <summary>
        /// Decides whether a mapped button element counts as pressed, using a button, an axis past
        /// its dead zone, a hat direction or a custom calculation. Every unreadable source reports
        /// not pressed.
        /// </summary>
        private
        bool IsButtonPressed
     (Rewired.Data.
    Mapping.HardwareJoystickMap
    .Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats) {
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                // When ignoreIfButtonsActive is set, any one of the listed buttons being held
                // suppresses this element entirely. This check runs before the chord and
                // single-button logic.
                if (element.ignoreIfButtonsActive) {
                    for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++)
                        if (buttons[element.ignoreIfButtonsActiveButtons[i]])
                            return false;
                }
                // For a chord every required button must be held. For example, with required
                // buttons {2, 5}, holding 2 but not 5 returns false. An empty list also returns
                // false, because anyPressed only becomes true inside the loop.
                if (element.requireMultipleButtons) {
                    bool anyPressed = false;
                    for (int i = 0; i < element.requiredButtons.Length; i++) {
                        if (!buttons[element.requiredButtons[i]])
                            return false;
                        anyPressed = true;
                    }
                    return anyPressed;
                }
                else {
                    // The single-button index is checked against AxisCount and the 128 cap,
                    // matching the button branch in ReadAxis.
                    int buttonIndex = element.sourceButton;
                    if (buttonIndex < 0)
                        return false;
                    if (buttonIndex >= AxisCount)
                        return false;
                    if (buttonIndex >= 128)
                        return false;
                    return buttons[buttonIndex];
                }
            }
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                // Same 1 to 32 validity range for DirectInput axis numbers as in ReadAxis.
                if (element.sourceAxis <= 0) return false;
                if (element.sourceAxis > 32) return false;
                float value =
             ReadDirectInputAxis
          ((Rewired.Platforms.
         DirectInputAxis)element.sourceAxis);
                // The dead zone is inclusive. With axisDeadZone 0.2, a value of 0.2 is not pressed
                // but 0.21 is.
                if (Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone)
                    return false;
                // The value must lie on the configured pole. For example, -0.5 counts only when
                // the pole is not Positive.
                if (element.sourceAxisPole == Rewired.Pole.Positive) {
                    if (value < 0.0f)
                        return false;
                }
                else {
                    if (value > 0.0f)
                        return false;
                }
                return true;
            }
            // Hat values here are not screened for negatives as ReadAxis does. The raw value goes
            // straight to IsHatDirectionPressed.
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if (hatIndex < 0) return false;
                if (hatIndex >= HatCount) return false;
                if (hatIndex >= 4) return false;
                int hatValue =
                hats[hatIndex];
                // The eight directions become indices 0 to 7, running clockwise from Up (0) to
                // UpLeft (7), together with the element's hat type. A direction with no case falls
                // out of this block and ends at the final false.
                switch (element.sourceHatDirection) {
                    case Rewired.Data.Mapping.HatDirection.Up: {
                        return IsHatDirectionPressed(hatValue, 0, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.UpRight: {
                        return IsHatDirectionPressed(hatValue, 1, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.Right: {
                        return IsHatDirectionPressed(hatValue, 2, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.DownRight: {
                        return IsHatDirectionPressed(hatValue, 3, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.Down: {
                        return IsHatDirectionPressed(hatValue, 4, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.DownLeft: {
                        return IsHatDirectionPressed(hatValue, 5, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.Left: {
                        return IsHatDirectionPressed(hatValue, 6, element.sourceHatType);
                    }
                    case Rewired.Data.Mapping.HatDirection.UpLeft: {
                        return IsHatDirectionPressed(hatValue, 7, element.sourceHatType);
                    }
                }
            }
            // The custom calculation turns its sources into 1 or 0 flags and treats a nonzero
            // float result as pressed.
            if (element.sourceType ==
                Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.SetCustomCalculation) {
                Rewired.Data.Mapping.CustomCalculation calculation =
                ((
                Rewired.Data.
                Mapping.HardwareJoystickMap
                .Platform_RawOrDirectInput.Element)element).customCalculation;
                if (calculation == null) return false;
                Rewired.Utils.Classes.SerializedMethod method = (Rewired.Utils.Classes.SerializedMethod)calculation;
                if (
                 method.ResultType !=
                TypeWrapper.DataType.Float)
                    return false;
                // Unlike ReadAxis, a source that cannot be read fails the whole element. The loop
                // stops at the first failure and the method returns false without running the
                // calculation.
                bool succeeded = true;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData
                = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
                if (sourceData != null) {
                    for (int i = 0; i < sourceData.Length; i++) {
                        if (sourceData[i] == null) continue;
                        Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType
                        = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                        // Button sources add 1 when held and 0 otherwise. Source types other than
                        // Button and Axis add nothing and do not count as failures.
                        switch (sourceType) {
                            case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
                            bool pressed;
                            if (TryGetCustomButtonState(sourceData[i], buttons, out pressed)) {
                                method.AddData(pressed ? 1.0f : 0.0f);
                            }
                            else {
                                succeeded = false;
                            }
                            break;
                            case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if (TryGetCustomAxisValue(sourceData[i], out axisValue)) {
                                // Axis sources are reduced to flags, so any nonzero reading,
                                // however small, becomes 1.
                                method.AddData(axisValue != 0.0f ? 1.0f : 0.0f);
                            }
                            else {
                                succeeded = false;
                            }
                            break;
                        }
                        if (!succeeded) break;
                    }
                }
                // When the source list is null the loop is skipped and the calculation still runs,
                // with no added data.
                if (!succeeded) return false;
                bool processed = method.Process();
                if (!processed) return false;
                if (method.
                 Result.type !=
                (TypeWrapper.DataType.Float))
                    return false;
                var result
                = (float)method.Result;
                // Any nonzero float result counts as pressed, including negative results.
                return (result != 0.0f);
            }
            // Source types without a branch, and hat directions without a case, read as not
            // pressed.
            return false;
        }
        #endregion
    }
}
