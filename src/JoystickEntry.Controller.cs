internal partial class DirectInputManager : Rewired.PlatformInputManager, IInputSource2 {
    private partial class JoystickEntry : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
        /// <summary>
        /// Turns one mapped axis element into a float by reading the source it names: a DirectInput
        /// axis, a single button, a hat direction or a custom calculation. The buttons and hats
        /// arrays are the current input snapshot. Any source type not handled below, and any failed
        /// check, gives 0.
        /// </summary>
        private float ReadAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hats) {
            float axisValue = 0.0f;
            int buttonIndex = 0;
            float buttonValue = 0.0f, hatValue = 0.0f;
            Rewired.Data.Mapping.CustomCalculation calculation = default;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = default;
            // Shared loop counter for the Custom branch, declared here and started at 0.
            int i = 0;

            if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                // sourceAxis must be in 1 to 32 before it is cast to DirectInputAxis. Values
                // outside that range give 0 rather than an undefined enum value.
                if (element.sourceAxis <= 0) return 0.0f;
                if (element.sourceAxis > 32) return 0.0f;
                // This path returns the normalized reading as it is. Unlike the hat path below, it
                // applies no range filter and no inversion.
                axisValue = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
                return axisValue;
            } else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                buttonIndex = element.sourceButton;
                if (buttonIndex < 0) return 0.0f;
                // The index must be below both the device's ButtonCount and 128, so it can never
                // read past either limit.
                if (buttonIndex >= ButtonCount) return 0.0f;
                if (buttonIndex >= 128) return 0.0f;
                // A released button contributes nothing, whatever its pole.
                if (!buttons[buttonIndex]) return 0.0f;
                // A pressed button drives the axis fully to one end. Positive contribution gives
                // 1, and any other pole gives -1.
                if (element.buttonAxisContribution == Rewired.Pole.Positive) {
                    buttonValue = 1.0f;
                } else {
                    buttonValue = -1.0f;
                }
                return buttonValue;
            } else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                var hatIndex = element.sourceHat;
                // Hat index must be non-negative, below HatCount and below 4, which caps this path
                // at four hats.
                if (hatIndex < 0 || hatIndex >= HatCount) return 0.0f;
                if (hatIndex >= 4) return 0.0f;
                var hatState = hats[hatIndex];
                // A negative hat state gives 0 without being converted.
                if (hatState < 0) return 0.0f;
                if (element.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical) {
                    // HatToAxisValue projects the hat state onto the chosen direction; only the
                    // vertical case is tested here, so any other direction value is read as
                    // horizontal.
                    hatValue = HatToAxisValue(hatState, Rewired.Data.Mapping.AxisDirection.Vertical);
                } else {
                    hatValue = HatToAxisValue(hatState, Rewired.Data.Mapping.AxisDirection.Horizontal);
                }
                // The range filter discards the half of the hat's travel this element does not
                // cover. For example, with a Positive range, a hat reading of -1 becomes 0 and a
                // reading of 1 passes. Any other range keeps both signs.
                if (element.sourceHatRange == Rewired.AxisRange.Positive) {
                    if (hatValue < 0.0f) return 0.0f;
                } else if (element.sourceHatRange == Rewired.AxisRange.Negative) {
                    if (hatValue > 0.0f) return 0.0f;
                }
                // Inversion runs after range filtering. A Positive-range element with invert set
                // therefore yields -1 when the hat reads 1.
                if (element.invert) {
                    hatValue *= -1.0f;
                }
                return hatValue;
            } else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom) {
                // Custom-calculation fields live on the concrete Element type, so the Axis_Base
                // parameter is cast to reach them.
                calculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
                if (calculation == null) return 0.0f;
                // Only calculations declared to return Float can feed an axis. Any other result
                // type gives 0 before any data is added.
                if (calculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
                sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
                if (sourceData == null) return 0.0f;
                for (; i < sourceData.Length; i++) {
                    if (sourceData[i] == null) continue;
                    // Only Axis-typed sources are fed into the calculation here; button and hat
                    // entries in the source list are skipped. The button evaluator below does
                    // accept button sources.
                    if ((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[i].sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) continue;
                    float sourceValue;
                    // A source that cannot be read is skipped rather than ending the loop, so the
                    // calculation receives only the values that were read.
                    if (!TryReadSourceAxis(sourceData[i], out sourceValue)) continue;
                    calculation.AddData(sourceValue);
                }

                // A failed Process, or a result that turns out not to be Float, yields 0 instead
                // of a cast.
                if (!calculation.Process()) return 0.0f;
                if (calculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
                return (float)calculation.Result;
            }

            return 0.0f;
        }
        /// <summary>
        /// Maps a DirectInputAxis value onto the matching field of MapData.State and scales the raw
        /// integer through ToNormalizedAxis.
        /// </summary>
        private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis axis) {
            switch (axis) {
            case Rewired.Platforms.DirectInputAxis.X:
                return ToNormalizedAxis(MapData.State.X);
            case Rewired.Platforms.DirectInputAxis.Y:
                return ToNormalizedAxis(MapData.State.Y);
            case Rewired.Platforms.DirectInputAxis.Z:
                return ToNormalizedAxis(MapData.State.Z);
            case Rewired.Platforms.DirectInputAxis.RotationX:
                return ToNormalizedAxis(MapData.State.RotationX);
            case Rewired.Platforms.DirectInputAxis.RotationY:
                return ToNormalizedAxis(MapData.State.RotationY);
            case Rewired.Platforms.DirectInputAxis.RotationZ:
                return ToNormalizedAxis(MapData.State.RotationZ);
            // Slider axes read element 0 or 1 of the matching slider array. The velocity,
            // acceleration and force slider cases below follow the same pattern.
            case Rewired.Platforms.DirectInputAxis.Slider0:
                return ToNormalizedAxis(MapData.State.Sliders[0]);
            case Rewired.Platforms.DirectInputAxis.Slider1:
                return ToNormalizedAxis(MapData.State.Sliders[1]);
            case Rewired.Platforms.DirectInputAxis.VelocityX:
                return ToNormalizedAxis(MapData.State.VelocityX);
            case Rewired.Platforms.DirectInputAxis.VelocityY:
                return ToNormalizedAxis(MapData.State.VelocityY);
            case Rewired.Platforms.DirectInputAxis.VelocityZ:
                return ToNormalizedAxis(MapData.State.VelocityZ);
            case Rewired.Platforms.DirectInputAxis.AngularVelocityX:
                return ToNormalizedAxis(MapData.State.AngularVelocityX);
            case Rewired.Platforms.DirectInputAxis.AngularVelocityY:
                return ToNormalizedAxis(MapData.State.AngularVelocityY);
            case Rewired.Platforms.DirectInputAxis.AngularVelocityZ:
                return ToNormalizedAxis(MapData.State.AngularVelocityZ);
            case Rewired.Platforms.DirectInputAxis.VelocitySlider0:
                return ToNormalizedAxis(MapData.State.VelocitySliders[0]);
            case Rewired.Platforms.DirectInputAxis.VelocitySlider1:
                return ToNormalizedAxis(MapData.State.VelocitySliders[1]);
            case Rewired.Platforms.DirectInputAxis.AccelerationX:
                return ToNormalizedAxis(MapData.State.AccelerationX);
            case Rewired.Platforms.DirectInputAxis.AccelerationY:
                return ToNormalizedAxis(MapData.State.AccelerationY);
            case Rewired.Platforms.DirectInputAxis.AccelerationZ:
                return ToNormalizedAxis(MapData.State.AccelerationZ);
            case Rewired.Platforms.DirectInputAxis.AngularAccelerationX:
                return ToNormalizedAxis(MapData.State.AngularAccelerationX);
            case Rewired.Platforms.DirectInputAxis.AngularAccelerationY:
                return ToNormalizedAxis(MapData.State.AngularAccelerationY);
            case Rewired.Platforms.DirectInputAxis.AngularAccelerationZ:
                return ToNormalizedAxis(MapData.State.AngularAccelerationZ);
            case Rewired.Platforms.DirectInputAxis.AccelerationSlider0:
                return ToNormalizedAxis(MapData.State.AccelerationSliders[0]);
            case Rewired.Platforms.DirectInputAxis.AccelerationSlider1:
                return ToNormalizedAxis(MapData.State.AccelerationSliders[1]);
            case Rewired.Platforms.DirectInputAxis.ForceX:
                return ToNormalizedAxis(MapData.State.ForceX);
            case Rewired.Platforms.DirectInputAxis.ForceY:
                return ToNormalizedAxis(MapData.State.ForceY);
            case Rewired.Platforms.DirectInputAxis.ForceZ:
                return ToNormalizedAxis(MapData.State.ForceZ);
            case Rewired.Platforms.DirectInputAxis.TorqueX:
                return ToNormalizedAxis(MapData.State.TorqueX);
            case Rewired.Platforms.DirectInputAxis.TorqueY:
                return ToNormalizedAxis(MapData.State.TorqueY);
            case Rewired.Platforms.DirectInputAxis.TorqueZ:
                return ToNormalizedAxis(MapData.State.TorqueZ);
            case Rewired.Platforms.DirectInputAxis.ForceSlider0:
                return ToNormalizedAxis(MapData.State.ForceSliders[0]);
            case Rewired.Platforms.DirectInputAxis.ForceSlider1:
                return ToNormalizedAxis(MapData.State.ForceSliders[1]);
            // Any enum value without a case, including ones that pass ReadAxisValue's 1 to 32
            // check, reads as 0.
            default:
                return 0.0f;
            }
        }
        /// <summary>
        /// Decides whether a mapped button element is pressed, using a button, an axis, a hat
        /// direction or a custom calculation over the same input snapshot. Every unhandled case or
        /// failed check returns false.
        /// </summary>
        private bool EvaluateButtonSource(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats) {
            switch (element.sourceType) {
            case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button: {
                // The suppression list is checked first. If any listed button is down, this
                // element reports released even when its own source is pressed.
                if (element.ignoreIfButtonsActive) {
                    for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                        if (buttons[element.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }
                // In multi-button mode, sourceButton is ignored. All required buttons must be
                // down, and an empty list counts as not pressed. For example, required {2, 5} with
                // 2 down and 5 up returns false.
                if (element.requireMultipleButtons) {
                    bool anyRequired = false;
                    int i = 0;
                    for (; i < element.requiredButtons.Length; i++) {
                        if (!buttons[element.requiredButtons[i]]) return false;
                        anyRequired = true;
                    }
                    if (!anyRequired) return false;
                    return true;
                }
                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0) return false;
                if (buttonIndex >= ButtonCount) return false;
                // Same bounds as the axis path: the index must be below ButtonCount and below 128.
                if (buttonIndex >= 128) return false;
                return buttons[buttonIndex];
            }
            case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis: {
                // sourceAxis must be in 1 to 32 before the enum cast; out-of-range values mean
                // released.
                if (element.sourceAxis <= 0) return false;
                if (element.sourceAxis > 32) return false;
                var axisValue = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
                // The dead zone check is inclusive. With axisDeadZone 0.2, a reading of exactly
                // 0.2 is released and 0.25 can be pressed.
                if (Rewired.Utils.MathTools.Abs(axisValue) <= element.axisDeadZone) return false;
                // The pole picks which side of the axis counts. With a Positive pole, 0.25 is
                // pressed and -0.25 is released. Any other pole accepts only values that are not
                // positive.
                if (element.sourceAxisPole == Rewired.Pole.Positive) {
                    if (axisValue < 0.0f) return false;
                } else {
                    if (axisValue > 0.0f) return false;
                }
                return true;
            }
            case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat: {
                var hatIndex = element.sourceHat;
                // Same hat bounds as the axis path: non-negative, below HatCount and below 4.
                if (hatIndex < 0 || hatIndex >= HatCount) return false;
                if (hatIndex >= 4) return false;

                // Each of the eight directions is passed to IsHatDirectionActive as an index from
                // 0 to 7, clockwise from Up, together with the element's hat type.
                switch (element.sourceHatDirection) {
                case Rewired.Data.Mapping.HatDirection.Up: return IsHatDirectionActive(hats[hatIndex], 0, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.UpRight: return IsHatDirectionActive(hats[hatIndex], 1, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.Right: return IsHatDirectionActive(hats[hatIndex], 2, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.DownRight: return IsHatDirectionActive(hats[hatIndex], 3, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.Down: return IsHatDirectionActive(hats[hatIndex], 4, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.DownLeft: return IsHatDirectionActive(hats[hatIndex], 5, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.Left: return IsHatDirectionActive(hats[hatIndex], 6, element.sourceHatType);
                case Rewired.Data.Mapping.HatDirection.UpLeft: return IsHatDirectionActive(hats[hatIndex], 7, element.sourceHatType);
                default: return false;
                }
            }
            case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom: {
                var calculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
                if (calculation == null) return false;
                // As on the axis path, the calculation must return Float. Here, any non-zero
                // result means pressed.
                if (calculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                var sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
                if (sourceData == null) return false;
                for (int i = 0; i < sourceData.Length; i++) {
                    if (sourceData[i] == null) continue;
                    switch ((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[i].sourceType) {
                    case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
                        bool pressed;
                        // Button sources feed 1 when pressed and 0 when released; a source that
                        // cannot be read adds nothing.
                        if (!TryReadSourceButton(sourceData[i], buttons, out pressed)) break;
                        calculation.AddData(pressed ? 1.0f : 0.0f);
                        break;
                    case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                        float sourceValue;
                        if (!TryReadSourceAxis(sourceData[i], out sourceValue)) break;
                        // Axis sources are reduced to 1 or 0 by whether the reading is non-zero,
                        // so the calculation sees on or off rather than magnitude.
                        calculation.AddData(sourceValue != 0.0f ? 1.0f : 0.0f);
                        break;
                    default:
                        break;
                    }
                }
                if (!calculation.Process()) return false;
                if (calculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                // The float result is read as a boolean. For example, 0.5 is pressed and 0 is
                // released.
                return (float)calculation.Result != 0.0f;
            }
            default:
                return false;
            }
        }
        /// <summary>
        /// Scales a raw integer axis reading by 1/65535, keeping its sign, then clamps it to [-1,
        /// 1]. For example, 32767 gives about 0.5, -65535 gives -1, and 100000 would give about
        /// 1.53 before clamping to 1.
        /// </summary>
        private float ToNormalizedAxis(int value) {
            // Zero returns early, so Sign is only reached for non-zero values.
            if (value == 0) return 0.0f;
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535.0f * Rewired.Utils.MathTools.Sign(value), -1.0f, 1.0f);
        }
    }
}
