/*
 * Converts the raw device state of one DirectInput joystick into the value of each mapped element.
 * An element comes from an axis, a button, a hat or a custom calculation. The two element readers,
 * GetAxisValue and GetButtonValue, branch on the element's source type. They take the frame's
 * button and hat arrays from the caller and read axis values from InputData.ValueBuffer through
 * the axis-enum overload. Hat readings are angles in hundredths of a degree, and a negative
 * reading means the hat is centered. IsHatDirectionActive and GetHatAxisValue turn those readings
 * into a direction flag or a value of -1, 0 or 1. Any source index that is out of range or
 * unsupported gives 0 or false instead of throwing.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Platforms;
using Rewired.Data.Mapping;

internal partial class DirectInputManager
{
    private partial class DeviceInputEvent : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Returns the float value of one mapped axis element, reading its source from the live
        /// axis buffer, buttonValues or hatValues. Every rejected case returns 0: an out-of-range
        /// index, a centered hat, a range filter that fails or a custom calculation that fails.
        /// Only the Axis branch falls through to the shared return at the end; every other branch
        /// returns directly.
        /// </summary>
        private float GetAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttonValues, int[] hatValues)
        {
            {
                float value;
                if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                {
                    // Only source axes 1 to 31 are read; 0 and anything from 32 up give 0.
                    if (element.sourceAxis > 0 && element.sourceAxis < 32)
                    {
                        value = this.GetAxisValue((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
                {
                    int sourceButton = element.sourceButton;
                    // The button must exist on this device and must also index below 128, the part
                    // of buttonValues this code reads; otherwise the element reads 0.
                    if (sourceButton >= 0 && sourceButton < this.ButtonCount)
                    {
                        if (sourceButton < 128)
                        {
                            if (!buttonValues[sourceButton])
                            {
                                return 0;
                            }
                            // A pressed button yields a full deflection whose sign comes from
                            // buttonAxisContribution: Negative gives -1 and anything else gives
                            // +1.
                            if (element.buttonAxisContribution == Rewired.Pole.Negative)
                            {
                                return -1;
                            }
                            else
                            {
                                return 1;
                            }
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
                {
                    int sourceHat = element.sourceHat;
                    // The hat must exist on the device and its index must be below 4, because only
                    // hatValues[0..3] are read here.
                    if (sourceHat >= 0 && sourceHat < this.HatCount)
                    {
                        if (sourceHat < 4)
                        {
                            int hatValue = hatValues[sourceHat];
                            // A negative reading is the centered hat, so the axis rests at 0.
                            if (hatValue < 0)
                            {
                                return 0;
                            }
                            float result;
                            // The element's sourceHatDirection picks which GetHatAxisValue mapping
                            // to use, and sourceHatRange can then discard one sign. For example,
                            // hat reading 27000 with Negative direction gives -1 from
                            // GetHatAxisValue, and a Positive range turns that into 0.
                            if (element.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Negative)
                            {
                                result = this.GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Negative);
                                if (element.sourceHatRange != Rewired.AxisRange.Full)
                                {
                                    // The Positive range keeps only results of 0 or more; any
                                    // other range that is not Full keeps only results of 0 or
                                    // less.
                                    if (element.sourceHatRange == Rewired.AxisRange.Positive)
                                    {
                                        if (result < 0)
                                        {
                                            return 0;
                                        }
                                    }
                                    else
                                    {
                                        if (result > 0)
                                        {
                                            return 0;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Same range filtering as the Negative branch, applied to the
                                // Positive mapping. For example, reading 13500 maps to -1 here and
                                // is dropped by a Positive range.
                                result = this.GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Positive);
                                if (element.sourceHatRange != Rewired.AxisRange.Full)
                                {
                                    if (element.sourceHatRange == Rewired.AxisRange.Positive)
                                    {
                                        if (result < 0)
                                        {
                                            return 0;
                                        }
                                    }
                                    else
                                    {
                                        if (result > 0)
                                        {
                                            return 0;
                                        }
                                    }
                                }
                            }
                            // Inversion happens after the range filter. An inverted Positive-range
                            // element therefore yields 0 or -1, never +1.
                            if (element.invert)
                            {
                                result = -1 * result;
                            }
                            return result;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
                {
                    // A custom element feeds calibrated axis inputs into its CustomCalculation and
                    // returns the calculation's float result. A missing calculation, a non-float
                    // result type or a missing source array gives 0.
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element elementData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element);
                    Rewired.Data.Mapping.CustomCalculation calculation = elementData.customCalculation;
                    if (calculation == null)
                    {
                        return 0;
                    }
                    if (calculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                    {
                        return 0;
                    }
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = elementData.customCalculationSourceData;
                    if (sourceData == null)
                    {
                        return 0;
                    }
                    // Sources are added in array order, so the calculation receives them by
                    // position. Null entries and sources that are not axes are skipped. An axis
                    // that CalibrateAxis rejects adds nothing, which shifts the positions of later
                    // inputs.
                    int n = 0;
                    while (n < sourceData.Length)
                    {
                        if (sourceData[n] != null)
                        {
                            Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)(sourceData[n].sourceType);

                            if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                            {
                                float axisValue;
                                if (this.CalibrateAxis(sourceData[n], out axisValue))
                                {
                                    calculation.AddData(axisValue);
                                }
                            }
                        }
                        n++;
                    }
                    // Process runs only after every source has been added. A failed run, or a
                    // result that is not a float, reads as 0.
                    bool processed = calculation.Process();
                    if (!processed)
                    {
                        return 0;
                    }
                    if (calculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                    {
                        return 0;
                    }
                    return (float)calculation.Result;
                }
                else
                {
                    return 0;
                }
                // Reached only from the Axis branch, which is the one branch that assigns value
                // without returning.
                return value;
            }
        }

        /// <summary>
        /// Reads the current value of one DirectInput axis from InputData.ValueBuffer. Each enum
        /// member is tied to one fixed buffer field. The Slider members read element 0 or 1 of an
        /// array field.
        /// </summary>
        private float GetAxisValue(Rewired.Platforms.DirectInputAxis axis)
        {
            {
                Rewired.Platforms.DirectInputAxis selectedAxis = axis;
                // This table decides which buffer field each DirectInput axis reports. Changing a
                // case changes every map that uses that axis.
                switch (selectedAxis)
                {
                    case Rewired.Platforms.DirectInputAxis.X:
                        return this.InputData.ValueBuffer.ThumbLeftX;
                    case Rewired.Platforms.DirectInputAxis.Y:
                        return this.InputData.ValueBuffer.LeftStickX;
                    case Rewired.Platforms.DirectInputAxis.Z:
                        return this.InputData.ValueBuffer.LeftStickY;
                    case Rewired.Platforms.DirectInputAxis.RotationX:
                        return this.InputData.ValueBuffer.RightStickX;
                    case Rewired.Platforms.DirectInputAxis.RotationY:
                        return this.InputData.ValueBuffer.LeftTrigger;
                    case Rewired.Platforms.DirectInputAxis.RotationZ:
                        return this.InputData.ValueBuffer.RightTrigger;
                    case Rewired.Platforms.DirectInputAxis.Slider1:
                        return this.InputData.ValueBuffer.SecondaryAxes[0];
                    case Rewired.Platforms.DirectInputAxis.Slider2:
                        return this.InputData.ValueBuffer.SecondaryAxes[1];
                    case Rewired.Platforms.DirectInputAxis.Velocity_X:
                        return this.InputData.ValueBuffer.GyroX;
                    case Rewired.Platforms.DirectInputAxis.Velocity_Y:
                        return this.InputData.ValueBuffer.GyroY;
                    case Rewired.Platforms.DirectInputAxis.Velocity_Z:
                        return this.InputData.ValueBuffer.GyroZ;
                    case Rewired.Platforms.DirectInputAxis.Velocity_RotationX:
                        return this.InputData.ValueBuffer.AccelX;
                    case Rewired.Platforms.DirectInputAxis.Velocity_RotationY:
                        return this.InputData.ValueBuffer.AccelY;
                    case Rewired.Platforms.DirectInputAxis.Velocity_RotationZ:
                        return this.InputData.ValueBuffer.AccelZ;
                    case Rewired.Platforms.DirectInputAxis.Velocity_Slider1:
                        return this.InputData.ValueBuffer.QuaternaryAxes[0];
                    case Rewired.Platforms.DirectInputAxis.Velocity_Slider2:
                        return this.InputData.ValueBuffer.QuaternaryAxes[1];
                    case Rewired.Platforms.DirectInputAxis.Acceleration_X:
                        return this.InputData.ValueBuffer.Aileron;
                    case Rewired.Platforms.DirectInputAxis.Acceleration_Y:
                        return this.InputData.ValueBuffer.Elevator;
                    case Rewired.Platforms.DirectInputAxis.Acceleration_Z:
                        return this.InputData.ValueBuffer.Brake;
                    case Rewired.Platforms.DirectInputAxis.Acceleration_RotationX:
                        return this.InputData.ValueBuffer.Accelerator;
                    case Rewired.Platforms.DirectInputAxis.Acceleration_RotationY:
                        return this.InputData.ValueBuffer.Clutch;
                    case Rewired.Platforms.DirectInputAxis.Acceleration_RotationZ:
                        return this.InputData.ValueBuffer.Handle;
                    case Rewired.Platforms.DirectInputAxis.Acceleration_Slider1:
                        return this.InputData.ValueBuffer.PrimaryAxes[0];
                    case Rewired.Platforms.DirectInputAxis.Acceleration_Slider2:
                        return this.InputData.ValueBuffer.PrimaryAxes[1];
                    case Rewired.Platforms.DirectInputAxis.Force_X:
                        return this.InputData.ValueBuffer.PadX;
                    case Rewired.Platforms.DirectInputAxis.Force_Y:
                        return this.InputData.ValueBuffer.PadY;
                    case Rewired.Platforms.DirectInputAxis.Force_Z:
                        return this.InputData.ValueBuffer.PadZ;
                    case Rewired.Platforms.DirectInputAxis.Force_RotationX:
                        return this.InputData.ValueBuffer.BatteryLevel;
                    case Rewired.Platforms.DirectInputAxis.Force_RotationY:
                        return this.InputData.ValueBuffer.Dial2;
                    case Rewired.Platforms.DirectInputAxis.Force_RotationZ:
                        return this.InputData.ValueBuffer.Dial3;
                    case Rewired.Platforms.DirectInputAxis.Force_Slider1:
                        return this.InputData.ValueBuffer.Rotations[0];
                    case Rewired.Platforms.DirectInputAxis.Force_Slider2:
                        return this.InputData.ValueBuffer.Rotations[1];
                    // Enum values without a case, such as 0 or values above the last Force slider,
                    // read as 0.
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Returns whether one mapped button element is pressed this frame, using the same source
        /// kinds as the axis reader. A button source can be vetoed by other pressed buttons or can
        /// be a chord of several buttons. An axis source becomes pressed past a dead zone on one
        /// pole. A hat source is tested for one of eight directions. A custom source reduces its
        /// inputs to 0 or 1 and counts a nonzero result as pressed.
        /// </summary>
        private bool GetButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttonValues, int[] hatValues)
        {
            {
                if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
                {
                    // The veto check runs first. If any button listed in
                    // ignoreIfButtonsActiveButtons is held, the element reads released even when
                    // its own source is pressed.
                    if (element.ignoreIfButtonsActive)
                    {
                        int ignoreIndex = 0;
                        while (ignoreIndex < element.ignoreIfButtonsActiveButtons.Length)
                        {
                            if (buttonValues[element.ignoreIfButtonsActiveButtons[ignoreIndex]])
                            {
                                return false;
                            }
                            ignoreIndex++;
                        }
                    }
                    // In chord mode sourceButton is ignored and every listed button must be held.
                    // An empty requiredButtons list never sets anyRequired, so it reads as
                    // released.
                    if (element.requireMultipleButtons)
                    {
                        bool anyRequired = false;
                        int requiredIndex = 0;
                        while (requiredIndex < element.requiredButtons.Length)
                        {
                            if (!buttonValues[element.requiredButtons[requiredIndex]])
                            {
                                return false;
                            }
                            anyRequired = true;
                            requiredIndex++;
                        }
                        if (anyRequired)
                        {
                            return true;
                        }
                        return false;
                    }
                    int sourceButton = element.sourceButton;
                    // A single-button source follows the same range rules as the axis reader: it
                    // must exist on the device and index below 128.
                    if (sourceButton < 0 || sourceButton >= this.ButtonCount)
                    {
                        return false;
                    }
                    if (sourceButton < 128)
                    {
                        return buttonValues[sourceButton];
                    }
                    return false;
                }
                else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                {
                    // Here source axes 1 to 32 are accepted; any other value reads as released.
                    if (element.sourceAxis > 0 && element.sourceAxis <= 32)
                    {
                        float axisValue = this.GetAxisValue((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
                        // A value whose magnitude is at or below axisDeadZone counts as released.
                        // With a dead zone of 0.2, a reading of 0.2 is released and a reading of
                        // 0.5 is pressed.
                        if (Rewired.Utils.MathTools.Abs(axisValue) <= element.axisDeadZone)
                        {
                            return false;
                        }
                        // The pole picks the side of the axis that presses the button. With the
                        // Positive pole, 0.5 is pressed and -0.5 is released; any other pole works
                        // the other way round.
                        if (element.sourceAxisPole == Rewired.Pole.Positive)
                        {
                            if (axisValue < 0)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (axisValue > 0)
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
                {
                    int hatIndex = element.sourceHat;
                    if (hatIndex < 0 || hatIndex >= this.HatCount)
                    {
                        return false;
                    }
                    // Only hatValues[0..3] are read, so higher hat indices read released even on
                    // devices that have more hats.
                    if (hatIndex >= 4)
                    {
                        return false;
                    }
                    // Each compass direction maps to a direction index from 0 (Up) to 7 (UpLeft),
                    // going clockwise in 45-degree steps. IsHatDirectionActive turns that index
                    // into a target angle.
                    switch (element.sourceHatDirection)
                    {
                        case Rewired.Data.Mapping.HatDirection.Up:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 0, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.UpRight:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 1, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.Right:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 2, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.DownRight:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 3, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.Down:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 4, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.DownLeft:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 5, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.Left:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 6, element.sourceHatType);
                        case Rewired.Data.Mapping.HatDirection.UpLeft:
                            return this.IsHatDirectionActive(hatValues[hatIndex], 7, element.sourceHatType);
                    }
                    return false;
                }
                else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
                {
                    // Works like the custom axis path, except each input is reduced to 0 or 1
                    // before it is added. A calibrated axis adds 1 when it is nonzero, and a
                    // button adds 1 when it is held.
                    Rewired.Data.Mapping.CustomCalculation calculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
                    if (calculation == null)
                    {
                        return false;
                    }
                    if (calculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                    {
                        return false;
                    }
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
                    if (sourceData == null)
                    {
                        return false;
                    }
                    int sourceIndex = 0;
                    while (sourceIndex < sourceData.Length)
                    {
                        if (sourceData[sourceIndex] != null)
                        {
                            Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)(sourceData[sourceIndex].sourceType);

                            if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                            {
                                float axisValue;
                                if (this.CalibrateAxis(sourceData[sourceIndex], out axisValue))
                                {
                                    calculation.AddData((axisValue != 0) ? 1f : 0f);
                                }
                            }
                            else if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
                            {
                                bool buttonValue;
                                // Button sources are accepted only in this button path; the custom
                                // axis path feeds axis sources alone.
                                if (this.TryGetSourceButtonValue(sourceData[sourceIndex], buttonValues, out buttonValue))
                                {
                                    calculation.AddData((buttonValue) ? 1f : 0f);
                                }
                            }
                        }
                        sourceIndex++;
                    }
                    bool processed = calculation.Process();
                    if (!processed)
                    {
                        return false;
                    }
                    if (calculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                    {
                        return false;
                    }
                    // Any nonzero float result counts as pressed, so a result of -0.3 is pressed
                    // as well.
                    return ((float)calculation.Result != 0);
                }
                // Any source type not handled above reads as released.
                return false;
            }
        }

        /// <summary>
        /// Tests whether a hat reading, in hundredths of a degree, falls within a direction whose
        /// target angle is directionIndex times 4500. In four-position mode the reading must equal
        /// the target exactly. Otherwise a reading counts when it lies strictly within 9000 of the
        /// target, so diagonals also light the cardinals beside them.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int directionIndex, Rewired.Data.Mapping.HatType hatType)
        {
            // A negative reading means the hat is centered, so no direction is active.
            if (hatValue < 0)
            {
                return false;
            }
            {
                // For unknown controllers the library helper may rewrite hatType through the ref
                // argument. It may also reject the direction outright, which makes it inactive.
                if (hardwareMap.isUnknownController)
                {
                    if (!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(directionIndex, ref hatType))
                    {
                        return false;
                    }
                }
                // Example: directionIndex 2 (Right) gives center 9000. In eight-way mode, a
                // reading of 4500 lies inside the open window from 0 to 18000 and is active, while
                // a reading of 0 is not.
                int stepSize = 4500;
                int center = stepSize * directionIndex;
                int wrapThreshold;
                int tolerance;
                if (hatType == Rewired.Data.Mapping.HatType.FourPosition)
                {
                    // Four-position hats match only the exact cardinal or diagonal angle, so the
                    // tolerance checks below cannot reject a reading that gets past this test.
                    if (hatValue != center)
                    {
                        return false;
                    }
                    wrapThreshold = 31500;
                    tolerance = 4500;
                }
                else
                {
                    wrapThreshold = 27000;
                    tolerance = 9000;
                }
                // Up (index 0) sits at the 0/36000 seam, so readings above the threshold are
                // shifted down by a full turn. For example, 31500 becomes -4500, which lies within
                // 9000 of center 0, so Up is active for an up-left reading.
                if (directionIndex == 0 && hatValue > wrapThreshold)
                {
                    hatValue -= 36000;
                }
                // Both window edges are exclusive. Readings exactly 9000 away, such as 9000 for
                // Up, are not active.
                if (hatValue >= (center + tolerance))
                {
                    return false;
                }
                if (hatValue <= (center - tolerance))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Maps a hat reading to -1, 0 or 1 along one axis. The Positive direction returns 1 below
        /// 9000 or above 27000 and -1 strictly between them. The Negative direction returns 1
        /// strictly between 0 and 18000 and -1 above 18000. The boundary readings 9000 and 27000
        /// give 0 for Positive, and 0 and 18000 give 0 for Negative.
        /// </summary>
        private float GetHatAxisValue(int hatValue, Rewired.Data.Mapping.AxisDirection direction)
        {
            // A centered (negative) reading gives no deflection.
            if (hatValue < 0)
            {
                return 0;
            }
            if (direction == Rewired.Data.Mapping.AxisDirection.Positive)
            {
                // Example: 31500 returns 1 here, 13500 falls through to -1, and exactly 27000 or
                // 9000 reaches the final 0.
                if (hatValue > 27000)
                {
                    return 1;
                }
                if (hatValue < 9000)
                {
                    return 1;
                }
                if (hatValue < 27000 && hatValue > 9000)
                {
                    return -1;
                }
                return 0;
            }
            else
            {
                // Example: 9000 gives 1 and 27000 gives -1, while 0 and 18000 both end at 0.
                if (hatValue > 0)
                {
                    if (hatValue < 18000)
                    {
                        return 1;
                    }
                }
                if (hatValue > 18000)
                {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Reads a custom-calculation source as a button. The method returns true only when the
        /// source can be read, and value holds the button state only in that case. On every failure
        /// value stays false, and the caller adds no input.
        /// </summary>
        private bool TryGetSourceButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttonValues, out bool value)
        {
            {
                value = false;
                // Only a sourceType of 0 is read as a button here; any other value fails.
                if (sourceData.sourceType != 0)
                {
                    return false;
                }
                int sourceButton = sourceData.sourceButton;
                if (sourceButton < 0 || sourceButton >= this.ButtonCount)
                {
                    return false;
                }
                // Buttons must be within the device's count and below 128, matching the limits the
                // element readers use.
                if (sourceButton < 128)
                {
                    value = buttonValues[sourceButton];
                    return true;
                }
                return false;
            }
        }
    }
}
