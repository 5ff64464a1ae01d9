using System;
using Object = UnityEngine.Object;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {
	
	private partial class Joystick : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

		// Get the value of a mapped axis element
		private float GetAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, bool[] b, int[] n) {
			switch (a.sourceType) {
				case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
					{
						// Value is a button

						var j = a.sourceButton;
						// The index must be below buttonBase, and below 128 to index b. An index
						// in either range outside that returns 0.
						if (j < 0 || j >= buttonBase) return 0.0f; // invalid value
						const int k = 128;
						if (j < k) {
							// In the raw value range

							var m = b[j];
							if (!m) return 0.0f;
							// A held button gives a full deflection of 1 or -1, signed by its
							// pole. A released button gives 0.
							return a.buttonAxisContribution == Rewired.Pole.Positive ? 1.0f : -1.0f;
						} else {
							// Outside the raw value range

							return 0.0f;
						}
					}

				case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
					{
						// Value is an axis

						if (a.sourceAxis <= 0 || a.sourceAxis >= 32) return 0.0f; // invalid value
						return GetDirectInputAxisValue((DirectInputAxis)a.sourceAxis);
					}

				case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat:
					{
						// Value is a POV Hat direction

						var j = a.sourceHat;
						// Hats are bounded by hatCount and then only indices 0 to 3 are read from
						// n. A higher index under hatCount falls to the default and gives 0.
						if (j < 0 || j >= hatCount) return 0.0f; // invalid value
						switch (j) {
							case 0:
								{
									// Hat 1
									int n3 = n[0];
									// A negative hat value in n means no direction is held, so the
									// axis reads 0.
									if (n3 < 0) return 0.0f;
									float v = a.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical ? GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Vertical) : GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Horizontal);
									// A one-sided range zeroes the opposite half before inversion,
									// so the range filters the raw hat value and not the inverted
									// one. For example, a Positive range with invert turns a raw 1
									// into -1, while a raw -1 is dropped.
									if (a.sourceHatRange != Rewired.AxisRange.Full) {
										if (a.sourceHatRange == Rewired.AxisRange.Positive) {
											if (v < 0.0f) return 0.0f;
										} else { // Negative
											if (v > 0.0f) return 0.0f;
										}
									}
									if (a.invert) v *= -1.0f;
									return v;
								}
							case 1:
								{
									// Hat 2
									int n3 = n[1];
									if (n3 < 0) return 0.0f;
									float v = a.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical ? GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Vertical) : GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Horizontal);
									if (a.sourceHatRange != Rewired.AxisRange.Full) {
										if (a.sourceHatRange == Rewired.AxisRange.Positive) {
											if (v < 0.0f) return 0.0f;
										} else { // Negative
											if (v > 0.0f) return 0.0f;
										}
									}
									if (a.invert) v *= -1.0f;
									return v;
								}
							case 2:
								{
									// Hat 3
									int n3 = n[2];
									if (n3 < 0) return 0.0f;
									float v = a.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical ? GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Vertical) : GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Horizontal);
									if (a.sourceHatRange != Rewired.AxisRange.Full) {
										if (a.sourceHatRange == Rewired.AxisRange.Positive) {
											if (v < 0.0f) return 0.0f;
										} else { // Negative
											if (v > 0.0f) return 0.0f;
										}
									}
									if (a.invert) v *= -1.0f;
									return v;
								}
							case 3:
								{
									// Hat 4
									int n3 = n[3];
									if (n3 < 0) return 0.0f;
									float v = a.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical ? GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Vertical) : GetHatAxisValue(n3, Rewired.Data.Mapping.AxisDirection.Horizontal);
									if (a.sourceHatRange != Rewired.AxisRange.Full) {
										if (a.sourceHatRange == Rewired.AxisRange.Positive) {
											if (v < 0.0f) return 0.0f;
										} else { // Negative
											if (v > 0.0f) return 0.0f;
										}
									}
									if (a.invert) v *= -1.0f;
									return v;
								}
							default: // new (hat 5 or more)
								return 0.0f;
						}
					}

				case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.CustomCalculation:
					{
						// This is a custom calculation

						var c = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculation;
						if (c == null) return 0.0f;
						var m = (Rewired.Utils.Classes.SerializedMethod)c;
						// The calculation must declare a Float result type before it is fed data.
						// Any other type gives 0 without processing.
						if (m.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
						var o = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculationSourceData;
						if (o == null) return 0.0f;
						// Only Axis sources are fed to the calculation. Null entries, other source
						// types and axes that TryGetCustomAxis rejects add nothing, so the
						// calculation can receive fewer values than there are sources.
						for (int p = 0; p < o.Length; p++) {
							if (o[p] == null) continue;
							// Source types other than Axis fall through without adding data.
							switch ((HardwareElementSourceTypeWithHat)o[p].sourceType) {
								case HardwareElementSourceTypeWithHat.Axis:
									float w;
									if (TryGetCustomAxis(o[p], out w)) {
										m.AddData(w);
									}
									break;
							}
						}
						var x = m.Process();
						// If Process reports failure, the axis reads 0.
						if (!x) return 0.0f;
						// The declared type is checked again on the produced value, so the cast
						// below only runs on a Float result.
						if (m.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return 0.0f;
						return (float)m.Result;
					}

				default:
					return 0.0f;
			}
		}

		// Get raw float value from raw axis value
		private float GetDirectInputAxisValue(DirectInputAxis a) {
			float v = default(float);
			var s = a;
			
			switch (s) {
				case DirectInputAxis.X:
					// Each case normalizes one raw integer field of the current state through
					// NormalizeRawAxis, so every axis is clamped to between -1 and 1.
					v = NormalizeRawAxis(SourceJoystick.CurrentState.X);
					break;
				case DirectInputAxis.Y:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.Y);
					break;
				case DirectInputAxis.Z:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.Z);
					break;
				case DirectInputAxis.Rx:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.RotationX);
					break;
				case DirectInputAxis.Ry:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.RotationY);
					break;
				case DirectInputAxis.Rz:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.RotationZ);
					break;
				case DirectInputAxis.Slider1:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.Sliders[0]);
					break;
				case DirectInputAxis.Slider2:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.Sliders[1]);
					break;
				case DirectInputAxis.Velocity_X:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.VelocityX);
					break;
				case DirectInputAxis.Velocity_Y:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.VelocityY);
					break;
				case DirectInputAxis.Velocity_Z:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.VelocityZ);
					break;
				case DirectInputAxis.Dial1:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AngularVelocityX);
					break;
				case DirectInputAxis.Dial2:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AngularVelocityY);
					break;
				case DirectInputAxis.UnknownV02:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AngularVelocityZ);
					break;
				case DirectInputAxis.UnknownV03:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.VelocitySliders[0]);
					break;
				case DirectInputAxis.UnknownV04:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.VelocitySliders[1]);
					break;
				case DirectInputAxis.UnknownV05:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AccelerationX);
					break;
				case DirectInputAxis.UnknownV06:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AccelerationY);
					break;
				case DirectInputAxis.UnknownV07:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AccelerationZ);
					break;
				case DirectInputAxis.UnknownV08:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AngularAccelerationX);
					break;
				case DirectInputAxis.UnknownV09:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AngularAccelerationY);
					break;
				case DirectInputAxis.UnknownV10:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AngularAccelerationZ);
					break;
				case DirectInputAxis.UnknownV11:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AccelerationSliders[0]);
					break;
				case DirectInputAxis.UnknownV12:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.AccelerationSliders[1]);
					break;
				case DirectInputAxis.UnknownV13:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.ForceX);
					break;
				case DirectInputAxis.UnknownV14:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.ForceY);
					break;
				case DirectInputAxis.UnknownV15:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.ForceZ);
					break;
				case DirectInputAxis.UnknownV16:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.TorqueX);
					break;
				case DirectInputAxis.UnknownV17:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.TorqueY);
					break;
				case DirectInputAxis.UnknownV18:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.TorqueZ);
					break;
				case DirectInputAxis.UnknownV19:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.ForceSliders[0]);
					break;
				case DirectInputAxis.UnknownV20:
					v = NormalizeRawAxis(SourceJoystick.CurrentState.ForceSliders[1]);
					break;
				default:
					// Axes with no case here read 0. This covers any value that GetAxisValue or
					// IsButtonPressed passes in without a matching member.
					return 0.0f; // not a valid axis in this context
			}
			return v;
		}

		// Returns if a mapped button element is pressed
		private bool IsButtonPressed(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base a, bool[] b, int[] n) {
			switch (a.sourceType) {
				case HardwareElementSourceTypeWithHat.Button:
					{
						// Value is a button

						if (a.ignoreIfButtonsActive) { // Check blocking buttons
							for (int j = 0; j < a.ignoreIfButtonsActiveButtons.Length; j++) {
								// If any listed blocking button is held, the button reads as
								// released. No other check happens first.
								if (b[a.ignoreIfButtonsActiveButtons[j]]) return false;
							}
						}

						if (a.requireMultipleButtons) { // enough buttons must be active to be considered button pressed

							// Check required buttons
							var k = false;
							// Every listed required button must be held. An empty list leaves k
							// false, so a button with no required buttons is never pressed.
							for (int j = 0; j < a.requiredButtons.Length; j++) {
								if (!b[a.requiredButtons[j]]) return false;
								k = true;
							}
							if (k) return true;
							return false;
						} else {
							// Single button to trigger button

							var j = a.sourceButton;
							if (j < 0 || j >= buttonBase) return false; // invalid value
							const int k = 128;
							if (j < k) {
								// In the raw value range
								var n3 = b[j];
								return n3;
							} else {
								// Outside the raw value range

								return false;
							}
						}
					}

				case HardwareElementSourceTypeWithHat.Axis:
					{
						// The accepted range here is 1 to 32 inclusive, while GetAxisValue accepts
						// only 1 to 31. Axis 0 is always rejected.
						if (a.sourceAxis > 0 && a.sourceAxis <= 32) {
							// Value is an axis

							var s = GetDirectInputAxisValue((DirectInputAxis)a.sourceAxis);
							// A reading whose magnitude is at or under the dead zone counts as
							// released. With a dead zone of 0.2, a reading of -0.15 is released
							// even for the negative pole.
							if (MathTools.Abs(s) <= a.axisDeadZone) return false;
							// Any pole other than Positive is treated as the negative pole, so a
							// positive reading releases it.
							if (a.sourceAxisPole != Rewired.Pole.Positive) {
								if (s > 0.0f) return false;
							} else {
								if (s < 0.0f) return false;
							}
							return true;
						} else {
							return false; // invalid value
						}
					}

				case HardwareElementSourceTypeWithHat.Hat:
					var t = a.sourceHat;

					// Value is a hat (e.g. POV) and direction

					if (t >= 0 && t < hatCount) {

						// Only the first four hats have state in n. Any hat index above 3 reads as
						// released even when it is under hatCount.
						if (t < 4) {
							// Within range

							switch (a.sourceHatDirection) {
								// The direction indices run clockwise from Up at 0: the diagonals
								// are odd (UpRight 1 through UpLeft 7) and the cardinal directions
								// are even.
								case Rewired.Data.Mapping.HatDirection.Up:
									return IsHatPressed(n[t], 0, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.Right:
									return IsHatPressed(n[t], 2, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.Down:
									return IsHatPressed(n[t], 4, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.Left:
									return IsHatPressed(n[t], 6, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.UpRight:
									return IsHatPressed(n[t], 1, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.DownRight:
									return IsHatPressed(n[t], 3, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.DownLeft:
									return IsHatPressed(n[t], 5, a.sourceHatType);
								case Rewired.Data.Mapping.HatDirection.UpLeft:
									return IsHatPressed(n[t], 7, a.sourceHatType);
								default:
									return false;
							}
						} else { // new (hat 5 or more)

							return false;
						}
					} else {
						return false; // invalid value
					}

				case HardwareElementSourceTypeWithHat.CustomCalculation:
					{
						// This is a custom calculation

						var c = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculation;
						if (c == null) return false;
						var m = (Rewired.Utils.Classes.SerializedMethod)c;
						// Button calculations must also declare a Float result type. The result is
						// then read as a truth value on the last line.
						if (m.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
						var o = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)a).customCalculationSourceData;
						if (o == null) return false;
						for (int p = 0; p < o.Length; p++) {
							if (o[p] == null) continue;
							switch ((HardwareElementSourceTypeWithHat)o[p].sourceType) {
								case HardwareElementSourceTypeWithHat.Button:
									bool z;
									if (TryGetCustomButton(o[p], b, out z)) {
										// Button sources are fed to the calculation as 1.0 for
										// held and 0.0 for released.
										m.AddData(z ? 1.0f : 0.0f);
									}
									break;
								case HardwareElementSourceTypeWithHat.Axis:
									float w;
									if (TryGetCustomAxis(o[p], out w)) {
										// An axis source counts only as on or off, so 1.0 is added
										// for any nonzero value, including a negative one. Its
										// magnitude and direction are not passed on.
										m.AddData(w != 0.0f ? 1.0f : 0.0f);
									}
									break;
							}
						}
						var x = m.Process();
						// If Process reports failure, the button reads as released no matter what
						// was fed to it.
						if (!x) return false;
						if (m.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float) return false;
						// Any nonzero float result counts as pressed, so a calculation that
						// returns -0.5 still presses the button.
						return (float)m.Result != 0.0f;
					}

				default:
					return false;
			}
		}

		// Get the float value of a raw Joystick axis between -1.0f and 1.0f
		private float NormalizeRawAxis(int a) {
			// A zero reading returns exactly 0 at once, so a centered axis never carries a sign.
			if (a == 0) return 0.0f; 
			// Divides the magnitude by 65535 and reapplies the sign, so a reading of 32768 gives
			// about 0.5 and -65535 gives -1.0. Any magnitude above 65535 is clamped to 1.0 on the
			// next line.
			float f = MathTools.Abs(a) / 65535f * MathTools.Sign((float)a);
			return MathTools.Clamp(f, -1.0f, 1.0f);
		}
	}
}
