/*
 * Turns one joystick report into mapped element values. ReadButton stores each mapped button's
 * state in ButtonValues and sets hasInput once any button is down. ReadAxis returns a float for a
 * mapped axis element, taking it from one of four sources named by the hardware map entry: a raw
 * report axis read through ReadDirectInputAxis, a button, a hat, or a custom calculation fed from
 * other axes. Button and hat sources come from the tmpButtonValues and tmpHatValues arrays handed
 * in by the caller, so those arrays must hold the current report's states when either method runs.
 * In ReadAxis, every out-of-range or unusable source yields 0 rather than an error; ReadButton
 * instead throws on an element index past ButtonCount.
 */
using UnityEngine;
using System;

using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Interfaces;

internal partial class BufferedPlatformInput : Rewired.PlatformInputManager, IToggleable {
	
	private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

		private void ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base hardwareElement, int elementIndex, bool[] tmpButtonValues, int[] tmpHatValues) {
			// A map element past the device's button count means the map and the controller
			// disagree, so this throws instead of writing past ButtonValues.
			if(elementIndex >= ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
			ButtonValues[elementIndex] = IsButtonSourceActive(hardwareElement, tmpButtonValues, tmpHatValues);
			// This only ever sets hasInput to true, so a released button leaves the flag as it
			// was.
			if(!hasInput && ButtonValues[elementIndex]) {
				hasInput = true;
			}
		}
		
		/// <summary>
		/// Picks the read path by sourceType; a sourceType matching none of the four branches
		/// returns 0.
		/// </summary>
		private float ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base hardwareElement, bool[] tmpButtonValues, int[] tmpHatValues) {
			// Map the value appropriately
			if(hardwareElement.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) { // source is axis
				// Only source axis values 1 through 31 are read; anything else, including 0, gives
				// 0.
				if(hardwareElement.sourceAxis > 0 && hardwareElement.sourceAxis < 32) { // axis in range
					// read raw input value
					float value = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)hardwareElement.sourceAxis);

					return value;
				}
				return 0.0f;
			} else if(hardwareElement.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) { // source is button
				// read button data
				int index = hardwareElement.sourceButton;
				// The index must be below both ButtonStateLimit and 128 before tmpButtonValues is
				// read.
				if(index >= 0 && index < ButtonStateLimit && index < 128) {
					bool buttonState = tmpButtonValues[index];
					if(!buttonState) return 0.0f;
					float newValue;
					// A held button drives the axis fully: +1 for a Positive contribution and -1
					// for any other pole. A released button gives 0.
					if(hardwareElement.buttonAxisContribution == Rewired.Pole.Positive) {
						newValue = 1.0f;
					} else {
						newValue = -1.0f;
					}

					return newValue;
				}
				return 0.0f;
			} else if(hardwareElement.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) { // source is hat
				// read raw input value
				int sourceHat = hardwareElement.sourceHat;
				if(sourceHat >= 0 && sourceHat < HardwareHatCount && sourceHat < 4) {
					int hatVal = tmpHatValues[sourceHat];
					// A negative hat value means no direction is held, so the axis rests at 0.
					if(hatVal < 0) {
						return 0.0f;
					}

					float value;
					if(hardwareElement.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Positive) {
						value = HatAngleToAxisValue(hatVal, Rewired.Data.Mapping.AxisDirection.Positive);
					} else {
						value = HatAngleToAxisValue(hatVal, Rewired.Data.Mapping.AxisDirection.Negative);
					}

					// Range clipping works like this: with range Positive a computed -0.7 becomes
					// 0, with range Negative a +0.7 becomes 0, and any other range keeps the value
					// as it is.
					if(hardwareElement.sourceHatRange == Rewired.AxisRange.Positive) {
						if(value < 0.0f) {
							return 0.0f;
						}
					} else if(hardwareElement.sourceHatRange == Rewired.AxisRange.Negative) {
						if(value > 0.0f) {
							return 0.0f;
						}
					}

					// Inversion happens after clipping, so a Positive-range element with invert
					// set yields 0 or negative values.
					if(hardwareElement.invert) value *= -1.0f;

					return value;
				}
				
				return 0.0f;
			} else if(hardwareElement.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation) { // custom calculation
				var customCalc = hardwareElement.customCalculation;
				if(customCalc == null) return 0.0f;
				// The calculation must declare a float result here and must also produce a float
				// result after processing.
				if(customCalc.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;

				var customCalcData = hardwareElement.customCalculationSourceData;
				if(customCalcData == null) return 0.0f;
				
				// Only Axis-type source entries feed the calculation; null entries and other
				// source types are skipped, and a failed axis lookup adds no data.
				for(int i = 0; i < customCalcData.Length; i++) {
					var cc = customCalcData[i];
					if(cc == null) continue;
					switch(cc.sourceType) {
					case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis: {
						float axisValue;
						if(TryGetCustomAxisValue(cc, out axisValue)) {
							customCalc.AddData(axisValue);
						}
						break;
					}
					}
				}

				// A calculation that fails to process gives 0 instead of a partial result.
				if(!customCalc.Process()) return 0.0f;

				if(customCalc.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;

				return (float)customCalc.Result;
			}
			return 0.0f;
		}

		private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis targetAxis) {
			// Axis1 to Axis32 read the report in four groups of eight: six named fields, then
			// slider entries 0 and 1. Every raw value passes through NormalizeRawAxis before it is
			// returned.
			switch(targetAxis) {
            case Rewired.Platforms.DirectInputAxis.Axis1: return NormalizeRawAxis(ButtonReader.ReportSource.lX);
            case Rewired.Platforms.DirectInputAxis.Axis2: return NormalizeRawAxis(ButtonReader.ReportSource.lY);
            case Rewired.Platforms.DirectInputAxis.Axis3: return NormalizeRawAxis(ButtonReader.ReportSource.lZ);
            case Rewired.Platforms.DirectInputAxis.Axis4: return NormalizeRawAxis(ButtonReader.ReportSource.lRx);
            case Rewired.Platforms.DirectInputAxis.Axis5: return NormalizeRawAxis(ButtonReader.ReportSource.lRy);
            case Rewired.Platforms.DirectInputAxis.Axis6: return NormalizeRawAxis(ButtonReader.ReportSource.lRz);
            case Rewired.Platforms.DirectInputAxis.Axis7: return NormalizeRawAxis(ButtonReader.ReportSource.rglSlider[0]);
            case Rewired.Platforms.DirectInputAxis.Axis8: return NormalizeRawAxis(ButtonReader.ReportSource.rglSlider[1]);
            case Rewired.Platforms.DirectInputAxis.Axis9: return NormalizeRawAxis(ButtonReader.ReportSource.lVX);
            case Rewired.Platforms.DirectInputAxis.Axis10: return NormalizeRawAxis(ButtonReader.ReportSource.lVY);
            case Rewired.Platforms.DirectInputAxis.Axis11: return NormalizeRawAxis(ButtonReader.ReportSource.lVZ);
            case Rewired.Platforms.DirectInputAxis.Axis12: return NormalizeRawAxis(ButtonReader.ReportSource.lVRx);
            case Rewired.Platforms.DirectInputAxis.Axis13: return NormalizeRawAxis(ButtonReader.ReportSource.lVRy);
            case Rewired.Platforms.DirectInputAxis.Axis14: return NormalizeRawAxis(ButtonReader.ReportSource.lVRz);
            case Rewired.Platforms.DirectInputAxis.Axis15: return NormalizeRawAxis(ButtonReader.ReportSource.rglVSlider[0]);
            case Rewired.Platforms.DirectInputAxis.Axis16: return NormalizeRawAxis(ButtonReader.ReportSource.rglVSlider[1]);
            case Rewired.Platforms.DirectInputAxis.Axis17: return NormalizeRawAxis(ButtonReader.ReportSource.lAX);
            case Rewired.Platforms.DirectInputAxis.Axis18: return NormalizeRawAxis(ButtonReader.ReportSource.lAY);
            case Rewired.Platforms.DirectInputAxis.Axis19: return NormalizeRawAxis(ButtonReader.ReportSource.lAZ);
            case Rewired.Platforms.DirectInputAxis.Axis20: return NormalizeRawAxis(ButtonReader.ReportSource.lARx);
            case Rewired.Platforms.DirectInputAxis.Axis21: return NormalizeRawAxis(ButtonReader.ReportSource.lARy);
            case Rewired.Platforms.DirectInputAxis.Axis22: return NormalizeRawAxis(ButtonReader.ReportSource.lARz);
            case Rewired.Platforms.DirectInputAxis.Axis23: return NormalizeRawAxis(ButtonReader.ReportSource.rglASlider[0]);
            case Rewired.Platforms.DirectInputAxis.Axis24: return NormalizeRawAxis(ButtonReader.ReportSource.rglASlider[1]);
            case Rewired.Platforms.DirectInputAxis.Axis25: return NormalizeRawAxis(ButtonReader.ReportSource.lFX);
            case Rewired.Platforms.DirectInputAxis.Axis26: return NormalizeRawAxis(ButtonReader.ReportSource.lFY);
            case Rewired.Platforms.DirectInputAxis.Axis27: return NormalizeRawAxis(ButtonReader.ReportSource.lFZ);
            case Rewired.Platforms.DirectInputAxis.Axis28: return NormalizeRawAxis(ButtonReader.ReportSource.lFRx);
            case Rewired.Platforms.DirectInputAxis.Axis29: return NormalizeRawAxis(ButtonReader.ReportSource.lFRy);
            case Rewired.Platforms.DirectInputAxis.Axis30: return NormalizeRawAxis(ButtonReader.ReportSource.lFRz);
            case Rewired.Platforms.DirectInputAxis.Axis31: return NormalizeRawAxis(ButtonReader.ReportSource.rglFSlider[0]);
            case Rewired.Platforms.DirectInputAxis.Axis32: return NormalizeRawAxis(ButtonReader.ReportSource.rglFSlider[1]);
            }
            // Any other axis value matches no report field and reads as 0.
            return 0.0f;
		}
	}

}
