/*
 * Turns raw joystick state into mapped axis values and button states for a joystick device,
 * following each hardware map element's source type. ReadAxisValue and ReadButtonPressed each
 * switch on the element's source. The source can be a numbered axis read through
 * ReadDirectAxisValue from Defaults.RecordedEvents, an index into the caller's buttons array, an
 * entry in the hatSwitches array, or a custom calculation fed from several entries. Button hat
 * checks go through IsHatDirectionActive, which tests a hat reading in hundredths of a degree
 * against a window for each direction. Indices outside the checked bounds, unknown source types
 * and failed calculations yield 0 or false.
 */
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Platforms;
using Rewired.Interfaces;
using Data = Rewired.Data;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputPlatform {

	private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

		/// <summary>
		/// Button sources give exactly -1, 0 or 1. Axis sources return the stored reading with no
		/// invert or range filter applied here, while hat sources are range-filtered and may be
		/// inverted.
		/// </summary>
		float ReadAxisValue(Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hatSwitches) {
			// Check source type
			switch(element.sourceType) {
				case Data.Mapping.HardwareElementSourceTypeWithHat.Axis: {
						// Only 1 through 32 are cast to DirectInputAxis; 0, negatives and values
						// above 32 read as 0.
						if(element.sourceAxis <= 0) return 0.0f;
						if(element.sourceAxis > 32) return 0.0f;
						float value = ReadDirectAxisValue((DirectInputAxis)element.sourceAxis);
						return value;
					}
				case Data.Mapping.HardwareElementSourceTypeWithHat.Button: {
						if(element.sourceButton < 0) return 0.0f;
						// Both ButtonCount and the fixed cap of 128 bound the index, so buttons
						// past 128 read as 0 even when the device reports more.
						if(element.sourceButton >= ButtonCount) return 0.0f;
						if(element.sourceButton >= 128) return 0.0f;
						bool isDown = (bool)buttons[element.sourceButton];
						if(!isDown) return 0.0f;
						// A held button gives its full pole, 1 for Positive and -1 for any other
						// pole; a released button gives 0 either way.
						if(element.buttonAxisContribution == Rewired.Pole.Positive) return 1.0f;
						return -1.0f;
					}
				case Data.Mapping.HardwareElementSourceTypeWithHat.Hat: {
						if(element.sourceHat < 0 || element.sourceHat >= HatCount) return 0.0f;
						if((int)element.sourceHat > 3) return 0.0f; // only support the first 4 hats
						// A negative reading means the hat is centered.
						int value = (int)hatSwitches[(int)element.sourceHat];
						// No position
						if(value < 0) return 0.0f;
						float axisValue;
						if(element.sourceHatDirection == Data.Mapping.AxisDirection.Vertical) {
							// Up/Down
							axisValue = GetPOVValue(value, Data.Mapping.AxisDirection.Vertical);
						} else {
							// Left/Right
							axisValue = GetPOVValue(value, Data.Mapping.AxisDirection.Horizontal);
						}
						// Check axis range
						if(element.sourceHatRange == Rewired.AxisRange.Positive && axisValue < 0.0f) return 0.0f;
						if(element.sourceHatRange == Rewired.AxisRange.Negative && axisValue > 0.0f) return 0.0f;
						if(element.invert) axisValue *= -1.0f;
						return axisValue;
					}
				case Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation: {
						// The element is cast to the Element type to reach its calculation and its
						// source list.
						var customCalculation = ((Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
						if(customCalculation == null) return 0.0f;
						if(customCalculation.ResultType != TypeWrapper.DataType.Float) return 0.0f;
						var dataArray = ((Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
						if(dataArray == null) return 0.0f;
						// Only Axis entries feed this calculation. Each one whose read succeeds
						// adds one value in array order, and null entries and other source types
						// are skipped.
						for(int i = 0; i < dataArray.Length; i++) {
							var sourceData = dataArray[i];
							if(sourceData == null) continue;
							switch((Data.Mapping.HardwareElementSourceTypeWithHat)sourceData.sourceType) {
								case Data.Mapping.HardwareElementSourceTypeWithHat.Axis: {
										float value;
										if(TryGetCustomCalculationAxisSourceData(sourceData, out value)) customCalculation.AddData(value);
										break;
									}
								default:
									break;
							}
						}
						// Process
						if(!customCalculation.Process()) return 0.0f;
						if(customCalculation.Result.type != TypeWrapper.DataType.Float) return 0.0f;
						return (float)customCalculation.Result;
					}
				default:
					return 0.0f;
			}
		}

		/// <summary>
		/// Maps each DirectInputAxis value to one field or array slot of Defaults.RecordedEvents,
		/// not to the buttons or hat arrays the callers hold; unlisted axes read 0.
		/// </summary>
		float ReadDirectAxisValue(DirectInputAxis axis) {
			switch(axis) {
				case DirectInputAxis.X: return Defaults.RecordedEvents.Pitch;
				case DirectInputAxis.Y: return Defaults.RecordedEvents.Roll;
				case DirectInputAxis.Z: return Defaults.RecordedEvents.Yaw;
				case DirectInputAxis.Rx: return Defaults.RecordedEvents.Throttle;
				case DirectInputAxis.Ry: return Defaults.RecordedEvents.Rudder;
				case DirectInputAxis.Rz: return Defaults.RecordedEvents.Brake;
				case DirectInputAxis.Slider0: return Defaults.RecordedEvents.Axes[0];
				case DirectInputAxis.Slider1: return Defaults.RecordedEvents.Axes[1];
				case DirectInputAxis.Vx: return Defaults.RecordedEvents.LeftStickX;
				case DirectInputAxis.Vy: return Defaults.RecordedEvents.LeftStickY;
				case DirectInputAxis.Vz: return Defaults.RecordedEvents.RightStickX;
				case DirectInputAxis.VRx: return Defaults.RecordedEvents.RightStickY;
				case DirectInputAxis.VRy: return Defaults.RecordedEvents.TriggerLeft;
				case DirectInputAxis.VRz: return Defaults.RecordedEvents.TriggerRight;
				case DirectInputAxis.VSlider0: return Defaults.RecordedEvents.SliderValues[0];
				case DirectInputAxis.VSlider1: return Defaults.RecordedEvents.SliderValues[1];
				case DirectInputAxis.Ax: return Defaults.RecordedEvents.HatX;
				case DirectInputAxis.Ay: return Defaults.RecordedEvents.HatY;
				case DirectInputAxis.Az: return Defaults.RecordedEvents.DPadX;
				case DirectInputAxis.ARx: return Defaults.RecordedEvents.DPadY;
				case DirectInputAxis.ARy: return Defaults.RecordedEvents.AccelX;
				case DirectInputAxis.ARz: return Defaults.RecordedEvents.AccelY;
				case DirectInputAxis.ASlider0: return Defaults.RecordedEvents.GyroValues[0];
				case DirectInputAxis.ASlider1: return Defaults.RecordedEvents.GyroValues[1];
				case DirectInputAxis.Fx: return Defaults.RecordedEvents.MotionA;
				case DirectInputAxis.Fy: return Defaults.RecordedEvents.MotionB;
				case DirectInputAxis.Fz: return Defaults.RecordedEvents.MotionC;
				case DirectInputAxis.FRx: return Defaults.RecordedEvents.MotionD;
				case DirectInputAxis.FRy: return Defaults.RecordedEvents.FaceX;
				case DirectInputAxis.FRz: return Defaults.RecordedEvents.FaceY;
				case DirectInputAxis.FSlider0: return Defaults.RecordedEvents.ExtraValues[0];
				case DirectInputAxis.FSlider1: return Defaults.RecordedEvents.ExtraValues[1];
				default: return 0.0f;
			}
		}

		/// <summary>
		/// Decides whether one mapped button element is pressed, using the same source kinds as
		/// ReadAxisValue.
		/// </summary>
		bool ReadButtonPressed(Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hatSwitches) {
			// Check source type
			switch(element.sourceType) {
				case Data.Mapping.HardwareElementSourceTypeWithHat.Axis: {
						if(element.sourceAxis <= 0) return false;
						if(element.sourceAxis > 32) return false;
						float value = ReadDirectAxisValue((DirectInputAxis)element.sourceAxis);
						// The reading must exceed the dead zone in magnitude and lie on the
						// element's pole. With a dead zone of 0.2 on a Positive pole, 0.5 is
						// pressed, while -0.5 and 0.15 are not.
						if(MathTools.Abs(value) <= element.axisDeadZone) return false;
						if(element.sourceAxisPole == Rewired.Pole.Positive) {
							if(value < 0.0f) return false;
						} else {
							if(value > 0.0f) return false;
						}
						return true;
					}
				case Data.Mapping.HardwareElementSourceTypeWithHat.Button: {
						// Check ignore buttons
						if(element.ignoreIfButtonsActive) {
							// Any listed button that is held suppresses the press, and this check
							// runs before the required-button and source-button checks.
							for(int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++) {
								if(buttons[(int)element.ignoreIfButtonsActiveButtons[i]]) return false;
							}
						}
						// Check required buttons
						if(element.requireMultipleButtons) {
							// Every listed button must be held. result becomes true only after at
							// least one button passes, so an empty list returns false. In this
							// mode sourceButton is never consulted.
							bool result = false;
							for(int i = 0; i < element.requiredButtons.Length; i++) {
								if(!buttons[(int)element.requiredButtons[i]]) return false;
								result = true;
							}
							return result;
						}
						// Check source button
						if(element.sourceButton < 0) return false;
						if(element.sourceButton >= ButtonCount) return false;
						if(element.sourceButton >= 128) return false;
						return (bool)buttons[element.sourceButton];
					}
				case Data.Mapping.HardwareElementSourceTypeWithHat.Hat: {
						if(element.sourceHat < 0 || element.sourceHat >= HatCount) return false;
						if((int)element.sourceHat > 3) return false; // only support the first 4 hats
						// The eight HatDirection cases map to indices 0 through 7, clockwise from
						// Up; any other direction returns false.
						int value = (int)hatSwitches[(int)element.sourceHat];
						switch(element.sourceHatDirection) {
							case Data.Mapping.HatDirection.Up:
								return IsHatDirectionActive(value, 0, element.sourceHatType);
							case Data.Mapping.HatDirection.UpRight:
								return IsHatDirectionActive(value, 1, element.sourceHatType);
							case Data.Mapping.HatDirection.Right:
								return IsHatDirectionActive(value, 2, element.sourceHatType);
							case Data.Mapping.HatDirection.DownRight:
								return IsHatDirectionActive(value, 3, element.sourceHatType);
							case Data.Mapping.HatDirection.Down:
								return IsHatDirectionActive(value, 4, element.sourceHatType);
							case Data.Mapping.HatDirection.DownLeft:
								return IsHatDirectionActive(value, 5, element.sourceHatType);
							case Data.Mapping.HatDirection.Left:
								return IsHatDirectionActive(value, 6, element.sourceHatType);
							case Data.Mapping.HatDirection.UpLeft:
								return IsHatDirectionActive(value, 7, element.sourceHatType);
						}
						return false;
					}
				case Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation: {
						var customCalculation = ((Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
						if(customCalculation == null) return false;
						if(customCalculation.ResultType != TypeWrapper.DataType.Float) return false;
						var dataArray = ((Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
						if(dataArray == null) return false;
						for(int i = 0; i < dataArray.Length; i++) {
							var sourceData = dataArray[i];
							if(sourceData == null) continue;
							switch((Data.Mapping.HardwareElementSourceTypeWithHat)sourceData.sourceType) {
								case Data.Mapping.HardwareElementSourceTypeWithHat.Button: {
										bool value;
										// Button sources add 1 or 0, and axis sources reduce any
										// nonzero reading to 1, so the calculation sees only
										// on/off values.
										if(TryGetCustomCalculationButtonSourceData(sourceData, buttons, out value)) customCalculation.AddData(value ? 1.0f : 0.0f);
										break;
									}
								case Data.Mapping.HardwareElementSourceTypeWithHat.Axis: {
										float value;
										if(TryGetCustomCalculationAxisSourceData(sourceData, out value)) customCalculation.AddData(value != 0.0f ? 1.0f : 0.0f);
										break;
									}
								default:
									break;
							}
						}
						// Process
						if(!customCalculation.Process()) return false;
						if(customCalculation.Result.type != TypeWrapper.DataType.Float) return false;
						// Any nonzero float result counts as pressed.
						return (float)customCalculation.Result != 0.0f;
					}
				default:
					return false;
			}
		}

		/// <summary>
		/// value is a hat reading in hundredths of a degree, negative when centered, and direction
		/// counts eighths of a turn from up, so the target angle is direction times 4500.
		/// </summary>
		bool IsHatDirectionActive(int value, int direction, Data.Mapping.HatType hatType) {
			if(value < 0) return false; // no position
			// Unknown controllers may have their hats forced to 4-way
			if(hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return false;
			int target = direction * 4500;
			// A four-way hat must report exactly the target angle, and once that holds the window
			// test below also passes.
			if(hatType == Data.Mapping.HatType.FourWay && value != target) return false;
			int wrapStart, range;
			// Eight-way windows reach 9000 to each side, exclusive. For Right, with a target of
			// 9000, readings from 1 to 17999 count, so 4500, 9000 and 13500 are active while 0 and
			// 18000 are not.
			if(hatType == Data.Mapping.HatType.FourWay) {
				wrapStart = 31500;
				range = 4500;
			} else {
				wrapStart = 27000;
				range = 9000;
			}
			// Values near the top of the range count as negative when checking up
			if(direction == 0 && value > wrapStart) {
				// Only direction 0 unwraps. An eight-way reading of 31500 becomes -4500 and falls
				// inside Up's window of -9000 to 9000, while 27000 stays as it is and fails. Other
				// directions compare raw readings.
				value -= 36000;
			}
			// The strict comparisons exclude readings that sit exactly on either window edge.
			return value < target + range && value > target - range;
		}

	}

}
