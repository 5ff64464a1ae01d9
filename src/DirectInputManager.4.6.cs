/*
 * Converts one joystick's raw state into the values of mapped hardware elements: a float for axis
 * elements and a pressed flag for button elements. Both entry methods take the caller's
 * button-state array and hat-value array and branch on the element's source type (axis, button,
 * hat or custom calculation). Axis sources are read from the shared State.Snapshot through
 * ReadDirectInputAxis. Hat sources are angle values that are turned into directions or into -1, 0
 * and 1 by the two hat helpers. Custom calculations are fed one value per readable source and then
 * processed, and only a Float result is used.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;

internal partial class DirectInputManager : PlatformInputManager,
    IJoystickInputManager
{
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Returns the axis value of element i, using j as pressed flags indexed by button and k as
        /// hat angles indexed by hat. Every rejected or unreadable source gives 0 rather than an
        /// error.
        /// </summary>
        private float ReadElementAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base i, bool[] j, int[] k)
        {
            float num = 0f;
            bool flag = false;
            float num2 = 0f;
            int num3 = -1;
            float num4 = 0f;
            Rewired.Data.Mapping.CustomCalculation customCalculation = null;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] array = null;
            int num5 = 0;
            // Only axis numbers 1 to 31 are read. Any other number leaves num at 0.
            if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
            {
                if (i.sourceAxis > 0 && i.sourceAxis < 32)
                {
                    num = this.ReadDirectInputAxis((DirectInputAxis)i.sourceAxis);
                }
            }
            else if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
            {
                // The custom branch returns directly and never reaches the shared return at the
                // end. A missing calculation, a non-Float result type or a missing source array
                // each give 0.
                customCalculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculation;
                if (customCalculation == null)
                {
                    return 0f;
                }
                if (customCalculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                {
                    return 0f;
                }
                array = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculationSourceData;
                if (array == null)
                {
                    return 0f;
                }
                // Only sources of axis type are added here, and null entries are skipped. A source
                // that TryCalculateCustomAxis cannot read adds nothing, so the calculation can
                // receive fewer values than there are sources.
                for (num5 = 0; num5 < array.Length; num5++)
                {
                    if (array[num5] != null)
                    {
                        Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)array[num5].sourceType;
                        if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                        {
                            float num6;
                            if (this.TryCalculateCustomAxis(array[num5], out num6))
                            {
                                customCalculation.AddData(num6);
                            }
                        }
                    }
                }
                // The calculation has to succeed and also produce a Float, because the cast on the
                // next line assumes that type.
                if (!customCalculation.Process() || customCalculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                {
                    return 0f;
                }
                return (float)customCalculation.Result;
            }
            else if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
            {
                // The index must be below both ButtonCount and 128 before j is read, so a device
                // that reports more buttons still cannot read past index 127.
                num3 = (int)i.sourceButton;
                if (num3 < 0 || num3 >= this.ButtonCount)
                {
                    return 0f;
                }
                if (num3 >= 128)
                {
                    return 0f;
                }
                flag = j[num3];
                if (flag)
                {
                    // A pressed button gives 1, or -1 when its contribution is Negative. A
                    // released button gives 0.
                    if (i.buttonAxisContribution != Pole.Negative)
                    {
                        num2 = 1f;
                    }
                    else
                    {
                        num2 = -1f;
                    }
                    num = num2;
                }
                else
                {
                    num = 0f;
                }
            }
            else if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
            {
                // Hats are limited to ButtonCount's counterpart HatCount and to indexes 0 to 3 of
                // k.
                num3 = i.sourceHat;
                if (num3 < 0 || num3 >= this.HatCount)
                {
                    return 0f;
                }
                if (num3 >= 4)
                {
                    return 0f;
                }
                int num7 = k[num3];
                // A negative hat value means no direction is held, so the axis rests at 0.
                if (num7 < 0)
                {
                    num = 0f;
                }
                else
                {
                    // Any direction other than Horizontal reads the vertical component.
                    if (i.sourceHatDirection != Rewired.Data.Mapping.AxisDirection.Horizontal)
                    {
                        num4 = this.GetHatAxisValue(num7, Rewired.Data.Mapping.AxisDirection.Vertical);
                        // The range filter checks the raw hat component before any inversion. For
                        // example, a hat at 18000 reads -1 vertically, so a Positive range returns
                        // 0. A full range with invert set returns 1.
                        if (i.sourceHatRange == AxisRange.Positive)
                        {
                            if (num4 < 0f)
                            {
                                return 0f;
                            }
                        }
                        else if (i.sourceHatRange == AxisRange.Negative)
                        {
                            if (num4 > 0f)
                            {
                                return 0f;
                            }
                        }
                    }
                    else
                    {
                        num4 = this.GetHatAxisValue(num7, Rewired.Data.Mapping.AxisDirection.Horizontal);
                        if (i.sourceHatRange == AxisRange.Positive)
                        {
                            if (num4 < 0f)
                            {
                                return 0f;
                            }
                        }
                        else if (i.sourceHatRange == AxisRange.Negative)
                        {
                            if (num4 > 0f)
                            {
                                return 0f;
                            }
                        }
                    }
                    // Inversion applies only to hat sources. Axis and button sources are returned
                    // as read.
                    if (i.invert)
                    {
                        num = num4 * -1f;
                    }
                    else
                    {
                        num = num4;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Maps a DirectInput axis identifier to one stored field of State.Snapshot. Identifiers
        /// that are not listed, including 0, give 0.
        /// </summary>
        private float ReadDirectInputAxis(DirectInputAxis i)
        {
            float result;
            switch (i)
            {
                case DirectInputAxis.X:
                    result = this.State.Snapshot.AxisA;
                    break;
                case DirectInputAxis.Y:
                    result = this.State.Snapshot.AxisB;
                    break;
                case DirectInputAxis.Z:
                    result = this.State.Snapshot.AxisC;
                    break;
                case DirectInputAxis.XRotation:
                    result = this.State.Snapshot.AxisD;
                    break;
                case DirectInputAxis.YRotation:
                    result = this.State.Snapshot.AxisE;
                    break;
                case DirectInputAxis.ZRotation:
                    result = this.State.Snapshot.AxisF;
                    break;
                case DirectInputAxis.Sl0:
                    result = this.State.Snapshot.StickValues[0];
                    break;
                case DirectInputAxis.Sl1:
                    result = this.State.Snapshot.StickValues[1];
                    break;
                case DirectInputAxis.Vx:
                    result = this.State.Snapshot.TriggerLeft;
                    break;
                case DirectInputAxis.Vy:
                    result = this.State.Snapshot.AxisThreeY;
                    break;
                case DirectInputAxis.Vz:
                    result = this.State.Snapshot.AxisFourX;
                    break;
                case DirectInputAxis.Vbrx:
                    result = this.State.Snapshot.AxisFourY;
                    break;
                case DirectInputAxis.Vbry:
                    result = this.State.Snapshot.AxisFiveX;
                    break;
                case DirectInputAxis.Vbrz:
                    result = this.State.Snapshot.AxisFiveY;
                    break;
                case DirectInputAxis.Vsl0:
                    result = this.State.Snapshot.ShoulderAxes[0];
                    break;
                case DirectInputAxis.Vsl1:
                    result = this.State.Snapshot.ShoulderAxes[1];
                    break;
                case DirectInputAxis.Ax:
                    result = this.State.Snapshot.AxisSixX;
                    break;
                case DirectInputAxis.Ay:
                    result = this.State.Snapshot.AxisSixY;
                    break;
                case DirectInputAxis.Az:
                    result = this.State.Snapshot.AxisSixZ;
                    break;
                case DirectInputAxis.Arx:
                    result = this.State.Snapshot.AxisSevenX;
                    break;
                case DirectInputAxis.Ary:
                    result = this.State.Snapshot.AxisSevenY;
                    break;
                case DirectInputAxis.Arz:
                    result = this.State.Snapshot.AxisSevenZ;
                    break;
                case DirectInputAxis.Asl0:
                    result = this.State.Snapshot.BallValues[0];
                    break;
                case DirectInputAxis.Asl1:
                    result = this.State.Snapshot.BallValues[1];
                    break;
                case DirectInputAxis.Fx:
                    result = this.State.Snapshot.AxisEightX;
                    break;
                case DirectInputAxis.Fy:
                    result = this.State.Snapshot.AxisEightY;
                    break;
                case DirectInputAxis.Fz:
                    result = this.State.Snapshot.AxisNineX;
                    break;
                case DirectInputAxis.FRx:
                    result = this.State.Snapshot.AccelX;
                    break;
                case DirectInputAxis.FRy:
                    result = this.State.Snapshot.AccelY;
                    break;
                case DirectInputAxis.FRz:
                    result = this.State.Snapshot.AccelZ;
                    break;
                case DirectInputAxis.FSl0:
                    result = this.State.Snapshot.HatValues[0];
                    break;
                case DirectInputAxis.FSl1:
                    result = this.State.Snapshot.HatValues[1];
                    break;
                default:
                    result = 0f;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Decides whether element i counts as pressed, using j as pressed flags indexed by button
        /// and k as hat angles indexed by hat. Every path that cannot read its source returns
        /// false.
        /// </summary>
        private bool EvaluateButtonPressed(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base i, bool[] j, int[] k)
        {
            if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
            {
                // If any listed blocking button is held, the element is not pressed, whatever its
                // own source shows.
                if (i.ignoreIfButtonsActive)
                {
                    for (int num = 0; num < i.ignoreIfButtonsActiveButtons.Length; num++)
                    {
                        if (j[i.ignoreIfButtonsActiveButtons[num]])
                        {
                            return false;
                        }
                    }
                }
                // When several buttons are required, all of them must be held. An empty list
                // leaves flag2 false, so it returns false instead of true.
                if (i.requireMultipleButtons)
                {
                    bool flag2 = false;
                    for (int j2 = 0; j2 < i.requiredButtons.Length; j2++)
                    {
                        if (!j[i.requiredButtons[j2]])
                        {
                            return false;
                        }
                        flag2 = true;
                    }
                    return flag2;
                }
                // The single-button path uses the same bounds as axis reading. An index of 128 or
                // more skips the lookup and falls through to the final false.
                int num2 = (int)i.sourceButton;
                if (num2 < 0 || num2 >= this.ButtonCount)
                {
                    return false;
                }
                if (num2 < 128)
                {
                    return j[num2];
                }
            }
            else
            {
                if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                {
                    // The upper limit here is 32, one more than the limit in ReadElementAxisValue.
                    if (i.sourceAxis > 0 && i.sourceAxis <= 32)
                    {
                        float num3 = this.ReadDirectInputAxis((DirectInputAxis)i.sourceAxis);
                        // A value within the dead zone never counts as pressed, on either pole.
                        // For example, with a dead zone of 0.2, a value of -0.5 is pressed for the
                        // Negative pole and not pressed for the other pole.
                        if (MathTools.Abs(num3) <= i.axisDeadZone)
                        {
                            return false;
                        }
                        if (i.sourceAxisPole == Pole.Negative)
                        {
                            if (num3 <= 0f)
                            {
                                return true;
                            }
                        }
                        else if (num3 >= 0f)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
                {
                    int num4 = i.sourceHat;
                    if (num4 < 0 || num4 >= this.HatCount)
                    {
                        return false;
                    }
                    // The eight hat directions map to steps 0 (Up) through 7 (UpLeft) clockwise.
                    // IsHatDirectionActive multiplies the step by 4500 to get the target angle.
                    // Any other direction value falls through to false.
                    if (num4 < 4)
                    {
                        switch (i.sourceHatDirection)
                        {
                            case Rewired.Data.Mapping.HatDirection.Up:
                                return this.IsHatDirectionActive(k[num4], 0, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.UpRight:
                                return this.IsHatDirectionActive(k[num4], 1, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.Right:
                                return this.IsHatDirectionActive(k[num4], 2, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.DownRight:
                                return this.IsHatDirectionActive(k[num4], 3, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.Down:
                                return this.IsHatDirectionActive(k[num4], 4, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.DownLeft:
                                return this.IsHatDirectionActive(k[num4], 5, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.Left:
                                return this.IsHatDirectionActive(k[num4], 6, i.sourceHatType);
                            case Rewired.Data.Mapping.HatDirection.UpLeft:
                                return this.IsHatDirectionActive(k[num4], 7, i.sourceHatType);
                        }
                    }
                }
                else if (i.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
                {
                    Rewired.Data.Mapping.CustomCalculation customCalculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculation;
                    if (customCalculation == null)
                    {
                        return false;
                    }
                    if (customCalculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                    {
                        return false;
                    }
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] array = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculationSourceData;
                    if (array == null)
                    {
                        return false;
                    }
                    // Button sources go in as 1 or 0. Axis sources are reduced to 1 when nonzero
                    // and 0 otherwise, so the calculation always sees on/off inputs. Sources that
                    // cannot be read add nothing.
                    for (int num5 = 0; num5 < array.Length; num5++)
                    {
                        if (array[num5] != null)
                        {
                            Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)array[num5].sourceType;
                            if (sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
                            {
                                if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
                                {
                                    float num6;
                                    if (this.TryCalculateCustomAxis(array[num5], out num6))
                                    {
                                        customCalculation.AddData(num6 != 0f ? 1f : 0f);
                                    }
                                }
                            }
                            else
                            {
                                bool flag;
                                if (this.TryGetButtonSource(array[num5], j, out flag))
                                {
                                    customCalculation.AddData(flag ? 1f : 0f);
                                }
                            }
                        }
                    }
                    // Any nonzero Float result means pressed. A failed or non-Float result ends at
                    // the false below.
                    if (customCalculation.Process() && customCalculation.Result.type == Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
                    {
                        return !((float)customCalculation.Result == 0f);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tests hat angle i against direction step j. The angle scale has 36000 as a full turn and
        /// 4500 per step, so step 2 targets 9000.
        /// </summary>
        private bool IsHatDirectionActive(int i, int j, Rewired.Data.Mapping.HatType k)
        {
            int num = 0;
            int num2 = 9000;
            int num3 = 4500;
            // A negative angle is a centered hat, so no direction is active.
            if (i < 0)
            {
                return false;
            }
            // For unknown controllers, InputTools can reject the direction outright. It also
            // receives the hat type by ref, so the type tested below is whatever it leaves in k.
            if (this.hardwareMap.isUnknownController)
            {
                if (!InputTools.HandleForced4WayHatsOnUnknownControllers(j, ref k))
                {
                    return false;
                }
            }
            num = num3 * j;
            // An eight-way hat matches only the exact target angle. For example, 4500 is UpRight
            // and is not also Up or Right.
            if (k == Rewired.Data.Mapping.HatType.EightWay)
            {
                return i == num;
            }
            // Up targets 0, so angles just below a full turn are moved to negative values to fall
            // inside its window. For example, 31500 becomes -4500, which is within -9000 to 9000.
            if (j == 0 && i > 27000)
            {
                i -= 36000;
            }
            // Other hat types accept angles strictly within 9000 of the target. For Right (9000)
            // that means 0 < i < 18000, so diagonals count for both neighbouring directions, but
            // the exact perpendicular angles do not.
            return i > num - num2 && i < num + num2;
        }

        /// <summary>
        /// Splits hat angle i into a -1, 0 or 1 component along direction j. A centered hat
        /// (negative angle) gives 0 on both directions.
        /// </summary>
        private float GetHatAxisValue(int i, Rewired.Data.Mapping.AxisDirection j)
        {
            if (i < 0)
            {
                return 0f;
            }
            if (j == Rewired.Data.Mapping.AxisDirection.Vertical)
            {
                // Vertically, the upper half including straight up (0) gives 1, the lower half
                // gives -1, and exactly 9000 or 27000 gives 0. For example, 4500 gives 1 and 22500
                // gives -1.
                if (i > 27000 || i < 9000)
                {
                    return 1f;
                }
                if (i < 27000 && i > 9000)
                {
                    return -1f;
                }
                return 0f;
            }
            // Horizontally, angles strictly between 0 and 18000 give 1 and angles above 18000 give
            // -1. Exactly 0 and 18000 give 0, so straight up and straight down have no horizontal
            // component.
            if (i > 0 && i < 18000)
            {
                return 1f;
            }
            if (i > 18000)
            {
                return -1f;
            }
            return 0f;
        }

        /// <summary>
        /// Reads one custom-calculation source as a button state from j. It returns true only when
        /// the state was actually read, and k holds that state.
        /// </summary>
        private bool TryGetButtonSource(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData i, bool[] j, out bool k)
        {
            // k is cleared first, so every false return also leaves k false.
            k = false;
            // Only a source whose type value is 0 is read as a button here. Any other type is
            // refused.
            if (i.sourceType != 0)
            {
                return false;
            }
            int num = i.sourceButton;
            // The same bounds apply as for direct button elements: the index must be below
            // ButtonCount and below 128 before j is indexed.
            if (num < 0 || num >= this.ButtonCount)
            {
                return false;
            }
            if (num >= 128)
            {
                return false;
            }
            k = j[num];
            return true;
        }
    }
}
