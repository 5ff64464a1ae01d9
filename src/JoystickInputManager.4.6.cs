/*
 * Turns one joystick report into mapped element values: ReadHardwareAxis yields a float for an
 * axis mapping and IsHardwareButtonPressed yields a bool for a button mapping. Both branch on the
 * mapping's source type (axis, button, hat or custom calculation). They read button states from
 * the array b and hat values from the array o, both supplied by the caller. Axes are read through
 * ReadDirectInputAxis, which picks a field of InputMap.ActiveReportView and scales it with
 * NormalizeRawAxis. Missing sources, out-of-range indices and unsupported calculation types end in
 * 0 or false.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using RawOrDirectInput = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;
using RawButton = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base;
using RawAxis = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base;
using System;
using System.Linq;
using Rewired.Utils.Classes;
using Rewired.Utils.Classes.Data;
using UnityEngine;
using System.Runtime.CompilerServices;
using Rewired.Utils;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource {
#region Nested Types
private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

		/// <summary>
		/// Returns the value of one axis mapping, usually in -1..1, for the current report; b holds
		/// button states by index and o holds one raw value per hat.
		/// </summary>
		private float ReadHardwareAxis(
RawAxis a,
bool[] b, int[] o) {
			if (a.sourceType == HardwareElementSourceTypeWithHat.Axis) {
				// A source axis of 0 or below means none is assigned; only 1 through 32 are cast
				// to DirectInputAxis and read.
				if (a.sourceAxis <= 0) {
					return 0.0f;
				}
				if (a.sourceAxis > 32) {
					// Invalid axis
					return 0.0f;
				}
				float result = ReadDirectInputAxis(
								  (DirectInputAxis)a.sourceAxis);
				return result;
			}
			if (a.sourceType == HardwareElementSourceTypeWithHat.Button) {
				int buttonIndex = a.sourceButton;
                if (buttonIndex >= 0) {
					// The index must be below both the device's button count and 128 before b is
					// read, so b needs only that many entries.
					if( buttonIndex >= ButtonCount2) {
						// Button does not exist on controller
						return 0.0f;
					}
					if (buttonIndex >= 128) {
						return 0.0f;
					}
					bool pressed = b[buttonIndex];
					if(!pressed) {
						return 0.0f;
					}
					// A held button drives the axis to full scale in one direction: a Negative
					// contribution gives -1, anything else gives +1.
					return a.buttonAxisContribution == Pole.Positive ? 1.0f : -1.0f;
				}
                return 0.0f;
			}
			if (a.sourceType == HardwareElementSourceTypeWithHat.Hat) {
				int sourceHat = a.sourceHat;
				if (sourceHat < 0) {
					return 0f;
				}
				if (sourceHat >= HardwareHatCount) {
					// Hat does not exist on controller
					return 0f;
				}
				if (sourceHat >= 4) {
					// Only four DirectInput POV hats are supported.
					return 0f;
				}
				// A negative hat value means the hat is centred, so the mapping reads 0.
				int value = o[sourceHat];
				if (value < 0) {
					// Hat not pushed
					return 0f;
				}
				float hatValue;
				// The hat is reduced to one axis, and a half-range mapping drops the other half: a
				// Negative-range mapping returns 0 whenever the vertical value comes out positive.
				if (a.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical) {
					// Convert from hat to axis
					hatValue = GetHatAxisValue(value, Rewired.Data.Mapping.AxisDirection.Vertical);
					if (a.sourceHatRange == AxisRange.Negative) {
						if (hatValue>0) {
							// ignore positive values if negative range only
							return 0f;
						}
					} else if (a.sourceHatRange == AxisRange.Positive) {
						if (hatValue<0) {
							// ignore negative values if positive range only
							return 0f;
						}
					}
				} else {
					// Convert from hat to axis
					hatValue = GetHatAxisValue(value, Rewired.Data.Mapping.AxisDirection.Horizontal);
					// Same filter for the horizontal axis; a Full or other range keeps both signs.
					if (a.sourceHatRange == AxisRange.Positive) {
						if (hatValue<0) {
							// ignore negative values if positive range only
							return 0f;
						}
					} else if (a.sourceHatRange == AxisRange.Negative) {
						if (hatValue>0) {
							// ignore positive values if negative range only
							return 0f;
						}
					}
				}
				// Inversion is applied after the range filter, so a Positive-range mapping with
				// invert set turns a +1 push into -1 and returns 0 for negative pushes.
				if (a.invert) {
					hatValue *= -1f;
				}
				return hatValue;
			}
			if (a.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
				CustomCalculation customCalculation = a.customCalculation;
				if (customCalculation == null) {
					return 0f;
				}
				if (customCalculation.ResultType != TypeWrapper.DataType.Float) {
					// Only floats are supported
					return 0f;
				}
				RawOrDirectInput.CustomCalculationSourceData[] customCalculationSourceData = a.customCalculationSourceData;
				if (customCalculationSourceData == null) {
					return 0f;
				}
				// Only Axis-type sources feed the calculation here; null entries and other source
				// types are skipped, as is any source TryGetCustomAxisValue cannot read.
				for (int i = 0; i < customCalculationSourceData.Length; i++) {
					if (customCalculationSourceData[i] == null) continue;
					HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)customCalculationSourceData[i].sourceType;
					if (sourceType == HardwareElementSourceTypeWithHat.Axis) {
						float axisValue;
						if (!TryGetCustomAxisValue(customCalculationSourceData[i], out axisValue)) {
							continue;
						}
						customCalculation.AddData(axisValue);
						continue;
					}
				}
				// Data from AddData must all be added before Process runs; a failed Process gives
				// 0 rather than a partial result.
				bool process = customCalculation.Process();
				if (!process) {
					return 0f;
				}
				// The result type is checked again after processing, since Result carries its own
				// type separate from ResultType.
				if (customCalculation.Result.type != TypeWrapper.DataType.Float) {
					// Only floats are supported
					return 0f;
				}
				return (float)customCalculation.Result;
			}
			return 0f;
		}
		
		/// <summary>
		/// Maps a DirectInput axis id to one field of the active report and normalizes it; some ids
		/// read from paired arrays, for example dwZpos reads AxisZPair[1] and dwExtAxeInv3 reads
		/// AxisZPair[0]. Ids without a case give 0.
		/// </summary>
		private float ReadDirectInputAxis(DirectInputAxis a) {
			switch (a) {
				case DirectInputAxis.dwXpos: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisX);
				case DirectInputAxis.dwYpos: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisY);
				case DirectInputAxis.dwZpos: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisZPair[1]);
				case DirectInputAxis.dwRxpos: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisRx);
				case DirectInputAxis.dwRypos: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisRy);
				case DirectInputAxis.dwRzpos: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisRzPair[0]);
				case DirectInputAxis.dwExtAxe1: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis1);
				case DirectInputAxis.dwExtAxeInv1: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv1);
				case DirectInputAxis.dwExtAxe2: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis2);
				case DirectInputAxis.dwExtAxeInv2: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv2);
				case DirectInputAxis.dwExtAxe3: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis3);
				case DirectInputAxis.dwExtAxeInv3: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisZPair[0]);
				case DirectInputAxis.dwExtAxe4: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis4);
				case DirectInputAxis.dwExtAxeInv4: return NormalizeRawAxis(
					InputMap.ActiveReportView.AxisRzPair[1]);
				case DirectInputAxis.dwExtAxe5: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis5);
				case DirectInputAxis.dwExtAxeInv5: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv5);
				case DirectInputAxis.dwExtAxe6: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis6Pair[1]);
				case DirectInputAxis.dwExtAxeInv6: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv6);
				case DirectInputAxis.dwExtAxe7: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis7);
				case DirectInputAxis.dwExtAxeInv7: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis6Pair[0]);
				case DirectInputAxis.dwExtAxe8: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis8);
				case DirectInputAxis.dwExtAxeInv8: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis13Pair[1]);
				case DirectInputAxis.dwExtAxe9: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis9);
				case DirectInputAxis.dwExtAxeInv9: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv9);
				case DirectInputAxis.dwExtAxe10: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis10);
				case DirectInputAxis.dwExtAxeInv10: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv10);
				case DirectInputAxis.dwExtAxe11: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis11);
				case DirectInputAxis.dwExtAxeInv11: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv11);
				case DirectInputAxis.dwExtAxe12: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis12);
				case DirectInputAxis.dwExtAxeInv12: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv12);
				case DirectInputAxis.dwExtAxe13: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxis13Pair[0]);
				case DirectInputAxis.dwExtAxeInv13: return NormalizeRawAxis(
					InputMap.ActiveReportView.ExtAxisInv13);
				default: return 0f;
			}
		}

		/// <summary>
		/// Returns whether one button mapping is active for the current report, using the same b
		/// and o arrays as ReadHardwareAxis.
		/// </summary>
		private bool IsHardwareButtonPressed(
RawButton a,
bool[] b, int[] o) {
			if (a.sourceType == HardwareElementSourceTypeWithHat.Button) {
				// The ignore list is checked first, so any listed button held blocks the mapping
				// even if its own button is down; the listed indices go into b without a range
				// check.
				if (a.ignoreIfButtonsActive) {
					// Ignore while any of these buttons are active
					for (int i = 0; i < a.ignoreIfButtonsActiveButtons.Length; i++) {
						if (b[a.ignoreIfButtonsActiveButtons[i]]) return false;
					}
				}
				// With multiple buttons required, sourceButton is never consulted; an empty
				// required list returns false because anyRequired stays false.
				if (a.requireMultipleButtons) {
					// Every required button must be held
					bool anyRequired = false;
					for (int i = 0; i < a.requiredButtons.Length; i++) {
						if (!b[a.requiredButtons[i]]) return false;
						anyRequired = true;
					}
					return anyRequired;
				}
				int buttonIndex = a.sourceButton;
                if (buttonIndex >= 0) {
					// The same bounds as the axis path apply: the index must be below the device's
					// button count and below 128.
					if (buttonIndex >= ButtonCount2) {
						// Button does not exist on controller
						return false;
					}
					if (buttonIndex >= 128) {
						return false;
					}
					return b[buttonIndex];
				}
				return false;
			}
			if (a.sourceType == HardwareElementSourceTypeWithHat.Axis) {
				if (a.sourceAxis <= 0) {
					// No source assigned
					return false;
				}
				if (a.sourceAxis > 32) {
					// Invalid axis
					return false;
				}
				float value = ReadDirectInputAxis((DirectInputAxis)a.sourceAxis);
				// A value whose magnitude equals the dead zone still counts as released. For
				// example, with a dead zone of 0.2, a value of -0.5 passes this check, while -0.2
				// does not.
				if (Rewired.Utils.MathTools.Abs(value) <= a.axisDeadZone) {
					return false;
				}
				// After the dead zone, only the sign must match the pole: -0.5 with a Negative
				// pole is pressed, and 0.5 with a Negative pole is not. Any pole other than
				// Negative is treated as positive.
				if (a.sourceAxisPole == Pole.Negative) {
					if (value > 0.0f) {
						return false;
					}
				} else {
					if (value < 0.0f) {
						return false;
					}
				}
				return true;
			}
			if (a.sourceType == HardwareElementSourceTypeWithHat.Hat) {
				int sourceHat = a.sourceHat;
				// The hat index must exist on the device and be below 4 before o is read.
				if (sourceHat < 0 || sourceHat >= HardwareHatCount) {
					// Hat does not exist on controller
					return false;
				}
				if (sourceHat >= 4) {
					// Only four DirectInput POV hats are supported.
					return false;
				}
				// Each of the eight directions becomes an index from 0 to 7, going clockwise from
				// Up. IsHatDirectionActive tests it against the raw hat value and the hat type.
				switch (a.sourceHatDirection) {
					case Rewired.Data.Mapping.HatDirection.Up: {
							return IsHatDirectionActive(o[sourceHat], 0, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.UpRight: {
							return IsHatDirectionActive(o[sourceHat], 1, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.Right: {
							return IsHatDirectionActive(o[sourceHat], 2, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.DownRight: {
							return IsHatDirectionActive(o[sourceHat], 3, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.Down: {
							return IsHatDirectionActive(o[sourceHat], 4, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.DownLeft: {
							return IsHatDirectionActive(o[sourceHat], 5, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.Left: {
							return IsHatDirectionActive(o[sourceHat], 6, a.sourceHatType);
						}
					case Rewired.Data.Mapping.HatDirection.UpLeft: {
							return IsHatDirectionActive(o[sourceHat], 7, a.sourceHatType);
						}
					default: {
							return false;
						}
				}
			}
			if (a.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
				CustomCalculation customCalculation = a.customCalculation;
				if (customCalculation == null) {
					return false;
				}
				if (customCalculation.ResultType != TypeWrapper.DataType.Float) {
					// Only floats are supported
					return false;
				}
				RawOrDirectInput.CustomCalculationSourceData[] customCalculationSourceData = a.customCalculationSourceData;
				if (customCalculationSourceData == null) {
					return false;
				}
				// Button sources are fed as 1 or 0, and axis sources as 1 when nonzero; unreadable
				// sources and other types add nothing.
				for (int i = 0; i < customCalculationSourceData.Length; i++) {
					if (customCalculationSourceData[i] == null) continue;
					switch ((HardwareElementSourceTypeWithHat)customCalculationSourceData[i].sourceType) {
						case HardwareElementSourceTypeWithHat.Button: {
								bool value;
								if (!TryGetCustomButtonValue(customCalculationSourceData[i], b, out value)) {
									continue;
								}
								customCalculation.AddData(value ? 1.0f : 0.0f);
								break;
							}
						case HardwareElementSourceTypeWithHat.Axis: {
								float value;
								if (!TryGetCustomAxisValue(customCalculationSourceData[i], out value)) {
									continue;
								}
								customCalculation.AddData(value != 0.0f ? 1.0f : 0.0f);
								break;
							}
					}
				}
				bool process = customCalculation.Process();
				if (!process) {
					return false;
				}
				if (customCalculation.Result.type != TypeWrapper.DataType.Float) {
					// Only floats are supported
					return false;
				}
				// Any nonzero float result counts as pressed.
				return ((float)customCalculation.Result) != 0.0f;
			}
			return false;
		}
		
		/// <summary>
		/// Scales a raw report value by 1/65535 and keeps its sign, then clamps to -1..1. For
		/// example, 32767 gives about 0.5, 65535 gives 1, and -131070 gives -2, which is clamped to
		/// -1. Zero returns at once.
		/// </summary>
		private float NormalizeRawAxis(int a) {
			if (a == 0) return 0.0f;
			return Rewired.Utils.MathTools.Clamp(((Rewired.Utils.MathTools.Abs(a) / (float)65535) * Rewired.Utils.MathTools.Sign(a)), -1.0f, 1.0f);
		}
	}
#endregion

}
