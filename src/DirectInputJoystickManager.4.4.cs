/*
 * Converts the current DirectInput device state into values for hardware-map elements:
 * GetAxisValue turns an axis element into a float, and EvaluateButton turns a button element into
 * a bool. Both dispatch on the element's source type (raw axis, button, hat, or custom calculation
 * over other sources). Buttons and hats are read from arrays the caller passes in, while raw axes
 * are read from MapData.CurrentState through the DirectInputAxis overload. That overload uses
 * NormalizeRawValue to scale integers into -1..1. An out-of-range source axis, button or hat
 * index, a missing calculation, or an unknown source type yields 0 or false.
 */
using Rewired.Data.Mapping;
using DataType = Rewired.Utils.Classes.Data.TypeWrapper.DataType;
using DirectInputAxis = Rewired.Platforms.DirectInputAxis;
using RawElements = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;

partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IHidInputHost {
    private partial class HardwareJoystickHandler : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
        /// <summary>
        /// Returns the element's axis value, with buttonStates indexed by button number and
        /// hatValues by hat number, both from the same poll. Every rejected case returns 0, so
        /// callers see a released or centered input rather than an error.
        /// </summary>
        private float GetAxisValue(RawElements.Axis_Base element, bool[] buttonStates, int[] hatValues) {
            switch (element.sourceType) {
                case HardwareElementSourceTypeWithHat.Axis: {
                    // Source axis numbers are valid only in 1..32; anything else, including 0,
                    // yields 0 before the enum cast.
                    if (element.sourceAxis <= 0 || element.sourceAxis > 32) {
                        return 0f;
                    }
                    return GetAxisValue((DirectInputAxis)element.sourceAxis);
                }
                case HardwareElementSourceTypeWithHat.Button: {
                    int button = element.sourceButton;
                    // The index must be below both ButtonCount and the fixed limit of 128. For
                    // example, with ButtonCount 12, button 12 returns 0.
                    if (button < 0 || button >= ButtonCount || button >= 128) {
                        return 0f;
                    }
                    if (!buttonStates[button]) {
                        return 0f;
                    }
                    // A pressed button drives the axis fully to one end: +1 for a Positive
                    // contribution, otherwise -1; a released button gives 0.
                    return element.buttonAxisContribution == Rewired.Pole.Positive ? 1f : -1f;
                }
                case HardwareElementSourceTypeWithHat.Hat: {
                    int hat = element.sourceHat;
                    // The hat index must be below both HatCount and the fixed limit of 4.
                    if (hat < 0 || hat >= HatCount || hat >= 4) {
                        return 0f;
                    }
                    int hatValue = hatValues[hat];
                    // A negative hat reading yields 0 without consulting GetHatAxisValue.
                    if (hatValue < 0) {
                        return 0f;
                    }
                    // Any sourceHatDirection other than Vertical is read as the horizontal
                    // component.
                    AxisDirection direction = element.sourceHatDirection == AxisDirection.Vertical ? AxisDirection.Vertical : AxisDirection.Horizontal;
                    float value = GetHatAxisValue(hatValue, direction);
                    // A Positive range keeps only zero and positive values, so a hat value of -1
                    // becomes 0.
                    if (element.sourceHatRange == Rewired.AxisRange.Positive) {
                        if (value < 0f) {
                            return 0f;
                        }
                    } else if (element.sourceHatRange != Rewired.AxisRange.Full && value > 0f) {
                        return 0f;
                    }
                    // Inversion happens after range clipping. For example, a Positive-range
                    // element with invert turns a value of 1 into -1 instead of clipping it.
                    if (element.invert) {
                        value *= -1f;
                    }
                    return value;
                }
                // The calculation object comes from the element and is fed data here, then
                // processed. Its result is used only if both the declared and actual result types
                // are Float.
                case HardwareElementSourceTypeWithHat.CustomCalculation: {
                    CustomCalculation calculation = element.customCalculation;
                    if (calculation == null) {
                        return 0f;
                    }
                    if (calculation.ResultType != DataType.Float) {
                        return 0f;
                    }
                    RawElements.CustomCalculationSourceData[] sources = element.customCalculationSourceData;
                    if (sources == null) {
                        return 0f;
                    }
                    // Only non-null sources of type Axis are fed; button and hat sources are
                    // skipped. A source that TryGetAxisFromSource cannot read adds nothing, so the
                    // data count can be less than sources.Length.
                    for (int i = 0; i < sources.Length; i++) {
                        if (sources[i] == null) {
                            continue;
                        }
                        if ((HardwareElementSourceTypeWithHat)sources[i].sourceType != HardwareElementSourceTypeWithHat.Axis) {
                            continue;
                        }
                        float sourceValue;
                        if (!TryGetAxisFromSource(sources[i], out sourceValue)) {
                            continue;
                        }
                        calculation.AddData(sourceValue);
                    }
                    // A failed Process or a non-float result gives 0; the cast to float happens
                    // only after the type check.
                    if (!calculation.Process()) {
                        return 0f;
                    }
                    if (calculation.Result.type != DataType.Float) {
                        return 0f;
                    }
                    return (float)calculation.Result;
                }
                default:
                    return 0f;
            }
        }
        /// <summary>
        /// Maps each DirectInputAxis to its field in MapData.CurrentState and normalizes it;
        /// callers have already limited the number to 1..32.
        /// </summary>
        private float GetAxisValue(DirectInputAxis axis) {
            switch (axis) {
                case DirectInputAxis.X:
                    return NormalizeRawValue(MapData.CurrentState.X);
                case DirectInputAxis.Y:
                    return NormalizeRawValue(MapData.CurrentState.Y);
                case DirectInputAxis.Z:
                    return NormalizeRawValue(MapData.CurrentState.Z);
                case DirectInputAxis.RotationX:
                    return NormalizeRawValue(MapData.CurrentState.RotationX);
                case DirectInputAxis.RotationY:
                    return NormalizeRawValue(MapData.CurrentState.RotationY);
                case DirectInputAxis.RotationZ:
                    return NormalizeRawValue(MapData.CurrentState.RotationZ);
                // Each slider array is read only at indexes 0 and 1.
                case DirectInputAxis.Slider0:
                    return NormalizeRawValue(MapData.CurrentState.Sliders[0]);
                case DirectInputAxis.Slider1:
                    return NormalizeRawValue(MapData.CurrentState.Sliders[1]);
                case DirectInputAxis.VelocityX:
                    return NormalizeRawValue(MapData.CurrentState.VelocityX);
                case DirectInputAxis.VelocityY:
                    return NormalizeRawValue(MapData.CurrentState.VelocityY);
                case DirectInputAxis.VelocityZ:
                    return NormalizeRawValue(MapData.CurrentState.VelocityZ);
                case DirectInputAxis.AngularVelocityX:
                    return NormalizeRawValue(MapData.CurrentState.AngularVelocityX);
                case DirectInputAxis.AngularVelocityY:
                    return NormalizeRawValue(MapData.CurrentState.AngularVelocityY);
                case DirectInputAxis.AngularVelocityZ:
                    return NormalizeRawValue(MapData.CurrentState.AngularVelocityZ);
                case DirectInputAxis.VelocitySlider0:
                    return NormalizeRawValue(MapData.CurrentState.VelocitySliders[0]);
                case DirectInputAxis.VelocitySlider1:
                    return NormalizeRawValue(MapData.CurrentState.VelocitySliders[1]);
                case DirectInputAxis.AccelerationX:
                    return NormalizeRawValue(MapData.CurrentState.AccelerationX);
                case DirectInputAxis.AccelerationY:
                    return NormalizeRawValue(MapData.CurrentState.AccelerationY);
                case DirectInputAxis.AccelerationZ:
                    return NormalizeRawValue(MapData.CurrentState.AccelerationZ);
                case DirectInputAxis.AngularAccelerationX:
                    return NormalizeRawValue(MapData.CurrentState.AngularAccelerationX);
                case DirectInputAxis.AngularAccelerationY:
                    return NormalizeRawValue(MapData.CurrentState.AngularAccelerationY);
                case DirectInputAxis.AngularAccelerationZ:
                    return NormalizeRawValue(MapData.CurrentState.AngularAccelerationZ);
                case DirectInputAxis.AccelerationSlider0:
                    return NormalizeRawValue(MapData.CurrentState.AccelerationSliders[0]);
                case DirectInputAxis.AccelerationSlider1:
                    return NormalizeRawValue(MapData.CurrentState.AccelerationSliders[1]);
                case DirectInputAxis.ForceX:
                    return NormalizeRawValue(MapData.CurrentState.ForceX);
                case DirectInputAxis.ForceY:
                    return NormalizeRawValue(MapData.CurrentState.ForceY);
                case DirectInputAxis.ForceZ:
                    return NormalizeRawValue(MapData.CurrentState.ForceZ);
                case DirectInputAxis.TorqueX:
                    return NormalizeRawValue(MapData.CurrentState.TorqueX);
                case DirectInputAxis.TorqueY:
                    return NormalizeRawValue(MapData.CurrentState.TorqueY);
                case DirectInputAxis.TorqueZ:
                    return NormalizeRawValue(MapData.CurrentState.TorqueZ);
                case DirectInputAxis.ForceSlider0:
                    return NormalizeRawValue(MapData.CurrentState.ForceSliders[0]);
                case DirectInputAxis.ForceSlider1:
                    return NormalizeRawValue(MapData.CurrentState.ForceSliders[1]);
                // Enum values without a case here yield 0.
                default:
                    return 0f;
            }
        }
        /// <summary>
        /// Returns whether the element counts as pressed, reading buttonStates and hatValues from
        /// the same poll as GetAxisValue. Every rejected case returns false.
        /// </summary>
        private bool EvaluateButton(RawElements.Button_Base element, bool[] buttonStates, int[] hatValues) {
            switch (element.sourceType) {
                case HardwareElementSourceTypeWithHat.Button: {
                    // If any listed suppressing button is held, the element is not pressed,
                    // regardless of its own source.
                    if (element.ignoreIfButtonsActive) {
                        for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                            if (buttonStates[element.ignoreIfButtonsActiveButtons[i]]) {
                                return false;
                            }
                        }
                    }
                    // Every listed button must be held. allPressed starts false, so an empty
                    // requiredButtons list returns false. For example, with required buttons 3 and
                    // 5, holding only 3 returns false at button 5.
                    if (element.requireMultipleButtons) {
                        bool allPressed = false;
                        for (int i = 0; i < element.requiredButtons.Length; i++) {
                            if (!buttonStates[element.requiredButtons[i]]) {
                                return false;
                            }
                            allPressed = true;
                        }
                        return allPressed;
                    }
                    // Without the multi-button rule, the single source button decides, using the
                    // same index limits as GetAxisValue.
                    int button = element.sourceButton;
                    if (button < 0 || button >= ButtonCount || button >= 128) {
                        return false;
                    }
                    return buttonStates[button];
                }
                case HardwareElementSourceTypeWithHat.Axis: {
                    // The same 1..32 axis-number rule as in GetAxisValue applies.
                    if (element.sourceAxis <= 0 || element.sourceAxis > 32) {
                        return false;
                    }
                    float value = GetAxisValue((DirectInputAxis)element.sourceAxis);
                    // Values whose magnitude is at or below axisDeadZone never press. With a dead
                    // zone of 0.2, a value of 0.15 returns false.
                    if (Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone) {
                        return false;
                    }
                    // Past the dead zone, a Positive pole presses on values of zero or more. With
                    // a dead zone of 0.2, 0.5 returns true and -0.5 returns false.
                    if (element.sourceAxisPole == Rewired.Pole.Positive) {
                        return !(value < 0f);
                    }
                    // Any other pole presses on values of zero or less.
                    return !(value > 0f);
                }
                case HardwareElementSourceTypeWithHat.Hat: {
                    int hat = element.sourceHat;
                    if (hat < 0 || hat >= HatCount || hat >= 4) {
                        return false;
                    }
                    // The eight directions are passed as codes 0..7, going clockwise from Up,
                    // together with the element's hat type.
                    switch (element.sourceHatDirection) {
                        case HatDirection.Up:
                            return IsHatDirectionActive(hatValues[hat], 0, element.sourceHatType);
                        case HatDirection.UpRight:
                            return IsHatDirectionActive(hatValues[hat], 1, element.sourceHatType);
                        case HatDirection.Right:
                            return IsHatDirectionActive(hatValues[hat], 2, element.sourceHatType);
                        case HatDirection.DownRight:
                            return IsHatDirectionActive(hatValues[hat], 3, element.sourceHatType);
                        case HatDirection.Down:
                            return IsHatDirectionActive(hatValues[hat], 4, element.sourceHatType);
                        case HatDirection.DownLeft:
                            return IsHatDirectionActive(hatValues[hat], 5, element.sourceHatType);
                        case HatDirection.Left:
                            return IsHatDirectionActive(hatValues[hat], 6, element.sourceHatType);
                        case HatDirection.UpLeft:
                            return IsHatDirectionActive(hatValues[hat], 7, element.sourceHatType);
                        default:
                            return false;
                    }
                }
                // Builds a boolean result from a float calculation. Button and Axis sources are
                // both fed as 0 or 1, and sources of other types are ignored.
                case HardwareElementSourceTypeWithHat.CustomCalculation: {
                    CustomCalculation calculation = element.customCalculation;
                    if (calculation == null) {
                        return false;
                    }
                    if (calculation.ResultType != DataType.Float) {
                        return false;
                    }
                    RawElements.CustomCalculationSourceData[] sources = element.customCalculationSourceData;
                    if (sources == null) {
                        return false;
                    }
                    for (int i = 0; i < sources.Length; i++) {
                        if (sources[i] == null) {
                            continue;
                        }
                        switch ((HardwareElementSourceTypeWithHat)sources[i].sourceType) {
                            case HardwareElementSourceTypeWithHat.Button: {
                                bool pressed;
                                // A button that TryGetButtonFromSource cannot read contributes no
                                // data point at all, not a 0.
                                if (TryGetButtonFromSource(sources[i], buttonStates, out pressed)) {
                                    calculation.AddData(pressed ? 1f : 0f);
                                }
                                break;
                            }
                            case HardwareElementSourceTypeWithHat.Axis: {
                                float sourceValue;
                                if (TryGetAxisFromSource(sources[i], out sourceValue)) {
                                    // An axis source counts as 1 for any non-zero value, however
                                    // small, so no dead zone applies here.
                                    calculation.AddData(sourceValue != 0f ? 1f : 0f);
                                }
                                break;
                            }
                        }
                    }
                    if (!calculation.Process()) {
                        return false;
                    }
                    if (calculation.Result.type != DataType.Float) {
                        return false;
                    }
                    // Any non-zero float result means pressed. For example, 0.01 returns true and
                    // 0 returns false.
                    return (float)calculation.Result != 0f;
                }
                default:
                    return false;
            }
        }
        /// <summary>
        /// Scales a raw integer by 1/65535, keeps its sign, and clamps the result to -1..1.
        /// </summary>
        private float NormalizeRawValue(int rawValue) {
            // Zero short-circuits so that Sign is not needed for the centered case.
            if (rawValue == 0) {
                return 0f;
            }
            // The float literal forces float division. For example, 13107 gives 0.2, 65535 gives
            // 1, and -70000 clamps to -1.
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(rawValue) / 65535f * Rewired.Utils.MathTools.Sign(rawValue), -1f, 1f);
        }
    }
}
