/*
 * Turns one joystick poll into mapped axis values and button states for a device. ReadAxis and
 * ReadButton pick a branch from each mapping entry's source type. Button and hat sources are read
 * from the buttonStates and hatStates arrays that the caller passes in. Axis sources are read from
 * the shared ButtonReader.Snapshot through ReadDirectInputAxis, which scales each raw integer with
 * ToAxisValue. Custom sources feed a CustomCalculation that must yield a Float.
 */
#pragma warning disable 1591

using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using System;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform {

    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

        // -- Control Implementation Methods -- //

        private float ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base src, bool[] buttonStates, int[] hatStates) {
            // Every branch of ReadAxis returns 0 when its source is out of range, missing or
            // unsupported, so a bad map entry reads as a centred axis rather than throwing.
            if(src.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // Button/Key mapped to Axis
                int index = src.sourceButton;
                // Both the device's ButtonCount and the fixed limit of 128 must admit the index
                // before buttonStates is indexed.
                if(index < 0 || index >= ButtonCount) return 0.0f;
                if(index >= 128) return 0.0f;
                bool state = buttonStates[index];
                if(!state) return 0.0f;
                // A pressed button gives a full deflection: 1 only when the contribution is
                // Positive, and -1 for any other pole.
                if(src.buttonAxisContribution != Pole.Positive) return -1.0f;
                return 1.0f;
            } else if(src.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                // Hat mapped to Axis
                int index = src.sourceHat;
                if(index < 0 || index >= HardwareHatCount) return 0.0f;
                // Hats past the fourth are ignored even if the device reports more, so hatStates
                // is never read beyond index 3 here.
                if(src.sourceHat >= 4) return 0.0f; // Limit to 4
                int state = hatStates[index];
                if(state < 0) return 0.0f; // centered
                // The two branches below differ only in the direction passed to
                // HatDirectionToValue; the range filter that follows is the same in both.
                float value;
                if(src.sourceHatDirection == AxisDirection.Positive) {
                    value = HatDirectionToValue(state, AxisDirection.Positive);
                    if(src.sourceHatRange == AxisRange.Positive) {
                        // A Positive range keeps only non-negative values and a Negative range
                        // keeps only non-positive ones; any other range passes the value through.
                        if(value < 0.0f) return 0.0f;
                    } else if(src.sourceHatRange == AxisRange.Negative) {
                        if(value > 0.0f) return 0.0f;
                    }
                } else {
                    value = HatDirectionToValue(state, AxisDirection.Negative);
                    if(src.sourceHatRange == AxisRange.Positive) {
                        if(value < 0.0f) return 0.0f;
                    } else if(src.sourceHatRange == AxisRange.Negative) {
                        if(value > 0.0f) return 0.0f;
                    }
                }
                // Inversion comes after the range filter, so the range is checked against the
                // value before it is flipped.
                if(src.invert) value *= -1.0f;
                return value;
            } else if(src.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Axis mapped to Axis
                if(src.sourceAxis <= 0) return 0.0f;
                // Only axis ids 1 to 31 are read here; 0 and anything from 32 up give 0.
                if(src.sourceAxis >= 32) return 0.0f;
                return ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)src.sourceAxis); // already in correct range (-1 to 1)
            } else if(src.sourceType == HardwareElementSourceTypeWithHat.Custom) {
                // Calculate custom value
                Rewired.Data.Mapping.CustomCalculation cc = src.customCalculation;
                // A calculation that is missing or does not produce a Float gives 0 before any
                // data is added.
                if(cc == null) return 0.0f;
                if(cc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
                var sourceData = src.customCalculationSourceData;
                if(sourceData == null) return 0.0f;
                // Null entries, entries whose calibration fails and source types other than Axis
                // add nothing to the calculation. The calculation still runs on whatever was
                // added.
                for(int i = 0; i < sourceData.Length; i++) {
                    var csd = sourceData[i];
                    if(csd == null) continue;
                    switch((HardwareElementSourceTypeWithHat)csd.sourceType) {
                        case HardwareElementSourceTypeWithHat.Axis:
                            {
                                float value;
                                if(!TryCalibrateAxisSource(csd, out value)) continue;
                                cc.AddData(value);
                                break;
                            }
                        default:
                            continue; // unsupported
                    }
                }
                bool success = cc.Process();
                if(!success) return 0.0f;
                // Process may succeed and still give a non-Float result; that case also reads as
                // 0.
                if(cc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
                return (float)cc.Result;
            } else return 0.0f; // unsupported
        }

        /// <summary>
        /// Reads one field of the current snapshot per axis id and scales it to -1..1. Sliders come
        /// from element 0 or 1 of the matching slider array. Any id not listed returns 0.
        /// </summary>
        private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis controlAxis) {
            switch(controlAxis) {
                case DirectInputAxis.X: return ToAxisValue(ButtonReader.Snapshot.lX);
                case DirectInputAxis.Y: return ToAxisValue(ButtonReader.Snapshot.lY);
                case DirectInputAxis.Z: return ToAxisValue(ButtonReader.Snapshot.lZ);
                case DirectInputAxis.Rx: return ToAxisValue(ButtonReader.Snapshot.lRx);
                case DirectInputAxis.Ry: return ToAxisValue(ButtonReader.Snapshot.lRy);
                case DirectInputAxis.Rz: return ToAxisValue(ButtonReader.Snapshot.lRz);
                case DirectInputAxis.S0: return ToAxisValue(ButtonReader.Snapshot.rglSlider[0]);
                case DirectInputAxis.S1: return ToAxisValue(ButtonReader.Snapshot.rglSlider[1]);
                case DirectInputAxis.VX: return ToAxisValue(ButtonReader.Snapshot.lVX);
                case DirectInputAxis.VY: return ToAxisValue(ButtonReader.Snapshot.lVY);
                case DirectInputAxis.VZ: return ToAxisValue(ButtonReader.Snapshot.lVZ);
                case DirectInputAxis.VRx: return ToAxisValue(ButtonReader.Snapshot.lVRx);
                case DirectInputAxis.VRy: return ToAxisValue(ButtonReader.Snapshot.lVRy);
                case DirectInputAxis.VRz: return ToAxisValue(ButtonReader.Snapshot.lVRz);
                case DirectInputAxis.VS0: return ToAxisValue(ButtonReader.Snapshot.rglVSlider[0]);
                case DirectInputAxis.VS1: return ToAxisValue(ButtonReader.Snapshot.rglVSlider[1]);
                case DirectInputAxis.AX: return ToAxisValue(ButtonReader.Snapshot.lAX);
                case DirectInputAxis.AY: return ToAxisValue(ButtonReader.Snapshot.lAY);
                case DirectInputAxis.AZ: return ToAxisValue(ButtonReader.Snapshot.lAZ);
                case DirectInputAxis.ARx: return ToAxisValue(ButtonReader.Snapshot.lARx);
                case DirectInputAxis.ARy: return ToAxisValue(ButtonReader.Snapshot.lARy);
                case DirectInputAxis.ARz: return ToAxisValue(ButtonReader.Snapshot.lARz);
                case DirectInputAxis.AS0: return ToAxisValue(ButtonReader.Snapshot.rglASlider[0]);
                case DirectInputAxis.AS1: return ToAxisValue(ButtonReader.Snapshot.rglASlider[1]);
                case DirectInputAxis.FX: return ToAxisValue(ButtonReader.Snapshot.lFX);
                case DirectInputAxis.FY: return ToAxisValue(ButtonReader.Snapshot.lFY);
                case DirectInputAxis.FZ: return ToAxisValue(ButtonReader.Snapshot.lFZ);
                case DirectInputAxis.FRx: return ToAxisValue(ButtonReader.Snapshot.lFRx);
                case DirectInputAxis.FRy: return ToAxisValue(ButtonReader.Snapshot.lFRy);
                case DirectInputAxis.FRz: return ToAxisValue(ButtonReader.Snapshot.lFRz);
                case DirectInputAxis.FS0: return ToAxisValue(ButtonReader.Snapshot.rglFSlider[0]);
                case DirectInputAxis.FS1: return ToAxisValue(ButtonReader.Snapshot.rglFSlider[1]);
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Every branch of ReadButton returns false when its source is out of range, missing or
        /// unsupported. A hat direction outside the eight listed ones falls through to the final
        /// return false.
        /// </summary>
        private bool ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base src, bool[] buttonStates, int[] hatStates) {
            if(src.sourceType == HardwareElementSourceTypeWithHat.Button) {
                // Any listed button that is held blocks this binding, whether it is a single
                // button or a multi-button one.
                if(src.ignoreIfButtonsActive) {
                    for(int i = 0; i < src.ignoreIfButtonsActiveButtons.Length; i++) {
                        if(buttonStates[src.ignoreIfButtonsActiveButtons[i]]) return false;
                    }
                }

                // All required buttons must be held at once. An empty list returns false, because
                // pressed only becomes true inside the loop.
                if(src.requireMultipleButtons) {
                    // Require multiple buttons AND
                    bool pressed = false;
                    for(int i = 0; i < src.requiredButtons.Length; i++) {
                        bool state = buttonStates[src.requiredButtons[i]];
                        if(!state) return false;
                        pressed = true;
                    }
                    return pressed;
                } else {
                    // Single button
                    int index = src.sourceButton;
                    if(index < 0 || index >= ButtonCount) return false;
                    if(index >= 128) return false;
                    return buttonStates[index];
                }
            } else if(src.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Axis mapped to Button
                if(src.sourceAxis <= 0) return false;
                // This check admits axis ids 1 to 32.
                if(src.sourceAxis > 32) return false;
                float value = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)src.sourceAxis);
                // The dead zone is applied to the magnitude first, then the sign must match the
                // pole. For example, with axisDeadZone 0.5, a value of -0.6 on a Negative pole is
                // pressed, while -0.4 or +0.6 is not.
                if(MathTools.Abs(value) <= src.axisDeadZone) return false;
                if(src.sourceAxisPole == Pole.Negative) {
                    if(value >= 0.0f) return false;
                } else {
                    if(value <= 0.0f) return false;
                }
                return true;
            } else if(src.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                // Hat mapped to Button
                int index = src.sourceHat;
                if(index < 0 || index >= HardwareHatCount) return false;
                if(index >= 4) return false; // Limit to 4
                int state = hatStates[index];
                HatDirection direction = src.sourceHatDirection;
                // Each compass direction becomes an index from 0 to 7, clockwise from Up.
                // IsHatDirectionPressed multiplies that index by 4500 to get the expected hat
                // angle.
                switch(direction) {
                    case HatDirection.Up: return IsHatDirectionPressed(state, 0, src.sourceHatType);
                    case HatDirection.UpRight: return IsHatDirectionPressed(state, 1, src.sourceHatType);
                    case HatDirection.Right: return IsHatDirectionPressed(state, 2, src.sourceHatType);
                    case HatDirection.DownRight: return IsHatDirectionPressed(state, 3, src.sourceHatType);
                    case HatDirection.Down: return IsHatDirectionPressed(state, 4, src.sourceHatType);
                    case HatDirection.DownLeft: return IsHatDirectionPressed(state, 5, src.sourceHatType);
                    case HatDirection.Left: return IsHatDirectionPressed(state, 6, src.sourceHatType);
                    case HatDirection.UpLeft: return IsHatDirectionPressed(state, 7, src.sourceHatType);
                    default: break;
                }
            } else if(src.sourceType == HardwareElementSourceTypeWithHat.Custom) {
                // Calculate custom value
                Rewired.Data.Mapping.CustomCalculation cc = src.customCalculation;
                if(cc == null) return false;
                if(cc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                var sourceData = src.customCalculationSourceData;
                if(sourceData == null) return false;
                for(int i = 0; i < sourceData.Length; i++) {
                    var csd = sourceData[i];
                    if(csd == null) continue;
                    switch((HardwareElementSourceTypeWithHat)csd.sourceType) {
                        // Button sources add 1 or 0 to the calculation. Axis sources add 1 for any
                        // non-zero calibrated value and 0 otherwise, so the calculation sees
                        // on/off inputs only.
                        case HardwareElementSourceTypeWithHat.Button:
                            {
                                bool value;
                                if(!TryGetCustomButtonValue(csd, buttonStates, out value)) continue;
                                cc.AddData(value == true ? 1.0f : 0.0f);
                                break;
                            }
                        case HardwareElementSourceTypeWithHat.Axis:
                            {
                                float value;
                                if(!TryCalibrateAxisSource(csd, out value)) continue;
                                cc.AddData(value != 0.0f ? 1.0f : 0.0f);
                                break;
                            }
                        default:
                            continue; // unsupported
                    }
                }
                bool success = cc.Process();
                if(!success) return false;
                if(cc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                // The binding counts as pressed for any non-zero Float result.
                return (float)cc.Result != 0.0f;
            }
            return false; // unsupported
        }

        /// <summary>
        /// Scales by 65535 while keeping the sign, then clamps. For example, 32767 becomes about
        /// 0.5, -65535 becomes -1, and 100000 becomes 1.526, which clamps to 1.
        /// </summary>
        private float ToAxisValue(int value) {
            if(value == 0) return 0.0f;
            return MathTools.Clamp(MathTools.Abs(value) / 65535.0f * MathTools.Sign(value), -1.0f, 1.0f);
        }

        /// <summary>
        /// A negative hat state means centred and is never pressed. Other states are angles where
        /// 4500 is one 45-degree step and 36000 is a full turn.
        /// </summary>
        private bool IsHatDirectionPressed(int hatState, int direction, Rewired.Data.Mapping.HatType type) {
            if(hatState < 0) return false; // centered

            // Automatically determine hat type if unknown controller
            if(hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref type)) return false;

            const int ANGLE = 4500;
            int bValue = ANGLE * direction;
            // An eight-way hat must report exactly this direction's angle. The window test that
            // follows then always passes for a matching value.
            if(type == HatType.EightWay && hatState != bValue) return false;

            int max;
            int min;
            if(type == Rewired.Data.Mapping.HatType.EightWay) {
                max = 31500;
                min = 4500;
            } else {
                max = 27000;
                min = 9000;
            }

            // Up sits at 0, so states just below a full turn are moved negative. For example, on a
            // four-way hat 31500 exceeds 27000 and becomes -4500, which is inside Up's window of
            // -9000..9000.
            if(direction == 0 && hatState > max) hatState -= 36000;

            // 8-way hat is 0, 45, 90, 135, 180, 225, 270 and 315
            return hatState < (bValue + min) && hatState > (bValue - min);
        }
    }
}
