/*
 * Turns one DirectInput-style hardware map element into a current axis value or a pressed state
 * for one joystick device. ReadAxisValue and IsButtonPressed both branch on the element's source
 * type. Axes are read from ButtonSync.EventRecorder through ReadDirectInputAxis, buttons from the
 * caller's buttonState array, and hats from hatState, decoded by GetHatAxisValue or
 * IsHatDirectionActive. Custom calculations receive values gathered through TryGetAxisValue or
 * TryGetButtonValue into the element's own CustomCalculation before Process is called. Hat
 * readings are treated as hundredths of a degree clockwise from north, with a negative reading
 * meaning centered, and out-of-range indices give 0 or false instead of throwing.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Utils.Classes.Data;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform {

    private partial class DeviceIdentity : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

        /// <summary>
        /// Button sources give exactly -1, 0 or +1 and hat sources give -1, 0 or +1 after range
        /// filtering and inversion; axis sources pass the recorded value through unchanged.
        /// </summary>
        private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttonState, int[] hatState) {
            if(element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Only source axis numbers 1 through 32 are cast to DirectInputAxis; zero,
                // negative or larger numbers read as 0.
                if(element.sourceAxis <= 0) return 0.0f;
                if(element.sourceAxis > 32) return 0.0f;
                return ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
            }

            if(element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                int buttonIndex = element.sourceButton;
                if(buttonIndex < 0) return 0.0f;
                if(buttonIndex >= ButtonCount2) return 0.0f;
                // Both limits apply, so the lower one wins: with ButtonCount2 at 200, index 150
                // still returns 0 because buttonState is only read below 128.
                if(buttonIndex >= 128) return 0.0f;
                if(!buttonState[buttonIndex]) return 0.0f;
                // A held button contributes full deflection, +1 for a Positive pole and -1 for any
                // other pole; a released button always reads 0.
                if(element.buttonAxisContribution == Pole.Positive) return 1.0f;
                return -1.0f; // a button is the source
            }
            if(element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if(hatIndex < 0) return 0.0f;
                if(hatIndex >= HatCount) return 0.0f;
                // Only the first four hats are read; a negative reading in hatState means the hat
                // is centered and gives 0.
                if(hatIndex >= 4) return 0.0f;
                if(hatState[hatIndex] < 0) return 0.0f;

                float hatValue;
                if(element.sourceHatDirection == AxisDirection.Horizontal) {
                    hatValue = GetHatAxisValue(hatState[hatIndex], AxisDirection.Horizontal);
                } else {
                    hatValue = GetHatAxisValue(hatState[hatIndex], AxisDirection.Vertical);
                }

                // A Positive range drops negative hat values, and every range other than Positive
                // or Full keeps only the negative half. For example, a hat held East on a
                // Horizontal element gives 1, which a negative-range element turns into 0.
                if(element.sourceHatRange == AxisRange.Positive) {
                    if(hatValue < 0.0f) return 0.0f;
                } else if(element.sourceHatRange != AxisRange.Full) {
                    if(hatValue > 0.0f) return 0.0f;
                }

                // Inversion happens after the range filter, so the range always selects on the raw
                // hat direction, not the inverted one.
                if(element.invert) hatValue *= -1.0f;
                return hatValue;
            }
            if(element.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation cCalc_sourceA = element.customCalculation;
                if(cCalc_sourceA == null) return 0.0f;
                if(cCalc_sourceA.ResultType != TypeWrapper.DataType.Float) return 0.0f;

                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] csd = element.customCalculationSourceData;
                if(csd == null) return 0.0f;
                for(int i = 0; i < csd.Length; i++) {
                    if(csd[i] == null) continue;
                    // Only Axis sources are fed to the calculation here; other source types and
                    // entries that TryGetAxisValue cannot read are skipped, so the calculation may
                    // receive fewer inputs than csd has entries.
                    switch((HardwareElementSourceTypeWithHat)csd[i].sourceType) {
                        case HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if(!TryGetAxisValue(csd[i], out axisValue)) continue;
                            cCalc_sourceA.AddData(axisValue);
                            break;
                    }
                }

                // A failed Process or a non-float result reads as 0 instead of a partial value.
                if(!cCalc_sourceA.Process()) return 0.0f;
                if(cCalc_sourceA.Result.type != TypeWrapper.DataType.Float) return 0.0f;
                return (float)cCalc_sourceA.Result;
            }

            return 0.0f;
        }

        /// <summary>
        /// Maps each DirectInputAxis member onto one recorded field; each slider pair reads
        /// elements 0 and 1 of a recorder array.
        /// </summary>
        private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis axis) {
            switch(axis) {
                case Rewired.Platforms.DirectInputAxis.lX:
                    return ButtonSync.EventRecorder.AxisValue1;
                case Rewired.Platforms.DirectInputAxis.lY:
                    return ButtonSync.EventRecorder.AxisValue2;
                case Rewired.Platforms.DirectInputAxis.lZ:
                    return ButtonSync.EventRecorder.AxisValue3;
                case Rewired.Platforms.DirectInputAxis.lRx:
                    return ButtonSync.EventRecorder.AxisValue4;
                case Rewired.Platforms.DirectInputAxis.lRy:
                    return ButtonSync.EventRecorder.AxisValue5;
                case Rewired.Platforms.DirectInputAxis.lRz:
                    return ButtonSync.EventRecorder.AxisValue6;
                case Rewired.Platforms.DirectInputAxis.Slider1:
                    return ButtonSync.EventRecorder.HatValues[0];
                case Rewired.Platforms.DirectInputAxis.Slider2:
                    return ButtonSync.EventRecorder.HatValues[1];
                case Rewired.Platforms.DirectInputAxis.VX:
                    return ButtonSync.EventRecorder.AxisValue7;
                case Rewired.Platforms.DirectInputAxis.VY:
                    return ButtonSync.EventRecorder.AxisValue8;
                case Rewired.Platforms.DirectInputAxis.VZ:
                    return ButtonSync.EventRecorder.AxisValue9;
                case Rewired.Platforms.DirectInputAxis.VBRx:
                    return ButtonSync.EventRecorder.AxisValue10;
                case Rewired.Platforms.DirectInputAxis.VBRy:
                    return ButtonSync.EventRecorder.AxisValue11;
                case Rewired.Platforms.DirectInputAxis.VBRz:
                    return ButtonSync.EventRecorder.AxisValue12;
                case Rewired.Platforms.DirectInputAxis.VSlider1:
                    return ButtonSync.EventRecorder.Sliders[0];
                case Rewired.Platforms.DirectInputAxis.VSlider2:
                    return ButtonSync.EventRecorder.Sliders[1];
                case Rewired.Platforms.DirectInputAxis.AX:
                    return ButtonSync.EventRecorder.AccelX;
                case Rewired.Platforms.DirectInputAxis.AY:
                    return ButtonSync.EventRecorder.AccelY;
                case Rewired.Platforms.DirectInputAxis.AZ:
                    return ButtonSync.EventRecorder.AccelZ;
                case Rewired.Platforms.DirectInputAxis.ARx:
                    return ButtonSync.EventRecorder.AxisValue16;
                case Rewired.Platforms.DirectInputAxis.ARy:
                    return ButtonSync.EventRecorder.AxisValue17;
                case Rewired.Platforms.DirectInputAxis.ARz:
                    return ButtonSync.EventRecorder.AxisValue18;
                case Rewired.Platforms.DirectInputAxis.ASlider1:
                    return ButtonSync.EventRecorder.Rotations[0];
                case Rewired.Platforms.DirectInputAxis.ASlider2:
                    return ButtonSync.EventRecorder.Rotations[1];
                case Rewired.Platforms.DirectInputAxis.FX:
                    return ButtonSync.EventRecorder.AxisValue19;
                case Rewired.Platforms.DirectInputAxis.FY:
                    return ButtonSync.EventRecorder.AxisValue20;
                case Rewired.Platforms.DirectInputAxis.FZ:
                    return ButtonSync.EventRecorder.AxisValue21;
                case Rewired.Platforms.DirectInputAxis.FRx:
                    return ButtonSync.EventRecorder.AxisValue22;
                case Rewired.Platforms.DirectInputAxis.FRy:
                    return ButtonSync.EventRecorder.AxisValue23;
                case Rewired.Platforms.DirectInputAxis.FRz:
                    return ButtonSync.EventRecorder.AxisValue24;
                case Rewired.Platforms.DirectInputAxis.FSlider1:
                    return ButtonSync.EventRecorder.Axes[0];
                case Rewired.Platforms.DirectInputAxis.FSlider2:
                    return ButtonSync.EventRecorder.Axes[1];
            }
            // Any DirectInputAxis member without a case above reads as 0.
            return 0.0f;
        }

        /// <summary>
        /// Decides whether an element counts as pressed this frame; every unreadable or unsupported
        /// configuration answers false.
        /// </summary>
        private bool IsButtonPressed(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttonState, int[] hatState) {
            if(element.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                if(element.sourceAxis <= 0) return false;
                if(element.sourceAxis > 32) return false;
                float value = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
                // The dead zone check is inclusive: with axisDeadZone 0.2, a reading of exactly
                // ±0.2 is not pressed, and -0.5 is pressed only when the pole is not Positive.
                if(Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone) return false;

                // Any pole other than Positive is treated as the negative side, so the sign of the
                // reading must match the pole.
                if(element.sourceAxisPole == Pole.Positive) {
                    if(value < 0.0f) return false;
                } else {
                    if(value > 0.0f) return false;
                }

                return true;
            } else if(element.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // Holding any listed button suppresses this element; every listed index must be
                // valid in buttonState.
                if(element.ignoreIfButtonsActive) {
                    for(int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
                        if(buttonState[element.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }
                // In multi-button mode, sourceButton is ignored and all listed buttons must be
                // held; an empty list returns false through anyPressed.
                if(element.requireMultipleButtons) {
                    bool anyPressed = false;
                    for(int i = 0; i < element.requiredButtons.Length; i++) {
                        if(!buttonState[element.requiredButtons[i]]) return false;
                        anyPressed = true;
                    }
                    return anyPressed;
                }
                int buttonIndex = element.sourceButton;
                if(buttonIndex < 0) return false;
                if(buttonIndex >= ButtonCount2) return false;
                if(buttonIndex >= 128) return false;
                return buttonState[buttonIndex];
            } else if(element.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                int hatIndex = element.sourceHat;
                if(hatIndex < 0) return false;
                if(hatIndex >= HatCount) return false;
                if(hatIndex >= 4) return false;
                HatDirection hatDirection = element.sourceHatDirection;
                // Sector indices run clockwise from North in 45-degree steps (N 0, NE 1, E 2 … NW
                // 7); a direction without a case falls through to the final false.
                switch(hatDirection) {
                    case HatDirection.N:
                        return IsHatDirectionActive(hatState[hatIndex], 0, element.sourceHatType);
                    case HatDirection.E:
                        return IsHatDirectionActive(hatState[hatIndex], 2, element.sourceHatType);
                    case HatDirection.S:
                        return IsHatDirectionActive(hatState[hatIndex], 4, element.sourceHatType);
                    case HatDirection.W:
                        return IsHatDirectionActive(hatState[hatIndex], 6, element.sourceHatType);
                    case HatDirection.NE:
                        return IsHatDirectionActive(hatState[hatIndex], 1, element.sourceHatType);
                    case HatDirection.SE:
                        return IsHatDirectionActive(hatState[hatIndex], 3, element.sourceHatType);
                    case HatDirection.SW:
                        return IsHatDirectionActive(hatState[hatIndex], 5, element.sourceHatType);
                    case HatDirection.NW:
                        return IsHatDirectionActive(hatState[hatIndex], 7, element.sourceHatType);
                }
            } else if(element.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                CustomCalculation cCalc_sourceA = element.customCalculation;
                if(cCalc_sourceA == null) return false;
                if(cCalc_sourceA.ResultType != TypeWrapper.DataType.Float) return false;

                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] csd = element.customCalculationSourceData;
                if(csd == null) return false;
                for(int i = 0; i < csd.Length; i++) {
                    if(csd[i] == null) continue;
                    switch((HardwareElementSourceTypeWithHat)csd[i].sourceType) {
                        case HardwareElementSourceTypeWithHat.Axis:
                            float axisValue;
                            if(!TryGetAxisValue(csd[i], out axisValue)) continue;
                            // Axis inputs collapse to 1 for any non-zero value and 0 otherwise,
                            // matching the 1/0 used for buttons; the element is pressed when the
                            // calculation's float result is non-zero.
                            cCalc_sourceA.AddData(axisValue != 0.0f ? 1.0f : 0.0f);
                            break;
                        case HardwareElementSourceTypeWithHat.Button:
                            bool buttonValue;
                            if(!TryGetButtonValue(csd[i], buttonState, out buttonValue)) continue;
                            cCalc_sourceA.AddData(buttonValue ? 1.0f : 0.0f);
                            break;
                    }
                }

                if(!cCalc_sourceA.Process()) return false;
                if(cCalc_sourceA.Result.type != TypeWrapper.DataType.Float) return false;
                return (float)cCalc_sourceA.Result != 0.0f;
            }

            return false;
        }

        /// <summary>
        /// Tests whether a hat reading falls inside the 45-degree sector named by sectorIndex,
        /// using exact matching for four-way hats and a wider window for eight-way hats.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int sectorIndex, HatType hatType) {
            if(hatValue < 0) return false;

            // The helper may rewrite hatType through ref, and a false return rejects this
            // direction outright before any angle test.
            if(hardwareMap.isUnknownController) {
                // check if we should auto-detect 4-way or overriden 8-way hat on unknown controllers
                if(!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(sectorIndex, ref hatType)) return false;
            }

            // 4500 hundredths of a degree is one 45-degree sector, so E (index 2) is centered at
            // 9000 and NW (index 7) at 31500.
            int sector = 4500;
            int center = sector * sectorIndex; // 0 = N, 1 = NE, 2 = E, etc

            // A four-way hat only reports a direction when the reading equals that direction's
            // center exactly, so diagonals never activate a cardinal.
            if(hatType == HatType.FourWay) {
                if(hatValue != center) {
                    return false;
                }
            }

            // For eight-way hats the window is ±9000 exclusive. For E (9000) it accepts 1 to
            // 17999, so NE, E and SE all press E, while N and S do not.
            int sectorHigh = 27000;
            int range = 9000;
            if(hatType == HatType.FourWay) {
                sectorHigh = 31500;
                range = 4500;
            }

            // The North window straddles 0, so readings above sectorHigh are shifted down by a
            // full turn. For example, NW 31500 becomes -4500 and lands inside (-9000, 9000), while
            // W 27000 is not shifted and is rejected.
            if(sectorIndex == 0) { // north - account for roll-over centered at 0000.
                if(hatValue > sectorHigh) {
                    hatValue -= 36000;
                }
            }

            // Both bounds are exclusive, so a reading exactly 90 degrees off center, such as E for
            // the North sector, never counts.
            if(hatValue <= center - range) return false;
            if(hatValue >= center + range) return false;
            return true;
        }

        /// <summary>
        /// Reduces a hat reading to -1, 0 or +1 on one axis, with up and right positive; a diagonal
        /// gives full deflection on both axes.
        /// </summary>
        private float GetHatAxisValue(int hatValue, AxisDirection sourceHatDirection) {
            if(hatValue < 0) return 0.0f; // none

            if(sourceHatDirection == AxisDirection.Vertical) {
                // The vertical test splits at E and W: for example, NW 31500 gives vertical 1 and,
                // below, horizontal -1.
                if(hatValue > 27000) return 1.0f; // NW
                if(hatValue < 9000) return 1.0f; // N - NE
                if(hatValue == 9000 || hatValue == 27000) return 0.0f; // E, W
                return -1.0f; // SE - S - SW
            }

            // The horizontal test splits at N and S, so only exact North or South readings give 0
            // on this axis.
            if(hatValue == 0 || hatValue == 18000) return 0.0f; // N, S
            if(hatValue < 18000) return 1.0f; // NE - E - SE
            return -1.0f; // SW - W - NW
        }
    }
}
