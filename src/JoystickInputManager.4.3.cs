/*
 * Turns one joystick's raw state into the values of its mapped elements. The inputs are the
 * current input-buffer row for axes, a pressed-flag array b for buttons and an angle array o for
 * hats. ReadAxisValue and IsButtonActive branch on each element's source type (axis, button, hat
 * or custom calculation). Axis sources are read through ReadDirectInputAxis. Hat sources go
 * through HatAngleToAxis or IsHatDirectionPressed. Custom calculations are fed values from
 * TryCalculateCustomAxis and TryReadButtonSource before Process runs. Hat angles are in hundredths
 * of a degree with a full turn of 36000, and a negative angle is read as no direction.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
    private partial class JoystickController : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Returns one mapped axis value, choosing the read path by source type. An unknown source
        /// type, a rejected source index or a failed calculation gives 0.
        /// </summary>
        private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, bool[] b, int[] o)
        {
            if (a.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // Only axis ids 1 through 32 are accepted. This matches the 32 cases in
                // ReadDirectInputAxis, and the id is cast straight to DirectInputAxis.
                if (a.sourceAxis <= 0 || a.sourceAxis > 32)
                {
                    return 0f;
                }
                return ReadDirectInputAxis((DirectInputAxis)a.sourceAxis);
            }
            if (a.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                int button = a.sourceButton;
                // The index must be under the device's button count and also under a fixed cap of
                // 128. For example, index 130 on a 200-button device still reads 0.
                if (button < 0 || button >= ButtonCount2)
                {
                    return 0f;
                }
                if (button >= 128)
                {
                    return 0f;
                }
                if (!b[button])
                {
                    return 0f;
                }
                // A pressed button drives the axis fully to one pole: +1 when the contribution is
                // Positive, otherwise -1. A released button gives 0.
                return a.buttonAxisContribution == Pole.Positive ? 1f : -1f;
            }
            if (a.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int hat = a.sourceHat;
                // Only the first four hats can be read, whatever HardwareHatCount says.
                if (hat < 0 || hat >= HardwareHatCount || hat >= 4)
                {
                    return 0f;
                }
                int angle = o[hat];
                if (angle < 0)
                {
                    return 0f;
                }
                float x;
                // x is -1, 0 or +1 along the chosen direction.
                if (a.sourceHatDirection == AxisDirection.Horizontal)
                {
                    x = HatAngleToAxis(angle, AxisDirection.Horizontal);
                }
                else
                {
                    x = HatAngleToAxis(angle, AxisDirection.Vertical);
                }
                // Positive range keeps only x >= 0, Full keeps every value, and any other range
                // keeps only x <= 0. For example, a hat at 18000 read vertically gives -1, which a
                // Positive range turns into 0. Inversion happens after this filter, so a
                // negative-range -1 with invert set returns +1.
                if (a.sourceHatRange == AxisRange.Positive)
                {
                    if (x < 0f)
                    {
                        return 0f;
                    }
                }
                else if (a.sourceHatRange != AxisRange.Full)
                {
                    if (x > 0f)
                    {
                        return 0f;
                    }
                }
                if (a.invert)
                {
                    x *= -1f;
                }
                return x;
            }
            if (a.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation)
            {
                // The calculation must promise a Float result before any data is added.
                CustomCalculation calculation = a.customCalculation;
                if (calculation == null)
                {
                    return 0f;
                }
                if (calculation.ResultType != TypeWrapper.DataType.Float)
                {
                    return 0f;
                }
                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sources = a.customCalculationSourceData;
                if (sources == null)
                {
                    return 0f;
                }
                // Only axis-type sources feed the calculation here; button and hat entries are
                // skipped, unlike in IsButtonActive. If a source's TryCalculateCustomAxis fails,
                // that source is dropped, so the calculation sees fewer inputs.
                for (int i = 0; i < sources.Length; i++)
                {
                    if (sources[i] == null)
                    {
                        continue;
                    }
                    if ((HardwareElementSourceTypeWithHat)sources[i].sourceType != HardwareElementSourceTypeWithHat.Axis)
                    {
                        continue;
                    }
                    float value;
                    if (!TryCalculateCustomAxis(sources[i], out value))
                    {
                        continue;
                    }
                    calculation.AddData(value);
                }
                // The result is used only when Process succeeds and the result is still typed
                // Float; it is then converted through the TypeWrapper cast.
                if (!calculation.Process())
                {
                    return 0f;
                }
                if (calculation.Result.type != TypeWrapper.DataType.Float)
                {
                    return 0f;
                }
                return (float)calculation.Result;
            }
            return 0f;
        }

        /// <summary>
        /// Picks one field of the current InputBuffer.RowStore row for an axis id. The ids come in
        /// four groups of six axes plus two sliders (32 cases), and each group reads its own set of
        /// fields. Any other id reads 0.
        /// </summary>
        private float ReadDirectInputAxis(DirectInputAxis a)
        {
            switch (a)
            {
                case DirectInputAxis.lX:
                    return InputBuffer.RowStore.PrimaryX;
                case DirectInputAxis.lY:
                    return InputBuffer.RowStore.PrimaryY;
                case DirectInputAxis.lZ:
                    return InputBuffer.RowStore.PrimaryZ;
                case DirectInputAxis.lRx:
                    return InputBuffer.RowStore.SecondaryX;
                case DirectInputAxis.lRy:
                    return InputBuffer.RowStore.SecondaryY;
                case DirectInputAxis.lRz:
                    return InputBuffer.RowStore.SecondaryZ;
                case DirectInputAxis.rglSlider0:
                    return InputBuffer.RowStore.Axes[0];
                case DirectInputAxis.rglSlider1:
                    return InputBuffer.RowStore.Axes[1];
                case DirectInputAxis.lVX:
                    return InputBuffer.RowStore.TouchX;
                case DirectInputAxis.lVY:
                    return InputBuffer.RowStore.TouchY;
                case DirectInputAxis.lVZ:
                    return InputBuffer.RowStore.TiltX;
                case DirectInputAxis.lVRx:
                    return InputBuffer.RowStore.TiltY;
                case DirectInputAxis.lVRy:
                    return InputBuffer.RowStore.TiltZ;
                case DirectInputAxis.lVRz:
                    return InputBuffer.RowStore.GyroPitch;
                case DirectInputAxis.rglVSlider0:
                    return InputBuffer.RowStore.StickAxes[0];
                case DirectInputAxis.rglVSlider1:
                    return InputBuffer.RowStore.StickAxes[1];
                case DirectInputAxis.lAX:
                    return InputBuffer.RowStore.Extra1;
                case DirectInputAxis.lAY:
                    return InputBuffer.RowStore.Extra2;
                case DirectInputAxis.lAZ:
                    return InputBuffer.RowStore.Extra3;
                case DirectInputAxis.lARx:
                    return InputBuffer.RowStore.Extra4;
                case DirectInputAxis.lARy:
                    return InputBuffer.RowStore.GyroX;
                case DirectInputAxis.lARz:
                    return InputBuffer.RowStore.GyroY;
                case DirectInputAxis.rglASlider0:
                    return InputBuffer.RowStore.AnalogAxes[0];
                case DirectInputAxis.rglASlider1:
                    return InputBuffer.RowStore.AnalogAxes[1];
                case DirectInputAxis.lFX:
                    return InputBuffer.RowStore.AccelX;
                case DirectInputAxis.lFY:
                    return InputBuffer.RowStore.AccelY;
                case DirectInputAxis.lFZ:
                    return InputBuffer.RowStore.AccelZ;
                case DirectInputAxis.lFRx:
                    return InputBuffer.RowStore.MagnetX;
                case DirectInputAxis.lFRy:
                    return InputBuffer.RowStore.MagnetY;
                case DirectInputAxis.lFRz:
                    return InputBuffer.RowStore.MagnetZ;
                case DirectInputAxis.rglFSlider0:
                    return InputBuffer.RowStore.TouchAxes[0];
                case DirectInputAxis.rglFSlider1:
                    return InputBuffer.RowStore.TouchAxes[1];
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Decides whether a mapped button element counts as pressed, branching by source type. An
        /// unknown source type gives false.
        /// </summary>
        private bool IsButtonActive(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base a, bool[] b, int[] o)
        {
            if (a.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // The suppression list is checked first. If any listed button is down, the element
                // reads released even when its own source is pressed.
                if (a.ignoreIfButtonsActive)
                {
                    for (int i = 0; i < a.ignoreIfButtonsActiveButtons.Length; i++)
                    {
                        if (b[a.ignoreIfButtonsActiveButtons[i]])
                        {
                            return false;
                        }
                    }
                }
                // When a chord is required, sourceButton is ignored and every listed button must
                // be down. For example, with {2,5}, both down gives true and 5 up gives false. An
                // empty list returns false because anyPressed stays false.
                if (a.requireMultipleButtons)
                {
                    bool anyPressed = false;
                    for (int i = 0; i < a.requiredButtons.Length; i++)
                    {
                        if (!b[a.requiredButtons[i]])
                        {
                            return false;
                        }
                        anyPressed = true;
                    }
                    return anyPressed;
                }
                int button = a.sourceButton;
                if (button < 0 || button >= ButtonCount2)
                {
                    return false;
                }
                if (button >= 128)
                {
                    return false;
                }
                return b[button];
            }
            if (a.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                if (a.sourceAxis <= 0 || a.sourceAxis > 32)
                {
                    return false;
                }
                float value = ReadDirectInputAxis((DirectInputAxis)a.sourceAxis);
                // An axis counts as a button only when its magnitude strictly exceeds the dead
                // zone and its sign matches the pole. For example, with dead zone 0.2 and pole
                // Negative: -0.5 gives true, -0.2 gives false (equal to the zone) and 0.5 gives
                // false.
                if (MathTools.Abs(value) <= a.axisDeadZone)
                {
                    return false;
                }
                if (a.sourceAxisPole == Pole.Positive)
                {
                    if (value < 0f)
                    {
                        return false;
                    }
                }
                else if (value > 0f)
                {
                    return false;
                }
                return true;
            }
            if (a.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int hat = a.sourceHat;
                // Same four-hat cap as in ReadAxisValue.
                if (hat < 0 || hat >= HardwareHatCount || hat >= 4)
                {
                    return false;
                }
                // Directions map to indexes 0 to 7, clockwise from Up, which IsHatDirectionPressed
                // multiplies by 4500 to get the target angle.
                switch (a.sourceHatDirection)
                {
                    case HatDirection.Up:
                        return IsHatDirectionPressed(o[hat], 0, a.sourceHatType);
                    case HatDirection.UpRight:
                        return IsHatDirectionPressed(o[hat], 1, a.sourceHatType);
                    case HatDirection.Right:
                        return IsHatDirectionPressed(o[hat], 2, a.sourceHatType);
                    case HatDirection.DownRight:
                        return IsHatDirectionPressed(o[hat], 3, a.sourceHatType);
                    case HatDirection.Down:
                        return IsHatDirectionPressed(o[hat], 4, a.sourceHatType);
                    case HatDirection.DownLeft:
                        return IsHatDirectionPressed(o[hat], 5, a.sourceHatType);
                    case HatDirection.Left:
                        return IsHatDirectionPressed(o[hat], 6, a.sourceHatType);
                    case HatDirection.UpLeft:
                        return IsHatDirectionPressed(o[hat], 7, a.sourceHatType);
                    default:
                        return false;
                }
            }
            if (a.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation)
            {
                CustomCalculation calculation = a.customCalculation;
                if (calculation == null)
                {
                    return false;
                }
                if (calculation.ResultType != TypeWrapper.DataType.Float)
                {
                    return false;
                }
                HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] sources = a.customCalculationSourceData;
                if (sources == null)
                {
                    return false;
                }
                // Buttons add 1 or 0, and axes add 1 when non-zero. The element is pressed when
                // the float result is non-zero.
                for (int i = 0; i < sources.Length; i++)
                {
                    if (sources[i] == null)
                    {
                        continue;
                    }
                    HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)sources[i].sourceType;
                    switch (sourceType)
                    {
                        case HardwareElementSourceTypeWithHat.Button:
                            bool pressed;
                            if (TryReadButtonSource(sources[i], b, out pressed))
                            {
                                calculation.AddData(pressed ? 1f : 0f);
                            }
                            break;
                        case HardwareElementSourceTypeWithHat.Axis:
                            float value;
                            if (TryCalculateCustomAxis(sources[i], out value))
                            {
                                calculation.AddData(value != 0f ? 1f : 0f);
                            }
                            break;
                    }
                }
                if (!calculation.Process())
                {
                    return false;
                }
                if (calculation.Result.type != TypeWrapper.DataType.Float)
                {
                    return false;
                }
                return (float)calculation.Result != 0f;
            }
            return false;
        }

        /// <summary>
        /// Here a is the hat angle, b is the direction index 0 to 7 and o is the hat type. An
        /// EightWay hat must report exactly the target angle. Any other type accepts angles
        /// strictly inside target ± 9000. For example, Right (target 9000) on a four-way hat
        /// accepts 4500 and 13500 but rejects 0 and 18000.
        /// </summary>
        private bool IsHatDirectionPressed(int a, int b, HatType o)
        {
            if (a < 0)
            {
                return false;
            }
            // On an unknown controller this helper can veto the direction, and through ref it can
            // change the hat type used below.
            if (hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(b, ref o))
            {
                return false;
            }
            int target = 4500 * b;
            if (o == HatType.EightWay && a != target)
            {
                return false;
            }
            int wrapAngle;
            int tolerance;
            if (o == HatType.EightWay)
            {
                wrapAngle = 31500;
                tolerance = 4500;
            }
            else
            {
                wrapAngle = 27000;
                tolerance = 9000;
            }
            // The wrap applies to Up only. Angles past wrapAngle are shifted back a full turn, so
            // 31500 becomes -4500, which lies within Up's four-way window of (-9000, 9000).
            if (b == 0 && a > wrapAngle)
            {
                a -= 36000;
            }
            // Both bounds are exclusive, so a four-way hat at exactly 9000 is not Up, and neither
            // is one at exactly 27000.
            if (a >= target + tolerance)
            {
                return false;
            }
            if (a <= target - tolerance)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Vertical gives +1 for angles below 9000 or above 27000, -1 strictly between them, and 0
        /// at exactly 9000 or 27000. Horizontal gives +1 strictly between 0 and 18000, -1 above
        /// 18000, and 0 at exactly 0 or 18000. For example, 4500 gives +1 on both directions, and
        /// 22500 gives vertical -1 and horizontal -1.
        /// </summary>
        private float HatAngleToAxis(int a, AxisDirection b)
        {
            if (a < 0)
            {
                return 0f;
            }
            if (b == AxisDirection.Vertical)
            {
                if (a > 27000 || a < 9000)
                {
                    return 1f;
                }
                if (a > 9000 && a < 27000)
                {
                    return -1f;
                }
                return 0f;
            }
            if (a > 0 && a < 18000)
            {
                return 1f;
            }
            if (a > 18000)
            {
                return -1f;
            }
            return 0f;
        }

        /// <summary>
        /// Returns true whenever the source is a button with an index under both the button count
        /// and the 128 cap, whether or not it is pressed. o then carries the pressed state. On any
        /// rejection it returns false and o stays false.
        /// </summary>
        private bool TryReadButtonSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData a, bool[] b, out bool o)
        {
            o = false;
            if ((HardwareElementSourceTypeWithHat)a.sourceType != HardwareElementSourceTypeWithHat.Button)
            {
                return false;
            }
            int button = a.sourceButton;
            if (button < 0 || button >= ButtonCount2)
            {
                return false;
            }
            if (button >= 128)
            {
                return false;
            }
            o = b[button];
            return true;
        }
    }
}
