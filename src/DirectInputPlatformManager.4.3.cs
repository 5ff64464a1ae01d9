/*
 * Turns one DirectInput joystick's current state into mapped element values. ReadAxisSource yields
 * a float and ReadButtonSource a bool for one hardware map element, and each branches on the
 * element's source type. Both take button states as a bool array and hat readings as an int array,
 * both supplied by the caller. Raw axes are read on demand through ReadRawAxis from
 * elementMap.ActiveState and scaled by ToAxisValue. An out-of-range index, a missing calculation
 * or an unhandled source type yields 0 or false rather than an exception.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using UnityEngine;
using UnityObject = UnityEngine.Object;
using Version = System.Version;
using Player = Rewired.Player;

#pragma warning disable 0219

internal partial class DirectInputPlatformManager : PlatformInputManager, IInputStateSink {
    // Joysticks
    private partial class JoystickEntry : IInputManagerJoystick, IInputManagerJoystickPublic {
        #region Private Methods

        /// <summary>
        /// Returns the mapped axis value for element a. Here b holds pressed states indexed by
        /// button and o holds the raw hat reading indexed by hat. Every path that cannot produce a
        /// value returns 0.
        /// </summary>
        private float ReadAxisSource(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, bool[] b, int[] o)
        {
            if (a.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // Axis sources are 1-based: 0 or a negative value means no axis. The value is cast
                // straight to DirectInputAxis, so only indices 1 to 32 are read.
                if (a.sourceAxis <= 0) return 0f;
                if (a.sourceAxis > 32) return 0f; // out of range
                return ReadRawAxis((DirectInputAxis)a.sourceAxis);
            } else if (a.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // A button index must be below both the device's ButtonCount and 128. An unpressed
                // button falls through to the final return of 0.
                var s = a.sourceButton;
                if (s < 0) return 0f;
                if (s >= ButtonCount) return 0f;
                if (s >= 128) return 0f;
                // A pressed button gives a full deflection, +1 for a positive contribution and -1
                // otherwise, so a button can drive one side of an axis.
                if (b[s]) return a.buttonAxisContribution == Pole.Positive ? 1f : -1f;
            } else if (a.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                var w = a.sourceHat;
                if (w < 0) return 0f;
                if (w >= HatCount) return 0f;
                // Only four hats are read, whatever HatCount reports.
                if (w >= 4) return 0f;
                var hatValue = o[w];
                // A negative hat reading is treated as centered and gives 0.
                if (hatValue < 0) return 0f;

                float h; // hat
                // Any direction other than Vertical reads the horizontal component.
                if (a.sourceHatDirection == AxisDirection.Vertical)
                    h = GetHatAxisValue(hatValue, AxisDirection.Vertical);
                else
                    h = GetHatAxisValue(hatValue, AxisDirection.Horizontal);

                // Range filtering happens before inversion, so an inverted Positive range can only
                // return 0 or negatives. For example, an h of 1 passes the Positive check and is
                // returned as -1.
                if (a.sourceHatRange == AxisRange.Positive)
                { // Positive should be 0 and above
                    if (h < 0f) return 0f;
                } else if (a.sourceHatRange != AxisRange.Full)
                { // Negative should be 0 and below
                    if (h > 0f) return 0f;
                }
                if (a.invert) h *= -1f;
                return h;
            }
            else if (a.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation)
            {
                // The element is cast to the concrete Element type to reach its calculation and
                // source data. The calculation must declare a float result, or 0 is returned
                // without processing.
                var c = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculation;
                if (c == null) return 0f;
                if (c.ResultType != TypeWrapper.DataType.Float) return 0f;
                var x = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculationSourceData;
                if (x != null)
                {
                    // Only Axis-typed entries whose value is obtained are fed to the calculation,
                    // in source-data order. Null entries, failed reads and any other source type
                    // are skipped.
                    for (var i = 0; i < x.Length; i++)
                    {
                        if (x[i] == null) continue;
                        float ff;
                        switch ((HardwareElementSourceTypeWithHat)x[i].sourceType)
                        {
                            case HardwareElementSourceTypeWithHat.Axis:
                                if (TryGetCustomAxisValue(x[i], out ff)) c.AddData(ff);
                                break;
                        }
                    }
                    // Process only runs when the source data array is non-null; otherwise the
                    // method falls through to 0.
                    var xx = c.Process();
                    if (xx)
                    {
                        // Process can succeed with a non-float result, which still yields 0.
                        if (c.Result.type == TypeWrapper.DataType.Float)
                            return (float)c.Result;
                        return 0f;
                    }
                }
            }
            return 0f;
        }

        /// <summary>
        /// Maps a DirectInputAxis to the matching field of elementMap.ActiveState and scales it
        /// with ToAxisValue. Slider variants read index 0 or 1 of their array, and a value with no
        /// case returns 0.
        /// </summary>
        private float ReadRawAxis(DirectInputAxis a)
        {
            float v = 0f;

            switch (a)
            {
                case DirectInputAxis.X:
                    v = ToAxisValue(elementMap.ActiveState.lX);
                    break;
                case DirectInputAxis.Y:
                    v = ToAxisValue(elementMap.ActiveState.lY);
                    break;
                case DirectInputAxis.Z:
                    v = ToAxisValue(elementMap.ActiveState.lZ);
                    break;
                case DirectInputAxis.RX:
                    v = ToAxisValue(elementMap.ActiveState.lRx);
                    break;
                case DirectInputAxis.RY:
                    v = ToAxisValue(elementMap.ActiveState.lRy);
                    break;
                case DirectInputAxis.RZ:
                    v = ToAxisValue(elementMap.ActiveState.lRz);
                    break;
                case DirectInputAxis.Slider0:
                    v = ToAxisValue(elementMap.ActiveState.rglSlider[0]);
                    break;
                case DirectInputAxis.Slider1:
                    v = ToAxisValue(elementMap.ActiveState.rglSlider[1]);
                    break;
                case DirectInputAxis.VX:
                    v = ToAxisValue(elementMap.ActiveState.lVX);
                    break;
                case DirectInputAxis.VY:
                    v = ToAxisValue(elementMap.ActiveState.lVY);
                    break;
                case DirectInputAxis.VZ:
                    v = ToAxisValue(elementMap.ActiveState.lVZ);
                    break;
                case DirectInputAxis.VRX:
                    v = ToAxisValue(elementMap.ActiveState.lVRx);
                    break;
                case DirectInputAxis.VRY:
                    v = ToAxisValue(elementMap.ActiveState.lVRy);
                    break;
                case DirectInputAxis.VRZ:
                    v = ToAxisValue(elementMap.ActiveState.lVRz);
                    break;
                case DirectInputAxis.VSlider0:
                    v = ToAxisValue(elementMap.ActiveState.rglVSlider[0]);
                    break;
                case DirectInputAxis.VSlider1:
                    v = ToAxisValue(elementMap.ActiveState.rglVSlider[1]);
                    break;
                case DirectInputAxis.AX:
                    v = ToAxisValue(elementMap.ActiveState.lAX);
                    break;
                case DirectInputAxis.AY:
                    v = ToAxisValue(elementMap.ActiveState.lAY);
                    break;
                case DirectInputAxis.AZ:
                    v = ToAxisValue(elementMap.ActiveState.lAZ);
                    break;
                case DirectInputAxis.ARX:
                    v = ToAxisValue(elementMap.ActiveState.lARx);
                    break;
                case DirectInputAxis.ARY:
                    v = ToAxisValue(elementMap.ActiveState.lARy);
                    break;
                case DirectInputAxis.ARZ:
                    v = ToAxisValue(elementMap.ActiveState.lARz);
                    break;
                case DirectInputAxis.ASlider0:
                    v = ToAxisValue(elementMap.ActiveState.rglASlider[0]);
                    break;
                case DirectInputAxis.ASlider1:
                    v = ToAxisValue(elementMap.ActiveState.rglASlider[1]);
                    break;
                case DirectInputAxis.FX:
                    v = ToAxisValue(elementMap.ActiveState.lFX);
                    break;
                case DirectInputAxis.FY:
                    v = ToAxisValue(elementMap.ActiveState.lFY);
                    break;
                case DirectInputAxis.FZ:
                    v = ToAxisValue(elementMap.ActiveState.lFZ);
                    break;
                case DirectInputAxis.FRX:
                    v = ToAxisValue(elementMap.ActiveState.lFRx);
                    break;
                case DirectInputAxis.FRY:
                    v = ToAxisValue(elementMap.ActiveState.lFRy);
                    break;
                case DirectInputAxis.FRZ:
                    v = ToAxisValue(elementMap.ActiveState.lFRz);
                    break;
                case DirectInputAxis.FSlider0:
                    v = ToAxisValue(elementMap.ActiveState.rglFSlider[0]);
                    break;
                case DirectInputAxis.FSlider1:
                    v = ToAxisValue(elementMap.ActiveState.rglFSlider[1]);
                    break;
            }

            return v;
        }

        /// <summary>
        /// Returns whether element a counts as pressed in the current state, using the same b and o
        /// conventions as ReadAxisSource.
        /// </summary>
        private bool ReadButtonSource(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base a, bool[] b, int[] o)
        {
            if (a.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // The ignore list is checked before everything else, so one pressed ignored button
                // blocks even a fully held combination.
                if (a.ignoreIfButtonsActive)
                { // A button is to be ignored if any of these buttons are pressed
                    for (var r = 0; r < a.ignoreIfButtonsActiveButtons.Length; r++)
                    {
                        if (b[a.ignoreIfButtonsActiveButtons[r]]) return false; // an ignored button is active
                    }
                }
                // In combination mode sourceButton is not consulted. For example, required buttons
                // {2, 5} return true only while both b[2] and b[5] are set, and an empty list
                // always returns false.
                if (a.requireMultipleButtons)
                { // all required buttons must be down
                    for (var q = 0; q < a.requiredButtons.Length; q++)
                    {
                        if (!b[a.requiredButtons[q]]) return false; // a required button isn't active
                    }
                    return a.requiredButtons.Length > 0;
                }
                // Single-button path with the same bounds as in ReadAxisSource: negative, at or
                // above ButtonCount, or at or above 128 all read as not pressed.
                var s = a.sourceButton;
                if (s < 0) return false;
                if (s >= ButtonCount) return false; // index out of range
                if (s >= 128) return false;
                return b[s];
            } else if (a.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // Same 1-based axis index range as in ReadAxisSource.
                if (a.sourceAxis <= 0) return false;
                if (a.sourceAxis > 32) return false;
                // The dead zone test is inclusive. With axisDeadZone 0.2, a reading of exactly 0.2
                // is off and 0.21 is on, and even a zero dead zone rejects a reading of 0.
                var v = ReadRawAxis((DirectInputAxis)a.sourceAxis);

                // check for axis dead zone
                if (Mathf.Abs(v) <= a.axisDeadZone) return false; // within dead zone so not active

                // Axis is not within dead zone
                if (a.sourceAxisPole == Pole.Positive)
                {
                    // A Positive pole rejects negative readings. Any other pole value takes the
                    // else branch, which rejects positive ones.
                    if (v < 0f) return false;
                } else {
                    if (v > 0f) return false;
                }
                return true;
            } else if (a.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                var w = a.sourceHat;
                if (w < 0) return false;
                if (w >= HatCount) return false;
                if (w >= 4) return false;
                // Hat directions map to positions 0 to 7 clockwise from Up, with cardinals on even
                // numbers and diagonals on odd ones. HatMatches compares the hat reading with that
                // position according to sourceHatType.
                switch (a.sourceHatDirection)
                {
                    case HatDirection.Up:
                        return HatMatches(o[w], 0, a.sourceHatType);
                    case HatDirection.Right:
                        return HatMatches(o[w], 2, a.sourceHatType);
                    case HatDirection.Down:
                        return HatMatches(o[w], 4, a.sourceHatType);
                    case HatDirection.Left:
                        return HatMatches(o[w], 6, a.sourceHatType);
                    case HatDirection.UpRight:
                        return HatMatches(o[w], 1, a.sourceHatType);
                    case HatDirection.DownRight:
                        return HatMatches(o[w], 3, a.sourceHatType);
                    case HatDirection.DownLeft:
                        return HatMatches(o[w], 5, a.sourceHatType);
                    case HatDirection.UpLeft:
                        return HatMatches(o[w], 7, a.sourceHatType);
                    default:
                        return false;
                }
            } else if (a.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation)
            { // Custom Calculation
                // Same checks as the axis version: a missing calculation or a non-float result
                // type returns false before any data is fed.
                var c = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculation;
                if (c == null) return false;
                if (c.ResultType != TypeWrapper.DataType.Float) return false;
                var x = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculationSourceData;
                if (x != null)
                {
                    for (var i = 0; i < x.Length; i++)
                    {
                        if (x[i] == null) continue;
                        float ff;
                        bool be;
                        switch ((HardwareElementSourceTypeWithHat)x[i].sourceType)
                        {
                            case HardwareElementSourceTypeWithHat.Button:
                                // Button inputs contribute 1 when pressed and 0 when not.
                                if (TryGetCustomButtonValue(x[i], b, out be)) c.AddData(be == true ? 1f : 0f);
                                break;
                            case HardwareElementSourceTypeWithHat.Axis:
                                // Axis inputs are reduced to 1 for any nonzero value, so a slight
                                // deflection counts the same as a full one.
                                if (TryGetCustomAxisValue(x[i], out ff)) c.AddData(ff != 0f ? 1f : 0f);
                                break;
                        }
                    }
                    bool ad;
                    ad = c.Process();
                    if (ad)
                    {
                        // Pressed means any nonzero float result. A failed Process, a non-float
                        // result or a null source data array all give false.
                        if (c.Result.type == TypeWrapper.DataType.Float)
                            return (float)c.Result != 0f;
                    }
                    return false;
                }
            }
            return false;
        }

        #region Utilities

        /// <summary>
        /// Scales a raw integer by 65535, keeps its sign and clamps the result to -1..1. For
        /// example, 32768 gives about 0.5, and 70000 gives about 1.07, which is clamped to 1.
        /// </summary>
        private float ToAxisValue(int a)
        {

            // Zero returns early, so the scaling below only runs for nonzero input.
            if (a == 0) return 0f;

            var result = MathTools.Clamp(MathTools.Abs(a) / 65535f * MathTools.Sign(a), -1f, 1f);
            return result;
        }

        #endregion

#endregion
    }
}
