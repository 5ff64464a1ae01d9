using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputPlatform {
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Returns one mapped axis value from a raw axis, a button, a hat or a custom calculation.
        /// b holds the buffered button states and o the hat angles, with a negative angle meaning
        /// centred. Any invalid or missing source yields 0 rather than an error.
        /// </summary>
        private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, bool[] b, int[] o) {
            switch (a.sourceType) {
                case HardwareElementSourceTypeWithHat.Axis:
                    {
                        // Valid axis ids run from 1 to 32 and are cast straight to
                        // DirectInputAxis.
                        if (a.sourceAxis <= 0) {
                            // unknown axis
                            return 0.0f;
                        }
                        if (a.sourceAxis > 32) {
                            // unknown axis
                            return 0.0f;
                        }

                        // Read the axis value
                        float value = GetDirectInputAxisValue((DirectInputAxis)a.sourceAxis);
                        return value;
                    }
                case HardwareElementSourceTypeWithHat.Button:
                    {
                        // Button -> Axis

                        int index = a.sourceButton;
                        if (index < 0) {
                            // No button specified
                            return 0.0f;
                        }
                        if (index >= BaseButtonCount) {
                            // Button is out of range
                            return 0.0f;
                        }

                        // Get button value
                        if (index >= 128) // we only buffer 128
                            return 0.0f;
                        bool isDown = b[index];
                        if (!isDown) return 0.0f;

                        // Button down
                        if (a.buttonAxisContribution != Pole.Positive) return -1.0f;
                        return 1.0f;
                    }
                case HardwareElementSourceTypeWithHat.Hat:
                    {
                        // POV -> Axis

                        int index = a.sourceHat;
                        if (index < 0) {
                            // No POV specified
                            return 0.0f;
                        }
                        if (index >= HatCount) {
                            // POV is OOR
                            return 0.0f;
                        }
                        // The hat buffer o holds four angles, so this check applies even when
                        // HatCount is higher.
                        if (index >= 4) {
                            // POV is OOR
                            return 0.0f;
                        }

                        // Read the POV value
                        int angle = o[index];
                        if (angle < 0) return 0.0f;

                        // Convert the direction to a float
                        float value;
                        if (a.sourceHatDirection == AxisDirection.Horizontal) {
                            value = GetHatAxisValue(angle, AxisDirection.Horizontal);
                            // Positive keeps only the +1 half. Any range other than Full or
                            // Positive keeps only the -1 half. The other half reads as 0.
                            if (a.sourceHatRange == AxisRange.Positive) {
                                if (value < 0.0f) return 0.0f; // out of range
                            } else if (a.sourceHatRange != AxisRange.Full) {
                                if (value > 0.0f) return 0.0f; // out of range
                            }
                        } else {
                            value = GetHatAxisValue(angle, AxisDirection.Vertical);
                            if (a.sourceHatRange == AxisRange.Positive) {
                                if (value < 0.0f) return 0.0f; // out of range
                            } else if (a.sourceHatRange != AxisRange.Full) {
                                if (value > 0.0f) return 0.0f; // out of range
                            }
                        }
                        // Inversion comes after the range filter, so the filter always works on
                        // the hat's raw direction.
                        if (a.invert) value *= -1.0f;
                        return value;
                    }
                case HardwareElementSourceTypeWithHat.Custom:
                    {
                        // Custom calculation
                        var calc = a.customCalculation;
                        if (calc == null)
                            return 0.0f;

                        // It must return a float result
                        if (calc.ResultType != TypeWrapper.DataType.Float)
                            return 0.0f;

                        // Add all the data to the serialized class
                        var sourceData = a.customCalculationSourceData;
                        if (sourceData == null)
                            return 0.0f;
                        // Only Axis sources feed this calculation; null entries and other types
                        // are skipped. Sources that fail calibration are skipped too, so the
                        // calculation may receive fewer values than there are sources.
                        for (int i = 0; i < sourceData.Length; i++) {
                            if (sourceData[i] == null) continue;
                            if ((HardwareElementSourceTypeWithHat)sourceData[i].sourceType != HardwareElementSourceTypeWithHat.Axis) continue;
                            float axisValue;
                            if (!CalibrateAxis(sourceData[i], out axisValue)) continue;
                            calc.AddData(axisValue);
                        }

                        // Process the custom calculation
                        if (!calc.Process()) return 0.0f;
                        // The result type is checked again after Process, even though ResultType
                        // was checked before it.
                        if (calc.Result.type != TypeWrapper.DataType.Float) return 0.0f;
                        return (float)calc.Result;
                    }
            }

            return 0.0f;
        }

        /// <summary>
        /// Maps each DirectInput axis id to its field in the current snapshot buffer. An id with no
        /// case reads as 0.
        /// </summary>
        private float GetDirectInputAxisValue(DirectInputAxis a) {
            float value;
            switch (a) {
                case DirectInputAxis.X:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisLeftX;
                    break;
                case DirectInputAxis.Y:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisLeftY;
                    break;
                case DirectInputAxis.Z:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisRightX;
                    break;
                case DirectInputAxis.RX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisRightY;
                    break;
                case DirectInputAxis.RY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisTriggerLeft;
                    break;
                case DirectInputAxis.RZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisTriggerRight;
                    break;
                case DirectInputAxis.Slider0:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisValues[0];
                    break;
                case DirectInputAxis.Slider1:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisValues[1];
                    break;
                case DirectInputAxis.VX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Spinner;
                    break;
                case DirectInputAxis.VY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Dial;
                    break;
                case DirectInputAxis.VZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Slider;
                    break;
                case DirectInputAxis.VRX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Lever;
                    break;
                case DirectInputAxis.VRY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.HatAxisX;
                    break;
                case DirectInputAxis.VRZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.HatAxisY;
                    break;
                case DirectInputAxis.VSlider0:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisDeltas[0];
                    break;
                case DirectInputAxis.VSlider1:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.AxisDeltas[1];
                    break;
                case DirectInputAxis.AX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.DpadX;
                    break;
                case DirectInputAxis.AY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.DpadY;
                    break;
                case DirectInputAxis.AZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Brake;
                    break;
                case DirectInputAxis.ARX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Clutch;
                    break;
                case DirectInputAxis.ARY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.MotionY;
                    break;
                case DirectInputAxis.ARZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.MotionZ;
                    break;
                case DirectInputAxis.ASlider0:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.LeftStickAxes[0];
                    break;
                case DirectInputAxis.ASlider1:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.LeftStickAxes[1];
                    break;
                case DirectInputAxis.FX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Fader;
                    break;
                case DirectInputAxis.FY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Gear;
                    break;
                case DirectInputAxis.FZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Accelerator;
                    break;
                case DirectInputAxis.FRX:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.ExtraX;
                    break;
                case DirectInputAxis.FRY:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Accelerometer;
                    break;
                case DirectInputAxis.FRZ:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.Compass;
                    break;
                case DirectInputAxis.FSlider0:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.ExtraAxes[0];
                    break;
                case DirectInputAxis.FSlider1:
                    // Read the axis from the buffer
                    value = ButtonTracker.SnapshotBuffer.ExtraAxes[1];
                    break;
                default:
                    return 0.0f; // Invalid axis
            }
            return value;
        }

        /// <summary>
        /// Decides whether a mapped button is down from an axis, a button, a hat or a custom
        /// calculation. Every invalid source reports false.
        /// </summary>
        private bool IsButtonPressed(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base a, bool[] b, int[] o) {
            switch (a.sourceType) {
                case HardwareElementSourceTypeWithHat.Axis:
                    {
                        if (a.sourceAxis <= 0) {
                            // unknown axis
                            return false;
                        }
                        if (a.sourceAxis > 32) {
                            // unknown axis
                            return false;
                        }

                        // Read the axis value
                        float value = GetDirectInputAxisValue((DirectInputAxis)a.sourceAxis);
                        // The dead zone is inclusive: a value whose magnitude equals axisDeadZone
                        // does not press the button.
                        if (Math.Abs(value) <= a.axisDeadZone) return false;

                        // Determine the direction of the button axis
                        if (a.sourceAxisPole == Pole.Positive) {
                            // Non-inverted
                            if (value < 0.0f) return false;
                        } else {
                            // Inverted
                            if (value > 0.0f) return false;
                        }
                        return true;
                    }
                case HardwareElementSourceTypeWithHat.Button:
                    {
                        // DirectInput button

                        // Check if any of the ignore buttons are active
                        if (a.ignoreIfButtonsActive) {
                            for (int i = 0; i < a.ignoreIfButtonsActiveButtons.Length; i++) {
                                if (b[a.ignoreIfButtonsActiveButtons[i]]) return false;
                            }
                        }

                        // Check if all of the required buttons are active if there is more than one required
                        if (a.requireMultipleButtons) {
                            bool isRequiredSatisfied = false;
                            for (int i = 0; i < a.requiredButtons.Length; i++) {
                                if (!b[a.requiredButtons[i]]) return false;
                                isRequiredSatisfied = true;
                            }
                            if (isRequiredSatisfied) return true; // all required buttons are down
                            return false; // no required buttons
                        }

                        int index = a.sourceButton;
                        if (index < 0) {
                            // No button specified
                            return false;
                        }
                        if (index >= BaseButtonCount) {
                            // Button is out of range
                            return false;
                        }

                        // Get button value
                        if (index >= 128) // we only buffer 128
                            return false;
                        return b[index];
                    }
                case HardwareElementSourceTypeWithHat.Hat:
                    {
                        int index = a.sourceHat;
                        if (index < 0 || index >= HatCount) {
                            // No POV specified or POV is OOR
                            return false;
                        }
                        // The same four-entry limit on o applies as in ReadAxisValue.
                        if (index >= 4) {
                            // POV is OOR
                            return false;
                        }

                        // Read the POV value
                        int angle = o[index];
                        // HatDirection maps to the step b in IsHatDirectionActive, running
                        // clockwise from Up (0) to UpLeft (7).
                        switch (a.sourceHatDirection) {
                            case HatDirection.Up:
                                return IsHatDirectionActive(angle, 0, a.sourceHatType);
                            case HatDirection.UpRight:
                                return IsHatDirectionActive(angle, 1, a.sourceHatType);
                            case HatDirection.Right:
                                return IsHatDirectionActive(angle, 2, a.sourceHatType);
                            case HatDirection.DownRight:
                                return IsHatDirectionActive(angle, 3, a.sourceHatType);
                            case HatDirection.Down:
                                return IsHatDirectionActive(angle, 4, a.sourceHatType);
                            case HatDirection.DownLeft:
                                return IsHatDirectionActive(angle, 5, a.sourceHatType);
                            case HatDirection.Left:
                                return IsHatDirectionActive(angle, 6, a.sourceHatType);
                            case HatDirection.UpLeft:
                                return IsHatDirectionActive(angle, 7, a.sourceHatType);
                            default:
                                return false;
                        }
                    }
                case HardwareElementSourceTypeWithHat.Custom:
                    {
                        // Custom calculation
                        var calc = a.customCalculation;
                        if (calc == null)
                            return false;

                        // It must return a float result
                        if (calc.ResultType != TypeWrapper.DataType.Float)
                            return false;

                        // Add all the data to the serialized class
                        var sourceData = a.customCalculationSourceData;
                        if (sourceData == null)
                            return false;
                        // Every source is reduced to 1 or 0 before it is added. A button gives 1
                        // when held, and an axis gives 1 when its calibrated value is nonzero.
                        // Other source types add nothing.
                        for (int i = 0; i < sourceData.Length; i++) {
                            if (sourceData[i] == null) continue;
                            switch ((HardwareElementSourceTypeWithHat)sourceData[i].sourceType) {
                                case HardwareElementSourceTypeWithHat.Button:
                                    {
                                        bool result;
                                        if (!TryReadButtonSource(sourceData[i], b, out result)) continue;
                                        calc.AddData(result ? 1f : 0f);
                                        break;
                                    }
                                case HardwareElementSourceTypeWithHat.Axis:
                                    {
                                        float axisValue;
                                        if (!CalibrateAxis(sourceData[i], out axisValue)) continue;
                                        calc.AddData(axisValue != 0f ? 1f : 0f);
                                        break;
                                    }
                            }
                        }

                        // Process the custom calculation
                        if (!calc.Process()) return false;
                        if (calc.Result.type != TypeWrapper.DataType.Float) return false;
                        // Any nonzero float result counts as pressed, so a negative value does as
                        // well.
                        return (float)calc.Result != 0f;
                    }
            }

            return false;
        }

        private bool IsHatDirectionActive(int a, int b, HatType o) {
            if (a < 0) return false;

            // On an unknown controller the forced 4-way handling may change the hat type through
            // ref before it is used below. When it returns false this direction is never reported
            // as active, whatever the angle.
            if (HardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(b, ref o)) {
                return false;
            }

            // Hat angles are in hundredths of a degree, so h is 4500, one eighth of a circle.
            // Direction b's centre is w = 4500 * b: Up 0, Right 9000, Down 18000, Left 27000.
            const int h = 360 * 100 / 8;
            int w = h * b; // base angle
            int y;
            int x;

            // An eight-way hat only counts its exact angle, so UpRight (b = 1) is active at 4500
            // and not at 4400. Once that match passes, the ±45° window below always holds.
            if (o == HatType.EightWay) {
                // The angle must match the direction exactly
                if (a != w) return false;
                x = 315 * 100;
                y = 45 * 100;
            } else {
                x = 270 * 100;
                y = 90 * 100;
            }

            // Only Up needs the wrap. A four-way angle of 31500 becomes -4500, which lies inside
            // (-9000, 9000), so north-west also counts as Up. Without this, angles just left of
            // north would fall outside Up's window.
            if (b == 0 && a > x) {
                // Remove 360 degrees so angles left of north can be compared with north
                a -= 360 * 100;
            }

            // Both bounds are exclusive. On a four-way hat, 9000 (due east) is therefore not Up,
            // because a <= w - y fails only below 9000 and a >= w + y catches 9000 itself.
            if (a >= w + y || a <= w - y) {
                // not in our range
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a hat angle in hundredths of a degree into -1, 0 or +1 along one axis. A negative
        /// angle means the hat is centred and gives 0.
        /// </summary>
        private float GetHatAxisValue(int a, AxisDirection b) {
            if (a < 0) return 0.0f;
            const int fullCircle = 360 * 100;
            const int quarter = fullCircle / 4;
            // quarter is 9000. Vertical gives +1 above 27000 or below 9000, and -1 between them.
            // Exactly 9000 or 27000 (due east or west) gives 0. For example, 4500 gives +1.
            if (b == AxisDirection.Vertical) {
                // North half is positive, south half is negative
                if (a > quarter * 3 || a < quarter)
                    return 1.0f;
                if (a < quarter * 3 && a > quarter)
                    return -1.0f;
                return 0.0f;
            }

            // East half is positive, west half is negative
            if (a > 0 && a < quarter * 2)
                return 1.0f;
            if (a > quarter * 2)
                return -1.0f;
            return 0.0f;
        }

        /// <summary>
        /// Returns false when the source is not a button or its index is outside the buffer; isDown
        /// is then left false. Only a true return means b was actually read.
        /// </summary>
        private bool TryReadButtonSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData a, bool[] b, out bool isDown) {
            isDown = false;
            if (a.sourceType != (int)HardwareElementSourceTypeWithHat.Button) return false;
            int i = a.sourceButton;
            if (i < 0 || i >= BaseButtonCount || i >= 128) return false; // Button out of range
            isDown = b[i];
            return true;
        }
    }
}
