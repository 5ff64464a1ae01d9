/*
 * Converts one DirectInput joystick's raw state into the mapped axis and button values that this
 * controller entry stores. UpdateAxis and UpdateButton take a hardware-map element and its slot
 * index, evaluate the element, and write the result into axisValues or buttonValues. ReadAxisValue
 * chooses how an axis gets its value from the element's source type: a device axis read from
 * Owner.State through MapDirectInputAxis, a button, a hat direction, or a custom calculation fed
 * with axis readings. The button and hat arrays passed in are shared inputs, and any source that
 * is out of range or unsupported reads as 0.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Interfaces;

// Platform-specific support

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource {

    private partial class ControllerEntry : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Stores the evaluated value for one mapped axis slot and notes whether the slot reads
        /// non-zero.
        /// </summary>
        private void UpdateAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, int index, bool[] buttonValue, int[] hatValue) {
            // If the map lists more axes than the device reports, the update stops with an
            // exception instead of writing past the end of axisValues.
            if (index >= AxisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            axisValues[index] = ReadAxisValue(element, buttonValue, hatValue);
            // The flag latches: once any axis reads non-zero it stays true, and these methods only
            // ever set it and never clear it.
            if (!hasPendingChange && axisValues[index] != 0.0f) hasPendingChange = true;
        }

        /// <summary>
        /// Counterpart of UpdateAxis for button slots, using the same bound check against
        /// ButtonCount and the same latching flag.
        /// </summary>
        private void UpdateButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, int index, bool[] buttonValue, int[] hatValue) {
            if (index >= ButtonCount) {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            buttonValues[index] = EvaluateButtonElement(element, buttonValue, hatValue);
            // Only a pressed button raises the flag, and a released one leaves it unchanged.
            if (!hasPendingChange && buttonValues[index]) hasPendingChange = true;
        }

        /// <summary>
        /// Returns 0 for every case it cannot resolve, so a bad or partial map entry gives a
        /// neutral axis instead of an error.
        /// </summary>
        private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttonValue, int[] hatValue) {
            switch(element.sourceType) {
                case HardwareElementSourceTypeWithHat.Axis: {
                        // Only source axis numbers 1 through 31 are read, and 0 or anything from
                        // 32 upward returns 0.
                        if(element.sourceAxis <= 0 || element.sourceAxis >= 32) return 0.0f;
                        return MapDirectInputAxis((DirectInputAxis)element.sourceAxis);
                    }
                case HardwareElementSourceTypeWithHat.Button: {
                        int buttonIndex = element.sourceButton;
                        // The index must fall within both RawButtonCount and the 128-entry limit
                        // before buttonValue is indexed.
                        if(buttonIndex < 0 || buttonIndex >= RawButtonCount || buttonIndex >= 128) return 0.0f;
                        bool state = buttonValue[buttonIndex];
                        if(!state) return 0.0f;
                        // A pressed button gives a full deflection, so a Positive contribution
                        // yields 1.0 and any other pole yields -1.0, while a released button
                        // yields 0.
                        return element.buttonAxisContribution == Pole.Positive ? 1.0f : -1.0f;
                    }
                case HardwareElementSourceTypeWithHat.Hat: {
                        int hatIndex = element.sourceHat;
                        // The hat index is checked against HatCount and also capped at 4 before
                        // hatValue is read.
                        if(hatIndex < 0 || hatIndex >= HatCount) return 0.0f;
                        if(hatIndex >= 4) return 0.0f;
                        int hatDir = hatValue[hatIndex];
                        // A negative direction value returns 0 without consulting GetHatAxisValue.
                        if(hatDir < 0) return 0.0f;
                        // Any source direction other than Vertical is read as Horizontal.
                        float value = GetHatAxisValue(hatDir, (element.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical ? Rewired.Data.Mapping.AxisDirection.Vertical : Rewired.Data.Mapping.AxisDirection.Horizontal));
                        // When the range is not Full, the half-range keeps only one sign. With a
                        // Positive range a value of -1 becomes 0, and with any other range a value
                        // of +1 becomes 0.
                        if(element.sourceHatRange != AxisRange.Full) {
                            if(element.sourceHatRange == AxisRange.Positive) {
                                if(value < 0.0f) return 0.0f;
                            } else {
                                if(value > 0.0f) return 0.0f;
                            }
                        }
                        // Inversion is applied after the range clipping, so a Positive-range hat
                        // that is inverted returns 0 or negative values.
                        return element.invert ? value * -1.0f : value;
                    }
                // The custom calculation must produce a Float, so its declared result type is
                // checked here and its actual result is checked after processing.
                case HardwareElementSourceTypeWithHat.CustomCalculation: {
                        // get Custom Calculation
                        var customCalc = element.customCalculation;
                        if(customCalc == null) return 0.0f;

                        // Check result type
                        if(customCalc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;

                        // Set source data
                        var data = element.customCalculationSourceData;
                        if(data == null) return 0.0f;
                        // Each non-null source entry is visited, but only Axis-type entries supply
                        // data. An axis is added only when TryGetAxisSourceValue succeeds, and
                        // other source types are skipped.
                        for(int i = 0; i < data.Length; i++) {
                            var sourceData = data[i];
                            if(sourceData == null) continue;
                            switch((HardwareElementSourceTypeWithHat)sourceData.sourceType) {
                                case HardwareElementSourceTypeWithHat.Axis: {
                                        float v;
                                        if(TryGetAxisSourceValue(sourceData, out v)) customCalc.AddData(v);
                                    }
                                    break;
                            }
                        }

                        // Execute calculation
                        bool calcSuccessful = customCalc.Process();
                        // A failed calculation reads as 0 instead of using a partial result.
                        if(!calcSuccessful) return 0.0f;
                        // The declared result type can pass the earlier check while the produced
                        // value is not a Float, so the actual result is checked as well.
                        if(customCalc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;

                        // return result
                        return (float)customCalc.Result;
                    }
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Each axis identifier selects one field of Owner.State, and ConvertRawAxisToFloat turns
        /// that raw value into the axis value. Identifiers with no matching case fall to the
        /// default and read as 0.
        /// </summary>
        private float MapDirectInputAxis(DirectInputAxis componentAxis) {
            switch(componentAxis) {
                case DirectInputAxis.X:
                    return ConvertRawAxisToFloat(Owner.State.lX); // xAxis
                case DirectInputAxis.Y:
                    return ConvertRawAxisToFloat(Owner.State.lY); // yAxis
                case DirectInputAxis.Z:
                    return ConvertRawAxisToFloat(Owner.State.lZ); // zAxis
                case DirectInputAxis.RotationX:
                    return ConvertRawAxisToFloat(Owner.State.lRx); // rxAxis
                case DirectInputAxis.RotationY:
                    return ConvertRawAxisToFloat(Owner.State.lRy); // ryAxis
                case DirectInputAxis.RotationZ:
                    return ConvertRawAxisToFloat(Owner.State.lRz); // rzAxis
                // Each slider group is stored as an array, so Slider0 and Slider1 read indices 0
                // and 1. The velocity, acceleration and force slider groups follow the same
                // pattern.
                case DirectInputAxis.Slider0:
                    return ConvertRawAxisToFloat(Owner.State.rglSlider[0]); // sliderAxis0
                case DirectInputAxis.Slider1:
                    return ConvertRawAxisToFloat(Owner.State.rglSlider[1]);
                case DirectInputAxis.AxisVelocityX:
                    return ConvertRawAxisToFloat(Owner.State.lVX);
                case DirectInputAxis.AxisVelocityY:
                    return ConvertRawAxisToFloat(Owner.State.lVY);
                case DirectInputAxis.AxisVelocityZ:
                    return ConvertRawAxisToFloat(Owner.State.lVZ);
                case DirectInputAxis.AxisAngularVelocityX:
                    return ConvertRawAxisToFloat(Owner.State.lVRx);
                case DirectInputAxis.AxisAngularVelocityY:
                    return ConvertRawAxisToFloat(Owner.State.lVRy);
                case DirectInputAxis.AxisAngularVelocityZ:
                    return ConvertRawAxisToFloat(Owner.State.lVRz);
                case DirectInputAxis.VelocitySlider0:
                    return ConvertRawAxisToFloat(Owner.State.rglVSlider[0]);
                case DirectInputAxis.VelocitySlider1:
                    return ConvertRawAxisToFloat(Owner.State.rglVSlider[1]);
                case DirectInputAxis.AxisAccelerationX:
                    return ConvertRawAxisToFloat(Owner.State.lAX);
                case DirectInputAxis.AxisAccelerationY:
                    return ConvertRawAxisToFloat(Owner.State.lAY);
                case DirectInputAxis.AxisAccelerationZ:
                    return ConvertRawAxisToFloat(Owner.State.lAZ);
                case DirectInputAxis.AxisAngularAccelerationX:
                    return ConvertRawAxisToFloat(Owner.State.lARx);
                case DirectInputAxis.AxisAngularAccelerationY:
                    return ConvertRawAxisToFloat(Owner.State.lARy);
                case DirectInputAxis.AxisAngularAccelerationZ:
                    return ConvertRawAxisToFloat(Owner.State.lARz);
                case DirectInputAxis.AccelerationSlider0:
                    return ConvertRawAxisToFloat(Owner.State.rglASlider[0]);
                case DirectInputAxis.AccelerationSlider1:
                    return ConvertRawAxisToFloat(Owner.State.rglASlider[1]);
                case DirectInputAxis.ForceX:
                    return ConvertRawAxisToFloat(Owner.State.lFX);
                case DirectInputAxis.ForceY:
                    return ConvertRawAxisToFloat(Owner.State.lFY);
                case DirectInputAxis.ForceZ:
                    return ConvertRawAxisToFloat(Owner.State.lFZ);
                case DirectInputAxis.TorqueX:
                    return ConvertRawAxisToFloat(Owner.State.lFRx);
                case DirectInputAxis.TorqueY:
                    return ConvertRawAxisToFloat(Owner.State.lFRy);
                case DirectInputAxis.TorqueZ:
                    return ConvertRawAxisToFloat(Owner.State.lFRz);
                case DirectInputAxis.ForceSlider0:
                    return ConvertRawAxisToFloat(Owner.State.rglFSlider[0]);
                case DirectInputAxis.ForceSlider1:
                    return ConvertRawAxisToFloat(Owner.State.rglFSlider[1]);
                // Any identifier without a mapping here is treated as a neutral axis.
                default: return 0.0f;
            }
        }
    }
}
