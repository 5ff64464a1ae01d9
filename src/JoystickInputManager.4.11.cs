/*
 * Turns one mapped element's hardware source (a button, a raw axis, a hat or a custom calculation
 * over other sources) into either a float axis value or an on/off button state for a joystick
 * device. ReadAxisValue and IsButtonActive both branch on the element's source type. Both send raw
 * axes through ReadDirectInputAxis, which picks a field of ButtonReader.CurrentState and scales it
 * with NormalizeRawAxis. Button states come from the bool array j and hat positions from the int
 * array k, both supplied by the caller, and the main source indexes are range-checked before
 * either array is read. Custom calculations are fed values through AddData and then run with
 * Process, and only a float result is used.
 */
using UnityEngine;

using HardwareJoystickMap = Rewired.Data.Mapping.HardwareJoystickMap;

using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Internal;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {
	private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
		/// <summary>
		/// Returns 0 for any source type not handled below and for every rejected index, missing
		/// calculation or failed step, so an unmapped or broken element reads as centered.
		/// </summary>
		private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base i, bool[] j, int[] k) {
			switch(i.sourceType) {
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
				{
					var buttonIndex = i.sourceButton;
					if(buttonIndex < 0) return 0.0f;
					// The index must be below both the device's ButtonCount and 128, or the button
					// counts as released. Example: sourceButton 130 on a 200-button device reads
					// as 0.
					bool isDown = buttonIndex < this.ButtonCount && buttonIndex < 128 && j[buttonIndex];
					float value = isDown ? 1.0f : 0.0f;
					// A pressed button mapped to the negative pole gives -1, so two buttons can
					// drive opposite ends of one axis. A released button stays 0 whatever its
					// pole.
					if(isDown && i.buttonAxisContribution == Pole.Negative) value = -1.0f;
					return value;
				}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
				{
					// Only the 32 supported source axes are read
					if(i.sourceAxis <= 0 || i.sourceAxis >= 32) return 0.0f;
					// The check above admits indexes 1 through 31, and the integer is cast
					// straight to DirectInputAxis, so the mapping's axis numbers must match that
					// enum's values.
					return this.ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)i.sourceAxis);
				}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat:
				{
					int hatIndex = i.sourceHat;
					// Three bounds apply: the index must be non-negative, below the device's hat
					// count and below 4, the most hat slots this code reads from k.
					if(hatIndex < 0 || hatIndex >= this.HardwareHatCount || hatIndex >= 4) return 0.0f;
					int hatValue = k[hatIndex]; // hat position, negative when centered
					if(hatValue < 0) return 0.0f;

					// Get base value
					float value;
					// Any direction other than Vertical is treated as Horizontal.
					// GetAxisDirectionValue converts the hat position into a value along the
					// chosen direction.
					if(i.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical) {
						value = this.GetAxisDirectionValue(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);
					} else {
						value = this.GetAxisDirectionValue(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);
					}

					// Process range
					switch(i.sourceHatRange) {
					case Rewired.AxisRange.Full:
						break;
					// Positive range keeps only values at or above 0 and Negative only values at
					// or below 0. The other half returns 0 before inversion is applied.
					case Rewired.AxisRange.Positive:
						if(value < 0.0f) return 0.0f;
						break;
					case Rewired.AxisRange.Negative:
						if(value > 0.0f) return 0.0f;
						break;
					}

					// Invert
					if(i.invert) value *= -1.0f;

					// Inversion runs after range filtering, so a Positive-range hat with invert
					// set yields non-positive values.
					return value;
				}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation:
				{
					// The element is cast to the concrete Element type to reach its calculation
					// fields. If i is not that type, the cast throws InvalidCastException.
					var customCalculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculation;
					if (customCalculation == null) return 0.0f; // no calculation
					if (customCalculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f; // wrong result type
					var sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculationSourceData;
					if (sourceData == null) return 0.0f; // no source data

					// Only non-null entries whose source type is Axis feed the calculation, in
					// array order. Entries of other types, and axes TryReadCustomAxis cannot read,
					// are skipped, so the calculation may receive fewer values than sourceData
					// holds.
					for (int dataIndex = 0; dataIndex < sourceData.Length; dataIndex++)
					{
						if (sourceData[dataIndex] == null) continue;
						Rewired.Data.Mapping.HardwareElementSourceTypeWithHat dataSourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[dataIndex].sourceType;
						if(dataSourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
							float dataValueAsFloat;
							if (!TryReadCustomAxis(sourceData[dataIndex], out dataValueAsFloat)) continue; // couldn't get value

							customCalculation.AddData(dataValueAsFloat);
							continue;
						}
					}
					// After feeding, Process must succeed and Result must hold a float, or the
					// axis reads 0.
					if (!customCalculation.Process()) return 0.0f; // couldn't process
					if(customCalculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f; // not a float result
					return (float)customCalculation.Result;
				}
			}
			return 0.0f;
		}
		/// <summary>
		/// The switch names 32 enum values, and each reads one field of ButtonReader.CurrentState
		/// and normalizes it. Slider entries read element 0 or 1 of their slider array.
		/// </summary>
		private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis i) {
			switch (i)
{
case Rewired.Platforms.DirectInputAxis.X:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lX);
case Rewired.Platforms.DirectInputAxis.Y:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lY);
case Rewired.Platforms.DirectInputAxis.Z:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lZ);
case Rewired.Platforms.DirectInputAxis.RX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lRx);
case Rewired.Platforms.DirectInputAxis.RY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lRy);
case Rewired.Platforms.DirectInputAxis.RZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lRz);
case Rewired.Platforms.DirectInputAxis.Slider0:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglSlider[0]);
case Rewired.Platforms.DirectInputAxis.Slider1:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglSlider[1]);
case Rewired.Platforms.DirectInputAxis.VX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lVX);
case Rewired.Platforms.DirectInputAxis.VY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lVY);
case Rewired.Platforms.DirectInputAxis.VZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lVZ);
case Rewired.Platforms.DirectInputAxis.VRX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lVRx);
case Rewired.Platforms.DirectInputAxis.VRY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lVRy);
case Rewired.Platforms.DirectInputAxis.VRZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lVRz);
case Rewired.Platforms.DirectInputAxis.VSlider0:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglVSlider[0]);
case Rewired.Platforms.DirectInputAxis.VSlider1:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglVSlider[1]);
case Rewired.Platforms.DirectInputAxis.AX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lAX);
case Rewired.Platforms.DirectInputAxis.AY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lAY);
case Rewired.Platforms.DirectInputAxis.AZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lAZ);
case Rewired.Platforms.DirectInputAxis.ARX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lARx);
case Rewired.Platforms.DirectInputAxis.ARY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lARy);
case Rewired.Platforms.DirectInputAxis.ARZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lARz);
case Rewired.Platforms.DirectInputAxis.ASlider0:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglASlider[0]);
case Rewired.Platforms.DirectInputAxis.ASlider1:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglASlider[1]);
case Rewired.Platforms.DirectInputAxis.FX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lFX);
case Rewired.Platforms.DirectInputAxis.FY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lFY);
case Rewired.Platforms.DirectInputAxis.FZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lFZ);
case Rewired.Platforms.DirectInputAxis.FRX:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lFRx);
case Rewired.Platforms.DirectInputAxis.FRY:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lFRy);
case Rewired.Platforms.DirectInputAxis.FRZ:
return NormalizeRawAxis(this.ButtonReader.CurrentState.lFRz);
case Rewired.Platforms.DirectInputAxis.FSlider0:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglFSlider[0]);
case Rewired.Platforms.DirectInputAxis.FSlider1:
return NormalizeRawAxis(this.ButtonReader.CurrentState.rglFSlider[1]);
}
// Reached for any enum value not named above.
return 0f;
		}
		/// <summary>
		/// Returns false for unhandled source types. The same final false is reached when a hat
		/// direction matches no case.
		/// </summary>
		private bool IsButtonActive(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base i, bool[] j, int[] k) {
			switch (i.sourceType) {
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
				{
					// Check if ignoring it if certain buttons are already active
					if (i.ignoreIfButtonsActive) {
						// Any listed button held in j blocks this element. This check runs before
						// both the required-buttons check and the main-source check.
						for (int bIndex = 0; bIndex < i.ignoreIfButtonsActiveButtons.Length; ++bIndex) {
							if(j[i.ignoreIfButtonsActiveButtons[bIndex]]) return false;
						}
					}
					
					// Check additional required buttons
					if(i.requireMultipleButtons) {
						// With requireMultipleButtons, every listed button must be held and
						// sourceButton is never consulted. An empty list leaves hasActiveButton
						// false and returns false. Example: with required buttons {2, 5} and only
						// 2 held, the loop returns false at 5.
						bool hasActiveButton = false;
						for (int bIndex = 0; bIndex < i.requiredButtons.Length; ++bIndex) {
							if(!j[i.requiredButtons[bIndex]]) return false;
							hasActiveButton = true;
						}
						if (hasActiveButton) return true;
						return false;
					}

					// Check main source
					var buttonIndex = i.sourceButton;
					// Uses the same bounds as the axis reader: the index must be at least 0 and
					// below both ButtonCount and 128, or the button counts as released.
					return buttonIndex >= 0 && buttonIndex < this.ButtonCount && buttonIndex < 128 ? j[buttonIndex] : false;
				}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
				{
					// Here indexes 1 through 32 pass before the integer is cast to
					// DirectInputAxis.
					if(i.sourceAxis <= 0 || i.sourceAxis > 32) return false;

					// Get axis value
					float value = this.ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)i.sourceAxis);
					
					// Check dead zone
					if(MathTools.Abs(value) <= i.axisDeadZone) return false;

					// Check value sign
					if(i.sourceAxisPole == Pole.Negative) {
						if(value > 0.0f) return false; // value is positive when negative pole is required
					} else {
						if(value < 0.0f) return false; // value is negative when positive pole is required
					}

					// The magnitude must exceed axisDeadZone strictly, and the sign must not
					// oppose the required pole. Example: with a dead zone of 0.2 and a Negative
					// pole, a reading of -0.5 passes, 0.5 fails the sign test and -0.2 fails the
					// dead zone.
					return true;
				}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat:
				{
					int hatIndex = i.sourceHat;
					if(hatIndex < 0 || hatIndex >= this.HardwareHatCount || hatIndex >= 4) return false;
					// No centered check is made here, and the raw hat value goes straight to
					// MapHatValue, which decides whether it matches.
					int hatValue = k[hatIndex];

					// The eight directions map to step indexes 0 to 7, clockwise from Up. Each
					// index is compared against the hat value according to sourceHatType.
					switch (i.sourceHatDirection) {
					case Rewired.Data.Mapping.HatDirection.Up:
						return MapHatValue(hatValue, 0, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.UpRight:
						return MapHatValue(hatValue, 1, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.Right:
						return MapHatValue(hatValue, 2, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.DownRight:
						return MapHatValue(hatValue, 3, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.Down:
						return MapHatValue(hatValue, 4, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.DownLeft:
						return MapHatValue(hatValue, 5, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.Left:
						return MapHatValue(hatValue, 6, i.sourceHatType);
					case Rewired.Data.Mapping.HatDirection.UpLeft:
						return MapHatValue(hatValue, 7, i.sourceHatType);
					}
				}
				// Reached only when sourceHatDirection matches none of the eight cases. Control
				// leaves the switch and returns false.
				break;
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation:
				{
					var customCalculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculation;
					if(customCalculation == null) return false; // no calculation
					if(customCalculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false; // wrong result type
					var sourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)i).customCalculationSourceData;
					if(sourceData == null) return false; // no source data

					// Button sources add 1 or 0. Axis sources are reduced to 1 when nonzero and 0
					// otherwise, so the calculation sees only on/off inputs. A continue inside the
					// inner switch moves on to the next entry of the for loop.
					for(int dataIndex = 0; dataIndex < sourceData.Length; dataIndex++) {
						if(sourceData[dataIndex] == null) continue;
						var dataSourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)sourceData[dataIndex].sourceType;
						
						switch(dataSourceType) {
						case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
							{
								bool dataValueAsButton;
								if(!TryReadCustomButtons(sourceData[dataIndex], j, out dataValueAsButton)) continue; // couldn't get value
								
								customCalculation.AddData(dataValueAsButton ? 1.0f : 0.0f);
								break;
							}
						case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
							{
								float dataValueAsFloat;
								if(!TryReadCustomAxis(sourceData[dataIndex], out dataValueAsFloat)) continue; // couldn't get value

								customCalculation.AddData(dataValueAsFloat != 0.0f ? 1.0f : 0.0f);
								break;
							}
						}
					}
					if(!customCalculation.Process()) return false; // couldn't process
					if(customCalculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false; // result not a float
					// Any nonzero float result, positive or negative, counts as pressed.
					return (float)customCalculation.Result != 0.0f;
				}
			}
			return false;
		}
		/// <summary>
		/// Zero returns 0 at once. Any other value has its magnitude divided by 65535, takes the
		/// input's sign and is clamped to [-1, 1]. Examples: 32768 gives about 0.5, -65535 gives
		/// -1, and 100000 clamps to 1.
		/// </summary>
		private float NormalizeRawAxis(int i) { 
			return i == 0 ? 0.0f : MathTools.Clamp(MathTools.Abs(i) / 65535f * MathTools.Sign(i), -1f, 1f);
		}
	}
}
