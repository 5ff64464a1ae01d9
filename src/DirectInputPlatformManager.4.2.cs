/*
 * Turns a DirectInput joystick's raw hardware state into the values of the buttons and axes in its
 * hardware joystick map. UpdateButtonState stores IsButtonActive's result for each mapped button,
 * and CalculateAxisValue produces a float for each mapped axis. Both methods branch on the
 * source's type: a raw axis read from the event buffer through ReadAxisSource, a hardware button,
 * a hat direction, or a custom calculation fed from its listed source elements. Indexes out of
 * range and unhandled cases give 0 or false, apart from the button-count check in
 * UpdateButtonState, which throws.
 */
using System;
using Rewired;
using Rewired.Data;
using Rewired.Platforms;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;

partial class DirectInputPlatformManager : PlatformInputManager, IDirectInputPlatform {

    partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

        #region Button/Axis

        void UpdateButtonState(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base source, int index, bool[] hardwareButtons, int[] hardwareHats) {
            // This is the only check in these methods that throws; every other bad index gives a
            // neutral value instead. Callers must pass an index that is valid for ButtonStates.
            if (index >= ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

            ButtonStates[index] = IsButtonActive(source, hardwareButtons, hardwareHats);
            // IsInitialized becomes true the first time any mapped button reads as pressed.
            // Nothing in this method sets it back to false.
            if (IsInitialized == false && ButtonStates[index]) IsInitialized = true;
        }

        float CalculateAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base source, bool[] hardwareButtons, int[] hardwareHats) {
            // Finds the value for an axis based on the HardwareSourceType

            if (source.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                // Only axis ids 1 through 31 are read here; 0, negative ids and 32 or more give 0.
                if (source.sourceAxis <= 0 || source.sourceAxis >= 32) return 0f;
                return ReadAxisSource((DirectInputAxis)source.sourceAxis);
            }

            int index;
            if (source.sourceType == HardwareElementSourceTypeWithHat.Button) {
                index = source.sourceButton;
                // The index must be non-negative and below both ControllerButtonCount and 128, or
                // the axis reads 0.
                if (index < 0 || index >= ControllerButtonCount || index >= 128) return 0f;
                if (!hardwareButtons[index]) return 0f;
                // A pressed button gives a full-scale value: 1 for a Positive contribution, and -1
                // for any other pole.
                if (source.buttonAxisContribution == Pole.Positive) return 1f;
                return -1f;
            }

            if (source.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                index = source.sourceHat;
                // Only the first four hats, and only those within HardwareHatCount, are read. A
                // negative hat reading returns 0 before GetHatAxisValue is called.
                if (index < 0 || index >= HardwareHatCount || index >= 4) return 0f;
                if (hardwareHats[index] < 0) return 0f;
                float hatValue = GetHatAxisValue(hardwareHats[index], source.sourceHatDirection);
                // The range clips the hat value: with a Positive range, -1 becomes 0; with a
                // Negative range, 1 becomes 0; any other range passes both signs.
                if (source.sourceHatRange == AxisRange.Positive) {
                    // This leaves the negative range of an axis out the equation so it can be returned as a positive axis
                    if (hatValue < 0f) return 0f;
                }

                if (source.sourceHatRange == AxisRange.Negative) {
                    // get rid of positive range of axis
                    if (hatValue > 0f) return 0f;
                }

                // Inversion runs after clipping, so a Positive-range source with invert set gives
                // only 0 or negative values.
                return source.invert ? hatValue * -1f : hatValue;
            }

            if (source.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                // Custom Calculation
                var cc = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)source).customCalculation;
                if (cc == null) return 0f;
                if (cc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0f;
                if (((HardwareJoystickMap.Platform_RawOrDirectInput.Element)source).customCalculationSourceData == null) return 0f;
                var sourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)source).customCalculationSourceData;
                // Only entries of type Axis whose TryGetAxisValue succeeds add data, so the
                // calculation can receive fewer values than the array holds. Null entries are
                // skipped.
                for (int i = 0; i < sourceData.Length; i++) {
                    if (sourceData[i] == null) continue;
                    HardwareElementSourceTypeWithHat st = (HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                    if (st == HardwareElementSourceTypeWithHat.Axis && TryGetAxisValue(sourceData[i], out float val))
                        cc.AddData(val);
                }
                // A failed Process call or a result that is not a float gives 0 instead of a
                // value.
                if (!cc.Process()) return 0f;
                if (cc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0f;
                return (float)cc.Result;
            }

            return 0f;
        }

        // DirectInput axis values which converts the mapped axis to a DirectInputAxis and gets the result
        float ReadAxisSource(DirectInputAxis axis) {
            // Each DirectInputAxis value maps to one field of the event buffer. The slider cases
            // read index 0 or 1 of their arrays.
            switch (axis) {
                case DirectInputAxis.X: return PlatformData.EventBuffer.PositionX;
                case DirectInputAxis.Y: return PlatformData.EventBuffer.PositionY;
                case DirectInputAxis.Z: return PlatformData.EventBuffer.PositionZ;
                case DirectInputAxis.RotationX: return PlatformData.EventBuffer.RotationX;
                case DirectInputAxis.RotationY: return PlatformData.EventBuffer.RotationY;
                case DirectInputAxis.RotationZ: return PlatformData.EventBuffer.RotationZ;
                case DirectInputAxis.Slider0: return PlatformData.EventBuffer.ScalarValues[0];
                case DirectInputAxis.Slider1: return PlatformData.EventBuffer.ScalarValues[1];
                case DirectInputAxis.VelocityX: return PlatformData.EventBuffer.LeftStickX;
                case DirectInputAxis.VelocityY: return PlatformData.EventBuffer.LeftStickY;
                case DirectInputAxis.VelocityZ: return PlatformData.EventBuffer.RightStickX;
                case DirectInputAxis.AngularVelocityX: return PlatformData.EventBuffer.RightStickY;
                case DirectInputAxis.AngularVelocityY: return PlatformData.EventBuffer.LeftTrigger;
                case DirectInputAxis.AngularVelocityZ: return PlatformData.EventBuffer.RightTrigger;
                case DirectInputAxis.VelocitySlider0: return PlatformData.EventBuffer.ExtraValues[0];
                case DirectInputAxis.VelocitySlider1: return PlatformData.EventBuffer.ExtraValues[1];
                case DirectInputAxis.AccelerationX: return PlatformData.EventBuffer.Pressure;
                case DirectInputAxis.AccelerationY: return PlatformData.EventBuffer.Velocity1;
                case DirectInputAxis.AccelerationZ: return PlatformData.EventBuffer.Velocity2;
                case DirectInputAxis.AngularAccelerationX: return PlatformData.EventBuffer.Velocity3;
                case DirectInputAxis.AngularAccelerationY: return PlatformData.EventBuffer.Spin1;
                case DirectInputAxis.AngularAccelerationZ: return PlatformData.EventBuffer.Spin2;
                case DirectInputAxis.AccelerationSlider0: return PlatformData.EventBuffer.AxisValues[0];
                case DirectInputAxis.AccelerationSlider1: return PlatformData.EventBuffer.AxisValues[1];
                case DirectInputAxis.ForceX: return PlatformData.EventBuffer.Offset1;
                case DirectInputAxis.ForceY: return PlatformData.EventBuffer.Offset2;
                case DirectInputAxis.ForceZ: return PlatformData.EventBuffer.Offset3;
                case DirectInputAxis.TorqueX: return PlatformData.EventBuffer.Offset4;
                case DirectInputAxis.TorqueY: return PlatformData.EventBuffer.Extra1;
                case DirectInputAxis.TorqueZ: return PlatformData.EventBuffer.Extra2;
                case DirectInputAxis.ForceSlider0: return PlatformData.EventBuffer.TouchValues[0];
                case DirectInputAxis.ForceSlider1: return PlatformData.EventBuffer.TouchValues[1];
            }
            // Any axis value without a case above reads 0.
            return 0.0f;
        }

        #endregion

        #region Button

        // Gets hardware button values based on a button id looked up in the button map.
        bool IsButtonActive(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base source, bool[] hardwareButtons, int[] hardwareHats) {
            int i;

            // Source is button
            if (source.sourceType == HardwareElementSourceTypeWithHat.Button) {

                // Check if other buttons should be ignored.
                if (source.ignoreIfButtonsActive) {
                    // Any listed ignore button being pressed suppresses this button. These indexes
                    // are not range-checked here, so they must lie within hardwareButtons.
                    for (i = 0; i < source.ignoreIfButtonsActiveButtons.Length; i++) if (hardwareButtons[source.ignoreIfButtonsActiveButtons[i]]) return false;
                }

                // Check if multiple buttons are required instead.
                if (source.requireMultipleButtons) {
                    // Every required button must be pressed. For example, with required buttons
                    // [2, 5], button 2 pressed and 5 released gives false. An empty list leaves
                    // the flag false, so the button reads as released.
                    bool requireMultipleButtonsResult = false;
                    for (i = 0; i < source.requiredButtons.Length; i++) {
                        if (hardwareButtons[source.requiredButtons[i]]) requireMultipleButtonsResult = true;
                        else {
                            requireMultipleButtonsResult = false;
                            break;
                        }
                    }
                    // In multi-button mode the result returns here, so sourceButton is never
                    // consulted.
                    if (requireMultipleButtonsResult) return true;
                    return false;
                }

                int buttonIndex = source.sourceButton;
                // The bounds match those of the button branch in CalculateAxisValue: non-negative,
                // below ControllerButtonCount, and below 128.
                if (buttonIndex < 0 || buttonIndex >= ControllerButtonCount || buttonIndex >= 128) return false;
                return hardwareButtons[buttonIndex];
            }


            int index;
            // Source is hat
            if (source.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                index = source.sourceHat;
                if (index < 0 || index >= HardwareHatCount || index >= 4) return false;
                // Directions are numbered 0 to 7 clockwise from Up and passed, with sourceHatType,
                // to IsHatDirectionPressed. Any other direction reads false.
                switch (source.sourceHatDirection) {
                    case HatDirection.Up:
                        return IsHatDirectionPressed(hardwareHats[index], 0, source.sourceHatType);
                    case HatDirection.UpRight:
                        return IsHatDirectionPressed(hardwareHats[index], 1, source.sourceHatType);
                    case HatDirection.Right:
                        return IsHatDirectionPressed(hardwareHats[index], 2, source.sourceHatType);
                    case HatDirection.DownRight:
                        return IsHatDirectionPressed(hardwareHats[index], 3, source.sourceHatType);
                    case HatDirection.Down:
                        return IsHatDirectionPressed(hardwareHats[index], 4, source.sourceHatType);
                    case HatDirection.DownLeft:
                        return IsHatDirectionPressed(hardwareHats[index], 5, source.sourceHatType);
                    case HatDirection.Left:
                        return IsHatDirectionPressed(hardwareHats[index], 6, source.sourceHatType);
                    case HatDirection.UpLeft:
                        return IsHatDirectionPressed(hardwareHats[index], 7, source.sourceHatType);
                    default:
                        return false;
                }
            }

            // Sources is a axis
            if (source.sourceType == HardwareElementSourceTypeWithHat.Axis) {

                float val;
                // Axis ids 1 through 32 are accepted here.
                if (source.sourceAxis <= 0) return false;
                if (source.sourceAxis > 32) return false;
                val = ReadAxisSource((DirectInputAxis)source.sourceAxis);
                // The dead zone is inclusive. With axisDeadZone 0.2, a reading of exactly 0.2 or
                // -0.2 is not pressed.
                if (MathTools.Abs(val) <= source.axisDeadZone) return false;
                // The pole picks the sign that counts as pressed. For example, -0.5 with a
                // Negative pole is pressed, and 0.5 with a Negative pole is not. Any pole other
                // than Positive takes the negative branch.
                if (source.sourceAxisPole == Pole.Positive) {
                    if (val < 0) return false;
                } else {
                    if (val > 0) return false;
                }
                return true;
            }

            // Source is a custom calculation
            if (source.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {

                // Check if the result can be processed
                var cc = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)source).customCalculation;
                if (cc == null) return false;
                if (cc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                // Same runtime cast as above: the source must be an Element.
                var sourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)source).customCalculationSourceData;
                if (sourceData == null) return false;

                // Add the values to the result
                for (i = 0; i < sourceData.Length; i++) {
                    if (sourceData[i] == null) continue;
                    HardwareElementSourceTypeWithHat st = (HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                    // Unlike the axis path in CalculateAxisValue, this branch feeds only 0 or 1.
                    // Buttons add 1 when pressed, and axes add 1 for any non-zero reading, so the
                    // calculation works on on/off inputs here.
                    if (st == HardwareElementSourceTypeWithHat.Button && TryGetButtonValue(sourceData[i], hardwareButtons, out bool val))
                        cc.AddData(val ? 1f : 0f);
                    else if (st == HardwareElementSourceTypeWithHat.Axis && TryGetAxisValue(sourceData[i], out float val3))
                        cc.AddData(val3 != 0f ? 1f : 0f);
                }

                // Process the result and return it if sucessful
                if (!cc.Process()) return false;
                // Process failing or giving a result that is not a float reads as released.
                if (cc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
                // Any non-zero float result counts as pressed, whatever its sign.
                return (float)cc.Result != 0f;
            }

            // Source types not handled above read as released.
            return false;
        }

        #endregion
    }
}
