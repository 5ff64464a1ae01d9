/*
 * Turns one joystick's current button and hat arrays and its buffered axis readings into mapped
 * axis values and pressed states for hardware map elements. ReadAxisValue and IsButtonPressed both
 * branch on the element's source type: axis, button, hat or custom. Axis sources read through
 * ReadDirectAxisValue, and hat sources go through GetHatAxisValue or IsHatDirectionActive. Custom
 * sources pass per-source values to a CustomCalculation and then run it. Hat values follow
 * DirectInput POV angles in hundredths of a degree, and negative means centered. An out-of-range
 * index, missing data or failed calculation yields 0 or false instead of throwing.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputManager
{
	private partial class DeviceIdentity : IInputManagerJoystick, IInputManagerJoystickPublic
	{
		/// <summary>
		/// Returns the mapped value of an axis element, reading buttons and hats from the caller's
		/// arrays for this poll; every unusable source gives 0 rather than an error.
		/// </summary>
		private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base element, bool[] buttons, int[] hats)
		{
			if (element.sourceType == HardwareElementSourceTypeWithHat.Axis)
			{
				// Only axis codes 1 through 32 are read; 0, negatives and larger codes give 0
				// before the cast to DirectInputAxis.
				if (element.sourceAxis <= 0 || element.sourceAxis > 32)
				{
					return 0f;
				}
				return this.ReadDirectAxisValue((DirectInputAxis)element.sourceAxis);
			}
			if (element.sourceType == HardwareElementSourceTypeWithHat.Button)
			{
				int sourceButton = element.sourceButton;
				// The index must be below both the device's button count and 128, so the buttons
				// array is only read inside both bounds.
				if (sourceButton < 0 || sourceButton >= this.ButtonCount || sourceButton >= 128)
				{
					return 0f;
				}
				if (!buttons[sourceButton])
				{
					return 0f;
				}
				// A held button gives full deflection, signed by buttonAxisContribution; a
				// released button gives 0.
				if (element.buttonAxisContribution == Pole.Positive)
				{
					return 1f;
				}
				return -1f;
			}
			if (element.sourceType == HardwareElementSourceTypeWithHat.Hat)
			{
				int sourceHat = element.sourceHat;
				// The hat index is bounded by the device's hat count and by 4.
				if (sourceHat < 0 || sourceHat >= this.HatCount || sourceHat >= 4)
				{
					return 0f;
				}
				int hatValue = hats[sourceHat];
				// A negative hat value means the hat is centered, which maps to 0.
				if (hatValue < 0)
				{
					return 0f;
				}
				float value = this.GetHatAxisValue(hatValue, element.sourceHatDirection);
				// Half-range filter: Positive drops negative values, and any other non-Full range
				// drops positive ones. For example, a hat pointing down on a vertical element
				// gives -1, which a Positive range turns into 0.
				if (element.sourceHatRange != AxisRange.Full)
				{
					if (element.sourceHatRange == AxisRange.Positive)
					{
						if (value < 0f)
						{
							return 0f;
						}
					}
					else if (value > 0f)
					{
						return 0f;
					}
				}
				// Inversion comes after range clipping, so a Positive-range inverted hat yields
				// only 0 or -1.
				if (element.invert)
				{
					value *= -1f;
				}
				return value;
			}
			if (element.sourceType != HardwareElementSourceTypeWithHat.Custom)
			{
				return 0f;
			}
			CustomCalculation calculation = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
			if (calculation == null)
			{
				return 0f;
			}
			if (calculation.ResultType != TypeWrapper.DataType.Float)
			{
				return 0f;
			}
			HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] customCalculationSourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
			if (customCalculationSourceData == null)
			{
				return 0f;
			}
			// Only non-null axis sources are fed, and button sources are ignored here. A source
			// whose calibrated value can't be read is skipped, so the calculation may get fewer
			// values than there are entries.
			for (int i = 0; i < customCalculationSourceData.Length; i++)
			{
				if (customCalculationSourceData[i] == null || customCalculationSourceData[i].sourceType != HardwareElementSourceTypeWithHat.Axis)
				{
					continue;
				}
				float sourceValue;
				if (this.TryGetCalibratedValue(customCalculationSourceData[i], out sourceValue))
				{
					calculation.AddData(sourceValue);
				}
			}
			// A failed Process or a non-float result gives 0 instead of a partial value.
			if (!((SerializedMethod)calculation).Process())
			{
				return 0f;
			}
			if (calculation.Result.type != TypeWrapper.DataType.Float)
			{
				return 0f;
			}
			return (float)calculation.Result;
		}

		/// <summary>
		/// Maps a DirectInput axis code to a field of the input buffer. The pairing does not follow
		/// the names: X reads PrimaryAxisW and Y reads SecondaryAxisX. Check the case itself before
		/// relying on which field an axis reads. Codes not listed give 0.
		/// </summary>
		private float ReadDirectAxisValue(DirectInputAxis axis)
		{
			float result;
			switch (axis)
			{
			case DirectInputAxis.X:
				result = this.InputBuffer.ProcessorAccess.PrimaryAxisW;
				break;
			case DirectInputAxis.Y:
				result = this.InputBuffer.ProcessorAccess.SecondaryAxisX;
				break;
			case DirectInputAxis.Z:
				result = this.InputBuffer.ProcessorAccess.SecondaryAxisY;
				break;
			case DirectInputAxis.X_Rotation:
				result = this.InputBuffer.ProcessorAccess.AuxAxisX;
				break;
			case DirectInputAxis.Y_Rotation:
				result = this.InputBuffer.ProcessorAccess.AuxAxisY;
				break;
			case DirectInputAxis.Z_Rotation:
				result = this.InputBuffer.ProcessorAccess.AuxAxisZ;
				break;
			case DirectInputAxis.Slider0:
				result = this.InputBuffer.ProcessorAccess.AxisValues[0];
				break;
			case DirectInputAxis.Slider1:
				result = this.InputBuffer.ProcessorAccess.AxisValues[1];
				break;
			case DirectInputAxis.X_Velocity:
				result = this.InputBuffer.ProcessorAccess.PrimaryAxisX;
				break;
			case DirectInputAxis.Y_Velocity:
				result = this.InputBuffer.ProcessorAccess.PrimaryAxisY;
				break;
			case DirectInputAxis.Z_Velocity:
				result = this.InputBuffer.ProcessorAccess.PrimaryAxisZ;
				break;
			case DirectInputAxis.X_AngularVelocity:
				result = this.InputBuffer.ProcessorAccess.ExtraAxisX;
				break;
			case DirectInputAxis.Y_AngularVelocity:
				result = this.InputBuffer.ProcessorAccess.ExtraAxisY;
				break;
			case DirectInputAxis.Z_AngularVelocity:
				result = this.InputBuffer.ProcessorAccess.ExtraAxisZ;
				break;
			case DirectInputAxis.VelocitySlider0:
				result = this.InputBuffer.ProcessorAccess.HatValues[0];
				break;
			case DirectInputAxis.VelocitySlider1:
				result = this.InputBuffer.ProcessorAccess.HatValues[1];
				break;
			case DirectInputAxis.X_Acceleration:
				result = this.InputBuffer.ProcessorAccess.GyroX;
				break;
			case DirectInputAxis.Y_Acceleration:
				result = this.InputBuffer.ProcessorAccess.GyroY;
				break;
			case DirectInputAxis.Z_Acceleration:
				result = this.InputBuffer.ProcessorAccess.GyroZ;
				break;
			case DirectInputAxis.X_AngularAcceleration:
				result = this.InputBuffer.ProcessorAccess.GyroW;
				break;
			case DirectInputAxis.Y_AngularAcceleration:
				result = this.InputBuffer.ProcessorAccess.AccelX;
				break;
			case DirectInputAxis.Z_AngularAcceleration:
				result = this.InputBuffer.ProcessorAccess.AccelY;
				break;
			case DirectInputAxis.AccelerationSlider0:
				result = this.InputBuffer.ProcessorAccess.MotionValues[0];
				break;
			case DirectInputAxis.AccelerationSlider1:
				result = this.InputBuffer.ProcessorAccess.MotionValues[1];
				break;
			case DirectInputAxis.X_Force:
				result = this.InputBuffer.ProcessorAccess.Slider0;
				break;
			case DirectInputAxis.Y_Force:
				result = this.InputBuffer.ProcessorAccess.Slider1;
				break;
			case DirectInputAxis.Z_Force:
				result = this.InputBuffer.ProcessorAccess.Slider2;
				break;
			case DirectInputAxis.X_Torque:
				result = this.InputBuffer.ProcessorAccess.Slider3;
				break;
			case DirectInputAxis.Y_Torque:
				result = this.InputBuffer.ProcessorAccess.Slider4;
				break;
			case DirectInputAxis.Z_Torque:
				result = this.InputBuffer.ProcessorAccess.Slider5;
				break;
			case DirectInputAxis.ForceSlider0:
				result = this.InputBuffer.ProcessorAccess.SliderValues[0];
				break;
			case DirectInputAxis.ForceSlider1:
				result = this.InputBuffer.ProcessorAccess.SliderValues[1];
				break;
			default:
				result = 0f;
				break;
			}
			return result;
		}

		/// <summary>
		/// Decides whether a button element is active this poll from a button, an axis past its
		/// dead zone, a hat direction or a custom calculation.
		/// </summary>
		private bool IsButtonPressed(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element, bool[] buttons, int[] hats)
		{
			if (element.sourceType == HardwareElementSourceTypeWithHat.Button)
			{
				// If any button on the ignore list is held, the element reports not pressed, even
				// when its own source is down.
				if (element.ignoreIfButtonsActive)
				{
					for (int i = 0; i < element.ignoreIfButtonsActiveButtons.Length; i++)
					{
						if (buttons[element.ignoreIfButtonsActiveButtons[i]])
						{
							return false;
						}
					}
				}
				// Every listed button must be held. An empty list leaves anyPressed false, so it
				// counts as not pressed.
				if (element.requireMultipleButtons)
				{
					bool anyPressed = false;
					for (int i = 0; i < element.requiredButtons.Length; i++)
					{
						if (!buttons[element.requiredButtons[i]])
						{
							return false;
						}
						anyPressed = true;
					}
					return anyPressed;
				}
				int sourceButton = element.sourceButton;
				if (sourceButton >= 0 && sourceButton < this.ButtonCount && sourceButton < 128)
				{
					return buttons[sourceButton];
				}
				return false;
			}
			if (element.sourceType == HardwareElementSourceTypeWithHat.Axis)
			{
				if (element.sourceAxis <= 0 || element.sourceAxis > 32)
				{
					return false;
				}
				float value = this.ReadDirectAxisValue((DirectInputAxis)element.sourceAxis);
				// The dead zone is inclusive, so |value| equal to axisDeadZone is still released.
				if (MathTools.Abs(value) <= element.axisDeadZone)
				{
					return false;
				}
				// Past the dead zone, a Positive pole needs a non-negative value and a Negative
				// pole a non-positive one. For example, with a dead zone of 0.2, a value of -0.5
				// is active only for a Negative pole.
				if (element.sourceAxisPole == Pole.Positive)
				{
					return !(value < 0f);
				}
				return !(value > 0f);
			}
			if (element.sourceType == HardwareElementSourceTypeWithHat.Hat)
			{
				int sourceHat = element.sourceHat;
				if (sourceHat < 0 || sourceHat >= this.HatCount || sourceHat >= 4)
				{
					return false;
				}
				int hatValue = hats[sourceHat];
				if (hatValue < 0)
				{
					return false;
				}
				Rewired.Data.Mapping.HatDirection sourceHatDirection = element.sourceHatDirection;
				// Each direction becomes an eighth of the circle, 0 to 7 clockwise from Up.
				// IsHatDirectionActive multiplies it by 4500, so Right, at 2, targets 9000.
				switch (sourceHatDirection)
				{
				case Rewired.Data.Mapping.HatDirection.Up:
					return this.IsHatDirectionActive(hatValue, 0, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.Right:
					return this.IsHatDirectionActive(hatValue, 2, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.Down:
					return this.IsHatDirectionActive(hatValue, 4, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.Left:
					return this.IsHatDirectionActive(hatValue, 6, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.UpRight:
					return this.IsHatDirectionActive(hatValue, 1, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.DownRight:
					return this.IsHatDirectionActive(hatValue, 3, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.DownLeft:
					return this.IsHatDirectionActive(hatValue, 5, element.sourceHatType);
				case Rewired.Data.Mapping.HatDirection.UpLeft:
					return this.IsHatDirectionActive(hatValue, 7, element.sourceHatType);
				}
				return false;
			}
			if (element.sourceType != HardwareElementSourceTypeWithHat.Custom)
			{
				return false;
			}
			CustomCalculation calculation = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculation;
			if (calculation == null)
			{
				return false;
			}
			if (calculation.ResultType != TypeWrapper.DataType.Float)
			{
				return false;
			}
			HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] customCalculationSourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)element).customCalculationSourceData;
			if (customCalculationSourceData == null)
			{
				return false;
			}
			// Each button source adds 1 or 0, and each axis source adds 1 when its calibrated
			// value is non-zero. The calculation therefore sees boolean inputs as floats, and
			// other source types are skipped.
			for (int i = 0; i < customCalculationSourceData.Length; i++)
			{
				if (customCalculationSourceData[i] == null)
				{
					continue;
				}
				switch (customCalculationSourceData[i].sourceType)
				{
				case HardwareElementSourceTypeWithHat.Button:
				{
					bool pressed;
					if (this.TryReadButtonSource(customCalculationSourceData[i], buttons, out pressed))
					{
						calculation.AddData(pressed ? 1f : 0f);
					}
					break;
				}
				case HardwareElementSourceTypeWithHat.Axis:
				{
					float axisValue;
					if (this.TryGetCalibratedValue(customCalculationSourceData[i], out axisValue))
					{
						calculation.AddData((axisValue != 0f) ? 1f : 0f);
					}
					break;
				}
				}
			}
			if (!((SerializedMethod)calculation).Process())
			{
				return false;
			}
			if (calculation.Result.type != TypeWrapper.DataType.Float)
			{
				return false;
			}
			// Any non-zero float result counts as pressed.
			return (float)calculation.Result != 0f;
		}

		/// <summary>
		/// Tests whether a POV angle matches one of the eight directions under the given hat type.
		/// For unknown controllers, HandleForced4WayHatsOnUnknownControllers may change hatType, or
		/// reject the direction by returning false.
		/// </summary>
		private bool IsHatDirectionActive(int hatValue, int direction, HatType hatType)
		{
			if (hatValue < 0)
			{
				return false;
			}
			if (this.HardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType))
			{
				return false;
			}
			int step = 4500;
			int target = step * direction;
			// An eight-way hat needs the exact angle, for example 9000 for Right. After that
			// match, the range test below always passes, and Up never needs the wrap because its
			// angle must be 0.
			if (hatType == HatType.EightWay && hatValue != target)
			{
				return false;
			}
			int wrapThreshold;
			int tolerance;
			// With a four-way hat, the tolerance of 9000 makes the open range take in both
			// neighboring diagonals. Right accepts 4500 through 13500 but not 0 or 18000.
			if (hatType == HatType.EightWay)
			{
				wrapThreshold = 31500;
				tolerance = 4500;
			}
			else
			{
				wrapThreshold = 27000;
				tolerance = 9000;
			}
			// Only Up straddles 0. Angles above the threshold become negative, so 31500 becomes
			// -4500, which falls inside Up's four-way range of (-9000, 9000).
			if (direction == 0 && hatValue > wrapThreshold)
			{
				hatValue -= 36000;
			}
			return hatValue < target + tolerance && hatValue > target - tolerance;
		}

		/// <summary>
		/// Projects a POV angle onto one axis as -1, 0 or 1. For example, 4500 (up-right) gives 1
		/// vertically and 1 horizontally.
		/// </summary>
		private float GetHatAxisValue(int hatValue, Rewired.Data.Mapping.AxisDirection direction)
		{
			if (hatValue < 0)
			{
				return 0f;
			}
			if (direction == Rewired.Data.Mapping.AxisDirection.Vertical)
			{
				// Vertical: the upper half, including exactly 0, gives 1 and the lower half gives
				// -1. Exactly 9000 or 27000 (pure right or left) gives 0.
				if (hatValue > 27000 || hatValue < 9000)
				{
					return 1f;
				}
				if (hatValue < 27000 && hatValue > 9000)
				{
					return -1f;
				}
				return 0f;
			}
			// Horizontal: angles strictly between 0 and 18000 are right and give 1, and angles
			// above 18000 are left and give -1. Exactly 0 or 18000 gives 0.
			if (hatValue > 0 && hatValue < 18000)
			{
				return 1f;
			}
			if (hatValue > 18000)
			{
				return -1f;
			}
			return 0f;
		}

		/// <summary>
		/// Reads a custom-calculation button source. It returns false for non-button sources and
		/// for indexes outside the button count or 128, and pressed is meaningful only when it
		/// returns true.
		/// </summary>
		private bool TryReadButtonSource(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] buttons, out bool pressed)
		{
			pressed = false;
			if (source.sourceType != HardwareElementSourceTypeWithHat.Button)
			{
				return false;
			}
			int sourceButton = source.sourceButton;
			if (sourceButton < 0 || sourceButton >= this.ButtonCount)
			{
				return false;
			}
			if (sourceButton >= 128)
			{
				return false;
			}
			pressed = buttons[sourceButton];
			return true;
		}
	}
}
