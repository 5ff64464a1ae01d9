/*
 * Turns one DirectInput joystick's mapped elements into live axis values and button states, with
 * compiler warnings 0219 and 0414 (unused assigned locals and fields) silenced. EvaluateAxisSource
 * and IsButtonPressed branch on an element's source type (device axis, button, hat or custom
 * calculation) and hand each case to a helper. Device axes are read from the shared
 * Manager.InputState through GetDefaultAxisValue, so results reflect whatever that state holds at
 * call time; buttons and hats come from arrays the caller passes in. Hat values are angles in
 * hundredths of a degree, clockwise from up, and a negative value means centered. Most
 * out-of-range indices and unmatched source types give 0 or false.
 */
#pragma warning disable 0219, 0414

using UnityEngine;
using Rewired;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes;
using Rewired.Utils.Classes.Data;
using Rewired.Data.Mapping;
using Rewired.Data;
using Platform_RawOrDirectInput = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;
using DataType = Rewired.Utils.Classes.Data.TypeWrapper.DataType;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager,
IPlatformInputSource {

    private partial class JoystickEntry : Rewired.Interfaces.IInputManagerJoystick,
    Rewired.Interfaces.IInputManagerJoystickPublic {

        /// <summary>
        /// Returns an axis element's current value from its mapped source; button sources give -1,
        /// 0 or 1, and every rejected index, unmatched type or failed calculation gives 0.
        /// </summary>
        private float EvaluateAxisSource(Platform_RawOrDirectInput.Axis_Base axis, bool[] buttons, int[] hats) {
            if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Axis indices are accepted from 1 to 32 here, as in IsButtonPressed.
                if (axis.sourceAxis <= 0) return 0.0f;
                if (axis.sourceAxis > 32) return 0.0f;
                // The 1-based index is cast straight to DirectInputAxis, so its meaning depends on
                // that enum's numbering; values with no case in GetDefaultAxisValue read as 0.
                float value = GetDefaultAxisValue((DirectInputAxis) axis.sourceAxis);
                return value;
            } else if (axis.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // The index must be below both the device's ButtonCount and the fixed cap of 128,
                // so a device reporting more buttons still reads only up to index 127.
                int buttonIndex = axis.sourceButton;
                if (buttonIndex < 0) return 0.0f;
                if (buttonIndex >= ButtonCount) return 0.0f;
                if (buttonIndex >= 128) return 0.0f;
                bool pressed = buttons[buttonIndex];
                if (!pressed) return 0.0f;
                float result = 0.0f;
                // A held button gives full deflection: +1 only when the contribution is
                // Pole.Positive, and -1 for any other pole.
                if (axis.buttonAxisContribution != Pole.Positive) {
                    result = -1.0f;
                } else {
                    result = 1.0f;
                }
                return result;
            } else if (axis.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                // Hats are limited to HatCount and to a fixed cap of 4, mirroring the button cap.
                int hatIndex = axis.sourceHat;
                if (hatIndex < 0) return 0.0f;
                if (hatIndex >= HatCount) return 0.0f;
                if (hatIndex >= 4) return 0.0f;
                int hatValue = hats[hatIndex];
                // A negative hat value is the centered position and contributes no deflection.
                if (hatValue < 0) return 0.0f;
                // The same steps run for both directions; only the projection passed to
                // GetHatAxisValue differs.
                if (axis.sourceHatDirection == AxisDirection.Horizontal) {
                    float hatAxisValue = GetHatAxisValue(hatValue, AxisDirection.Horizontal);
                    // The range filter drops the half of the hat's output that the element does
                    // not cover, e.g. with AxisRange.Positive a horizontal hat pressed left (-1)
                    // yields 0, not -1.
                    if (axis.sourceHatRange == AxisRange.Positive) {
                        if (hatAxisValue < 0.0f) return 0.0f;
                    } else if (axis.sourceHatRange == AxisRange.Negative) {
                        if (hatAxisValue > 0.0f) return 0.0f;
                    }
                    // Inversion happens after range filtering, so a Positive-range element that is
                    // inverted reports 0 or -1.
                    if (axis.invert) hatAxisValue *= -1.0f;
                    return hatAxisValue;
                } else {
                    float hatAxisValue = GetHatAxisValue(hatValue, AxisDirection.Vertical);
                    if (axis.sourceHatRange == AxisRange.Positive) {
                        if (hatAxisValue < 0.0f) return 0.0f;
                    } else if (axis.sourceHatRange == AxisRange.Negative) {
                        if (hatAxisValue > 0.0f) return 0.0f;
                    }
                    if (axis.invert) hatAxisValue *= -1.0f;
                    return hatAxisValue;
                }
            } else if (axis.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                // The calculation and its inputs sit on the element base type, so the axis is cast
                // to reach them.
                CustomCalculation calculation = ((Platform_RawOrDirectInput.Element) axis).customCalculation;
                if (calculation == null) return 0.0f;
                // Only float-producing calculations can feed an axis; any other declared result
                // type yields 0 without processing.
                if (calculation.ResultType != DataType.Float) return 0.0f;
                Platform_RawOrDirectInput.CustomCalculationSourceData[] sources = ((Platform_RawOrDirectInput.Element) axis).customCalculationSourceData;
                if (sources != null) {
                    for (int i = 0; i < sources.Length; i++) {
                        if (sources[i] == null) continue;
                        // Only axis sources feed an axis calculation; button and hat entries are
                        // skipped. A source whose calibration fails is also skipped, so the
                        // calculation may receive fewer values than there are sources.
                        switch ((HardwareElementSourceTypeWithHat) sources[i].sourceType) {
                            case HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if (!CalibrateAxisValue(sources[i], out axisValue)) continue;
                            calculation.AddData(axisValue);
                            break;
                        }
                    }
                    // The result is checked twice: Process must succeed, and the produced value
                    // must still be a float before the cast.
                    if (!calculation.Process()) return 0.0f;
                    if (calculation.Result.type != DataType.Float) return 0.0f;
                    return (float) calculation.Result;
                }
                // A calculation with no source list is never processed.
                return 0.0f;
            }
            return 0.0f;
        }

        /// <summary>
        /// Maps a DirectInputAxis to one field of the shared Manager.InputState. The mapping is
        /// fixed here, so which device axis drives which state field is decided by this switch
        /// alone.
        /// </summary>
        private float GetDefaultAxisValue(DirectInputAxis axis) {
            float value;
            switch (axis) {
            case DirectInputAxis.X:
                value = Manager.InputState.MainAxisX;
                break;
            case DirectInputAxis.Y:
                value = Manager.InputState.BrakeAxis;
                break;
            case DirectInputAxis.Z:
                value = Manager.InputState.ClutchAxis;
                break;
            case DirectInputAxis.RotationX:
                value = Manager.InputState.MainAxisW;
                break;
            case DirectInputAxis.RotationY:
                value = Manager.InputState.HandbrakeAxis;
                break;
            case DirectInputAxis.RotationZ:
                value = Manager.InputState.BoostAxis;
                break;
            case DirectInputAxis.Slider1:
                value = Manager.InputState.AxisValues[0];
                break;
            case DirectInputAxis.Slider0:
                value = Manager.InputState.AxisValues[1];
                break;
            case DirectInputAxis.PointOfView1:
                value = Manager.InputState.SideAxisX;
                break;
            case DirectInputAxis.PointOfView0:
                value = Manager.InputState.SideAxisY;
                break;
            case DirectInputAxis.Velocity:
                value = Manager.InputState.ThrottleAxis;
                break;
            case DirectInputAxis.VelocityX:
                value = Manager.InputState.RollAxis;
                break;
            case DirectInputAxis.VelocityY:
                value = Manager.InputState.SideAxisV;
                break;
            case DirectInputAxis.VelocityZ:
                value = Manager.InputState.FocusAxis;
                break;
            case DirectInputAxis.VelocityRotationX:
                value = Manager.InputState.PedalAxes[0];
                break;
            case DirectInputAxis.VelocityRotationY:
                value = Manager.InputState.PedalAxes[1];
                break;
            case DirectInputAxis.VelocityRotationZ:
                value = Manager.InputState.LeftPedalAxis;
                break;
            case DirectInputAxis.VelocitySlider0:
                value = Manager.InputState.RightPedalAxis;
                break;
            case DirectInputAxis.VelocitySlider1:
                value = Manager.InputState.SideAxis;
                break;
            case DirectInputAxis.Acceleration:
                value = Manager.InputState.LookAxis;
                break;
            case DirectInputAxis.AccelerationX:
                value = Manager.InputState.MoveAxis;
                break;
            case DirectInputAxis.AccelerationY:
                value = Manager.InputState.FireAxis;
                break;
            case DirectInputAxis.AccelerationZ:
                value = Manager.InputState.StickAxes[0];
                break;
            case DirectInputAxis.AccelerationRotationX:
                value = Manager.InputState.StickAxes[1];
                break;
            case DirectInputAxis.AccelerationRotationY:
                value = Manager.InputState.AimAxisX;
                break;
            case DirectInputAxis.AccelerationRotationZ:
                value = Manager.InputState.AimAxisY;
                break;
            case DirectInputAxis.AccelerationSlider0:
                value = Manager.InputState.CursorAxisX;
                break;
            case DirectInputAxis.AccelerationSlider1:
                value = Manager.InputState.CursorAxisY;
                break;
            case DirectInputAxis.Force:
                value = Manager.InputState.FourthAxisV;
                break;
            case DirectInputAxis.ForceX:
                value = Manager.InputState.FourthAxisU;
                break;
            case DirectInputAxis.ForceY:
                value = Manager.InputState.QuaternaryAxes[0];
                break;
            case DirectInputAxis.ForceZ:
                value = Manager.InputState.QuaternaryAxes[1];
                break;
            // Any axis without a case, including indices between 1 and 32 that name no listed
            // member, reads as 0.
            default:
                return 0.0f;
            }
            return value;
        }
        /// <summary>
        /// Reports whether a button element is held, drawing on buttons, device axes, hats or a
        /// custom calculation; unmatched source types fall through to false.
        /// </summary>
        private bool IsButtonPressed(Platform_RawOrDirectInput.Button_Base button, bool[] buttons, int[] hats) {
            if (button.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // Suppression is checked first: if any listed button is held, this element reads
                // as released even when its own source is pressed.
                if (button.ignoreIfButtonsActive) {
                    for (int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++) {
                        if (buttons[button.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }
                // In multi-button mode every listed button must be held, and sourceButton is never
                // consulted. An empty list reads as released instead of trivially true.
                if (button.requireMultipleButtons) {
                    bool anyRequired = false;
                    for (int i = 0; i < button.requiredButtons.Length; i++) {
                        if (!buttons[button.requiredButtons[i]]) return false;
                        anyRequired = true;
                    }
                    if (!anyRequired) return false;
                    return true;
                }
                // Same bounds as the button branch of EvaluateAxisSource: below ButtonCount and
                // below 128.
                int buttonIndex = button.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= ButtonCount) return false;
                if (buttonIndex >= 128) return false;
                return buttons[buttonIndex];
            } else if (button.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                if (button.sourceAxis <= 0) return false;
                if (button.sourceAxis > 32) return false;
                float value = GetDefaultAxisValue((DirectInputAxis) button.sourceAxis);
                // The dead zone is inclusive: with axisDeadZone 0.2, a value of exactly 0.2 or
                // -0.2 is not pressed.
                if (MathTools.Abs(value) <= button.axisDeadZone) return false;
                // After the dead zone the sign must match the pole, e.g. value -0.5 with
                // Pole.Negative is pressed, with Pole.Positive it is not.
                if (button.sourceAxisPole == Pole.Positive) {
                    if (value < 0.0f) return false;
                } else {
                    if (value > 0.0f) return false;
                }
                return true;
            } else if (button.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = button.sourceHat;
                if (hatIndex < 0) return false;
                if (hatIndex >= HatCount) return false;
                if (hatIndex >= 4) return false;
                // Each direction becomes an octant index counted clockwise from Up = 0, which
                // IsHatDirectionActive multiplies by 4500 to get the target angle, e.g. Right = 2
                // targets 9000. A direction with no case falls out of the branch to the final
                // false.
                switch (button.sourceHatDirection) {
                    case HatDirection.Up:
                    return IsHatDirectionActive(hats[hatIndex], 0, button.sourceHatType);
                    case HatDirection.Right:
                    return IsHatDirectionActive(hats[hatIndex], 2, button.sourceHatType);
                    case HatDirection.Down:
                    return IsHatDirectionActive(hats[hatIndex], 4, button.sourceHatType);
                    case HatDirection.Left:
                    return IsHatDirectionActive(hats[hatIndex], 6, button.sourceHatType);
                    case HatDirection.UpRight:
                    return IsHatDirectionActive(hats[hatIndex], 1, button.sourceHatType);
                    case HatDirection.DownRight:
                    return IsHatDirectionActive(hats[hatIndex], 3, button.sourceHatType);
                    case HatDirection.DownLeft:
                    return IsHatDirectionActive(hats[hatIndex], 5, button.sourceHatType);
                    case HatDirection.UpLeft:
                    return IsHatDirectionActive(hats[hatIndex], 7, button.sourceHatType);
                }
            } else if (button.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                // Unlike the axis path, button and axis sources are both accepted here and each is
                // reduced to 1 or 0 before being added.
                CustomCalculation calculation = ((Platform_RawOrDirectInput.Element) button).customCalculation;
                if (calculation == null) return false;
                if (calculation.ResultType != DataType.Float) return false;
                Platform_RawOrDirectInput.CustomCalculationSourceData[] sources = ((Platform_RawOrDirectInput.Element) button).customCalculationSourceData;
                // A missing source list reads as released rather than processing an empty
                // calculation.
                if (sources == null) return false;
                for (int i = 0; i < sources.Length; i++) {
                    if (sources[i] == null) continue;
                    // A source is skipped when it cannot be read, so it adds nothing instead of
                    // adding 0.
                    switch ((HardwareElementSourceTypeWithHat) sources[i].sourceType) {
                        case HardwareElementSourceTypeWithHat.Button:
                        bool pressed;
                        if (!TryReadCalculationButton(sources[i], buttons, out pressed)) continue;
                        calculation.AddData(pressed ? 1.0f : 0.0f);
                        break;
                        case HardwareElementSourceTypeWithHat.Axis:
                        float axisValue;
                        if (!CalibrateAxisValue(sources[i], out axisValue)) continue;
                        // Any nonzero calibrated value counts as active; the axis magnitude is not
                        // passed on.
                        calculation.AddData(axisValue != 0.0f ? 1.0f : 0.0f);
                        break;
                    }
                }
                if (!calculation.Process()) return false;
                if (calculation.Result.type != DataType.Float) return false;
                // Any nonzero float result means pressed, so results of 0.3 or -1 both read as
                // held.
                return (float) calculation.Result != 0.0f;
            }
            // Reached for unmatched source types and for hat directions with no case.
            return false;
        }
        /// <summary>
        /// Tests whether a hat angle falls within the octant given by direction (0 = up,
        /// clockwise). Exact hats must sit on the octant's center angle; other hats also accept
        /// angles less than 90 degrees off it.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int direction, HatType hatType) {
            if (hatValue < 0) return false;
            // For unknown controllers the shared helper may override hatType or reject the
            // direction entirely before any angle test.
            if (hardwareMap.isUnknownController) {
                if (!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) {
                    return false;
                }
            }
            // 4500 is 45 degrees in hundredths, one octant; 36000 is a full turn.
            int step = 4500;
            int center = step * direction;
            // For exact hats this equality is the real test; the tolerance check below then always
            // passes because the value equals the center.
            if (hatType == HatType.Exact) {
                if (hatValue != center) return false;
            }
            int wrapThreshold;
            int tolerance;
            if (hatType == HatType.Exact) {
                wrapThreshold = 31500;
                tolerance = 4500;
            } else {
                wrapThreshold = 27000;
                tolerance = 9000;
            }
            // Only Up wraps: angles near the top of the circle are shifted below zero so they
            // compare against center 0. Non-exact Up with hatValue 31500 becomes -4500, which lies
            // in (-9000, 9000), so it is active.
            if (direction == 0 && hatValue > wrapThreshold) {
                hatValue -= 36000;
            }
            // Bounds are exclusive. For non-exact Right (center 9000) the window is (0, 18000):
            // 4500 (up-right) is active, while 0 (up) and 18000 (down) are not.
            if (hatValue < center + tolerance && hatValue > center - tolerance) return true;
            return false;
        }
        /// <summary>
        /// Projects a hat angle onto one axis as -1, 0 or 1; centered hats (negative values) give
        /// 0.
        /// </summary>
        private float GetHatAxisValue(int hatValue, AxisDirection direction) {
            if (hatValue < 0) return 0.0f;
            // Vertical reads positive upward: angles strictly above 27000 or below 9000 give 1,
            // exactly 9000 or 27000 give 0, and anything between gives -1. E.g. 0 and 31500 give
            // 1, 18000 gives -1.
            if (direction == AxisDirection.Vertical) {
                if (hatValue > 27000) return 1.0f;
                if (hatValue < 9000) return 1.0f;
                // These two checks catch only the exact values 27000 and 9000, since every other
                // value outside 9000 to 27000 has already returned 1.
                if (hatValue >= 27000) return 0.0f;
                if (hatValue <= 9000) return 0.0f;
                return -1.0f;
            } else {
                // Horizontal reads positive to the right: angles strictly between 0 and 18000 give
                // 1, above 18000 give -1, and exactly 0 or 18000 give 0.
                if (hatValue > 0 && hatValue < 18000) return 1.0f;
                if (hatValue > 18000) return -1.0f;
                return 0.0f;
            }
        }
        /// <summary>
        /// Reads one calculation source as a button. It returns false when the source is not a
        /// button or its index is out of range, which tells the caller to skip the source. pressed
        /// is false whenever the method returns false.
        /// </summary>
        private bool TryReadCalculationButton(Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] buttons, out bool pressed) {
            pressed = false;
            // The source type is stored as an int, so it is compared with the enum value cast to
            // int.
            if (source.sourceType == (int)HardwareElementSourceTypeWithHat.Button) {
                int buttonIndex = source.sourceButton;
                if (buttonIndex < 0) return false;
                if (buttonIndex >= ButtonCount) return false;
                if (buttonIndex >= 128) return false;
                pressed = buttons[buttonIndex];
                // True here means the read succeeded, not that the button is held; pressed carries
                // the actual state.
                return true;
            }
            return false;
        }
    }
}
