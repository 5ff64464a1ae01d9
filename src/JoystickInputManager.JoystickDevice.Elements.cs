internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource
{
	private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
	{
		/// <summary>
		/// Converts one mapped element into an axis value by its source type: an Axis source reads
		/// the device state, a Button source gives 1 or -1 when pressed, a Hat source goes through
		/// HatAxisValue, and a Custom source runs the element's calculation. Any unknown type or
		/// rejected index ends at the final return of 0.
		/// </summary>
		private float ReadAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hats)
		{
			if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
			{
				// Only source axes 1 through 32 inclusive are read. Zero, negative or larger
				// numbers skip the cast and fall through to return 0.
				if (element.sourceAxis > 0)
				{
					if (element.sourceAxis <= 32)
					{
						return this.ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
					}
				}
			}
			else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
			{
				int buttonIndex = element.sourceButton;
				if (buttonIndex >= 0)
				{
					if (buttonIndex < this.HardwareButtonCount)
					{
						// The button must be below both the device's HardwareButtonCount and 128, so the
						// buttons array is only indexed inside both limits.
						if (buttonIndex < 128)
						{
							bool pressed = buttons[buttonIndex];
							if (!pressed)
							{
								return 0f;
							}
							// A pressed button gives 1 only for a Positive contribution. Any other
							// pole gives -1.
							if (element.buttonAxisContribution == Rewired.Pole.Positive)
							{
								return 1f;
							}
							return -1f;
						}
					}
				}
			}
			else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
			{
				int hatIndex = element.sourceHat;
				// The hat index must be below both HardwareHatCount and 4, so the hats array is
				// only read inside both limits.
				if (hatIndex >= 0 && hatIndex < this.HardwareHatCount && hatIndex < 4)
				{
					int hatValue = hats[hatIndex];
					// A negative hat value returns 0 before HatAxisValue is called.
					if (hatValue < 0)
					{
						return 0f;
					}
					float value;
					// Only Vertical is passed as vertical. Every other direction value is read as
					// Horizontal.
					if (element.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Vertical)
					{
						value = this.HatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Vertical);
					}
					else
					{
						value = this.HatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Horizontal);
					}
					// The range filter runs before inversion. Positive keeps values of 0 or more,
					// Full keeps everything, and any other range keeps values of 0 or less. So a
					// Positive range with invert set turns a hat value of 1 into -1.
					if (element.sourceHatRange == Rewired.AxisRange.Positive)
					{
						if (value < 0f)
						{
							return 0f;
						}
					}
					else if (element.sourceHatRange != Rewired.AxisRange.Full)
					{
						if (value > 0f)
						{
							return 0f;
						}
					}
					if (element.invert)
					{
						value *= -1f;
					}
					return value;
				}
			}
			else if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
			{
				// The explicit cast to Element is needed to reach the calculation data; it throws
				// if the element is not of that type.
				Rewired.Data.Mapping.CustomCalculation customCalculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
				if (!(customCalculation == null))
				{
					// Only calculations that declare a Float result are run. Any other result type
					// falls through to return 0.
					if (customCalculation.ResultType == Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
					{
						Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] customCalculationSourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
						if (customCalculationSourceData == null)
						{
							return 0f;
						}
						// Data is added in array order. Null entries, non-Axis sources and axes
						// that ReadCustomAxis rejects add nothing, so the calculation may receive
						// fewer values than there are entries.
						for (int index = 0; index < customCalculationSourceData.Length; index++)
						{
							if (customCalculationSourceData[index] != null)
							{
								Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)customCalculationSourceData[index].sourceType;
								if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
								{
									float sourceValue;
									if (this.ReadCustomAxis(customCalculationSourceData[index], out sourceValue))
									{
										customCalculation.AddData(sourceValue);
									}
								}
							}
						}
						// A failed Process, or a result whose runtime type is not Float, yields 0
						// rather than a partial value.
						if (!customCalculation.Process())
						{
							return 0f;
						}
						if (customCalculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
						{
							return 0f;
						}
						return (float)customCalculation.Result;
					}
				}
			}
			return 0f;
		}

		/// <summary>
		/// Maps each listed axis to its field in Reader.CurrentState and scales it with
		/// NormalizeAxis. Slider pairs read indexes 0 and 1 of their arrays. Any axis value not
		/// listed returns 0.
		/// </summary>
		private float ReadDirectInputAxis(Rewired.Platforms.DirectInputAxis axis)
		{
			switch (axis)
			{
			case Rewired.Platforms.DirectInputAxis.X:
				return this.NormalizeAxis(this.Reader.CurrentState.lX);
			case Rewired.Platforms.DirectInputAxis.Y:
				return this.NormalizeAxis(this.Reader.CurrentState.lY);
			case Rewired.Platforms.DirectInputAxis.Z:
				return this.NormalizeAxis(this.Reader.CurrentState.lZ);
			case Rewired.Platforms.DirectInputAxis.RotationX:
				return this.NormalizeAxis(this.Reader.CurrentState.lRx);
			case Rewired.Platforms.DirectInputAxis.RotationY:
				return this.NormalizeAxis(this.Reader.CurrentState.lRy);
			case Rewired.Platforms.DirectInputAxis.RotationZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lRz);
			case Rewired.Platforms.DirectInputAxis.Slider0:
				return this.NormalizeAxis(this.Reader.CurrentState.rglSlider[0]);
			case Rewired.Platforms.DirectInputAxis.Slider1:
				return this.NormalizeAxis(this.Reader.CurrentState.rglSlider[1]);
			case Rewired.Platforms.DirectInputAxis.VelocityX:
				return this.NormalizeAxis(this.Reader.CurrentState.lVX);
			case Rewired.Platforms.DirectInputAxis.VelocityY:
				return this.NormalizeAxis(this.Reader.CurrentState.lVY);
			case Rewired.Platforms.DirectInputAxis.VelocityZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lVZ);
			case Rewired.Platforms.DirectInputAxis.AngularVelocityX:
				return this.NormalizeAxis(this.Reader.CurrentState.lVRx);
			case Rewired.Platforms.DirectInputAxis.AngularVelocityY:
				return this.NormalizeAxis(this.Reader.CurrentState.lVRy);
			case Rewired.Platforms.DirectInputAxis.AngularVelocityZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lVRz);
			case Rewired.Platforms.DirectInputAxis.VelocitySlider0:
				return this.NormalizeAxis(this.Reader.CurrentState.rglVSlider[0]);
			case Rewired.Platforms.DirectInputAxis.VelocitySlider1:
				return this.NormalizeAxis(this.Reader.CurrentState.rglVSlider[1]);
			case Rewired.Platforms.DirectInputAxis.AccelerationX:
				return this.NormalizeAxis(this.Reader.CurrentState.lAX);
			case Rewired.Platforms.DirectInputAxis.AccelerationY:
				return this.NormalizeAxis(this.Reader.CurrentState.lAY);
			case Rewired.Platforms.DirectInputAxis.AccelerationZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lAZ);
			case Rewired.Platforms.DirectInputAxis.AngularAccelerationX:
				return this.NormalizeAxis(this.Reader.CurrentState.lARx);
			case Rewired.Platforms.DirectInputAxis.AngularAccelerationY:
				return this.NormalizeAxis(this.Reader.CurrentState.lARy);
			case Rewired.Platforms.DirectInputAxis.AngularAccelerationZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lARz);
			case Rewired.Platforms.DirectInputAxis.AccelerationSlider0:
				return this.NormalizeAxis(this.Reader.CurrentState.rglASlider[0]);
			case Rewired.Platforms.DirectInputAxis.AccelerationSlider1:
				return this.NormalizeAxis(this.Reader.CurrentState.rglASlider[1]);
			case Rewired.Platforms.DirectInputAxis.ForceX:
				return this.NormalizeAxis(this.Reader.CurrentState.lFX);
			case Rewired.Platforms.DirectInputAxis.ForceY:
				return this.NormalizeAxis(this.Reader.CurrentState.lFY);
			case Rewired.Platforms.DirectInputAxis.ForceZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lFZ);
			case Rewired.Platforms.DirectInputAxis.TorqueX:
				return this.NormalizeAxis(this.Reader.CurrentState.lFRx);
			case Rewired.Platforms.DirectInputAxis.TorqueY:
				return this.NormalizeAxis(this.Reader.CurrentState.lFRy);
			case Rewired.Platforms.DirectInputAxis.TorqueZ:
				return this.NormalizeAxis(this.Reader.CurrentState.lFRz);
			case Rewired.Platforms.DirectInputAxis.ForceSlider0:
				return this.NormalizeAxis(this.Reader.CurrentState.rglFSlider[0]);
			case Rewired.Platforms.DirectInputAxis.ForceSlider1:
				return this.NormalizeAxis(this.Reader.CurrentState.rglFSlider[1]);
			}
			return 0f;
		}

		/// <summary>
		/// Decides whether a mapped element counts as pressed. Button sources use the buttons
		/// array, Axis sources compare against a dead zone and pole, Hat sources use IsHatPressed,
		/// and Custom sources run the calculation and test for a non-zero result.
		/// </summary>
		private bool EvaluateButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats)
		{
			if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
			{
				// The ignore list is checked first. If any listed button is down, the element is
				// off, even when its required buttons are all held.
				if (element.ignoreIfButtonsActive)
				{
					for (int index = 0; index < element.ignoreIfButtonsActiveButtons.Length; index++)
					{
						if (buttons[element.ignoreIfButtonsActiveButtons[index]])
						{
							return false;
						}
					}
				}
				// When multiple buttons are required, sourceButton is never consulted. Every
				// listed button must be down, and an empty list returns false. For example,
				// required buttons {2, 5} are true only while both are held.
				if (element.requireMultipleButtons)
				{
					bool anyRequired = false;
					for (int index = 0; index < element.requiredButtons.Length; index++)
					{
						if (!buttons[element.requiredButtons[index]])
						{
							return false;
						}
						anyRequired = true;
					}
					if (!anyRequired)
					{
						return false;
					}
					return true;
				}
				// A single source button is read with the same limits as in ReadAxisValue: it must
				// be 0 or more, below HardwareButtonCount and below 128.
				int buttonIndex = element.sourceButton;
				if (buttonIndex >= 0)
				{
					if (buttonIndex < this.HardwareButtonCount)
					{
						if (buttonIndex < 128)
						{
							return buttons[buttonIndex];
						}
					}
				}
			}
			else
			{
				// The nested negations route Axis to the else branch below, Hat to the hat branch,
				// and Custom to the calculation. Any other type returns false.
				if (element.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
				{
					if (element.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
					{
						if (element.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
						{
							return false;
						}
						Rewired.Data.Mapping.CustomCalculation customCalculation = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
						if (customCalculation == null)
						{
							return false;
						}
						// Button calculations also require a Float result type; they are fed 1 or
						// 0 and their result is then tested against zero.
						if (customCalculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
						{
							return false;
						}
						Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] customCalculationSourceData = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
						if (customCalculationSourceData == null)
						{
							return false;
						}
						// Button sources add 1 or 0 through ReadCustomButton. Axis sources add 1
						// for any non-zero reading, so an axis at -0.3 adds 1. Null entries, other
						// source types and failed reads add nothing.
						for (int index = 0; index < customCalculationSourceData.Length; index++)
						{
							if (!(customCalculationSourceData[index] == null))
							{
								Rewired.Data.Mapping.HardwareElementSourceTypeWithHat sourceType = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)customCalculationSourceData[index].sourceType;
								if (sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
								{
									if (sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
									{
										float axisValue;
										if (this.ReadCustomAxis(customCalculationSourceData[index], out axisValue))
										{
											customCalculation.AddData((axisValue != 0f) ? 1f : 0f);
										}
									}
								}
								else
								{
									bool buttonValue;
									if (this.ReadCustomButton(customCalculationSourceData[index], buttons, out buttonValue))
									{
										customCalculation.AddData(buttonValue ? 1f : 0f);
									}
								}
							}
						}
						if (!customCalculation.Process())
						{
							return false;
						}
						if (customCalculation.Result.type != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
						{
							return false;
						}
						// Any non-zero float result counts as pressed, whatever its sign.
						return (float)customCalculation.Result != 0f;
					}
					else
					{
						// A hat index outside the device's hat count is rejected here. An index of
						// 4 or more passes this check but skips the switch and ends at the final
						// return of false.
						int hatIndex = element.sourceHat;
						if (hatIndex < 0 || hatIndex >= this.HardwareHatCount)
						{
							return false;
						}
						if (hatIndex < 4)
						{
							// The eight directions are passed to IsHatPressed as 0 to 7, going
							// clockwise from Up: Up is 0, Right is 2, Down is 4 and Left is 6. The
							// element's sourceHatType is forwarded unchanged. A direction outside
							// the switch also ends at the final return of false.
							switch (element.sourceHatDirection)
							{
							case Rewired.Data.Mapping.HatDirection.Up:
								return this.IsHatPressed(hats[hatIndex], 0, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.UpRight:
								return this.IsHatPressed(hats[hatIndex], 1, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.Right:
								return this.IsHatPressed(hats[hatIndex], 2, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.DownRight:
								return this.IsHatPressed(hats[hatIndex], 3, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.Down:
								return this.IsHatPressed(hats[hatIndex], 4, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.DownLeft:
								return this.IsHatPressed(hats[hatIndex], 5, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.Left:
								return this.IsHatPressed(hats[hatIndex], 6, element.sourceHatType);
							case Rewired.Data.Mapping.HatDirection.UpLeft:
								return this.IsHatPressed(hats[hatIndex], 7, element.sourceHatType);
							}
						}
					}
				}
				else
				{
					// Axis sources use the same 1 to 32 range as ReadAxisValue.
					if (element.sourceAxis <= 0)
					{
						return false;
					}
					if (element.sourceAxis > 32)
					{
						return false;
					}
					float axisValue = this.ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)element.sourceAxis);
					// The dead-zone test is inclusive. With axisDeadZone 0.2, a reading of exactly
					// 0.2 is off, while 0.25 passes on to the pole check.
					if (Rewired.Utils.MathTools.Abs(axisValue) <= element.axisDeadZone)
					{
						return false;
					}
					// A Positive pole rejects negative readings, and any other pole rejects
					// positive ones. Zero can only pass when the dead zone is negative.
					if (element.sourceAxisPole == Rewired.Pole.Positive)
					{
						if (axisValue < 0f)
						{
							return false;
						}
					}
					else if (axisValue > 0f)
					{
						return false;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Divides the magnitude by 65535, restores the sign and clamps the result to the range -1
		/// to 1. For example, 32767 gives about 0.49999, 65535 gives 1, and -70000 clamps to -1.
		/// Zero returns early without going through the division.
		/// </summary>
		private float NormalizeAxis(int value)
		{
			if (value == 0)
			{
				return 0f;
			}
			return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign((float)value), -1f, 1f);
		}
	}
}
