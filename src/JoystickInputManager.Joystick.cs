/*
 * Helpers for a joystick wrapper that decode hat readings, read custom button and axis sources,
 * describe the device through Rewired hardware info, and handle disposal. Hat values are angles on
 * a 36000-unit circle, with negative values meaning centered; IsHatPressed turns them into
 * direction buttons and GetHatAxisValue into -1, 0 or 1. FillControllerInfo starts from
 * FillHardwareInfo, which uses BuildHardwareIdentifier and GetControlDeviceType, so a controller
 * gets its hardware fields and its map data in one pass. Disposal sets hasPendingUpdate, so
 * SourceJoystick is disposed at most once.
 */
#pragma warning disable 0414
#pragma warning disable 0168
#pragma warning disable 0219

using System;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Utils;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
	private partial class Joystick : IInputManagerJoystick, IInputManagerJoystickPublic
	{
		private bool IsHatPressed(int value, int direction, Rewired.Data.Mapping.HatType hatType)
		{
			// A negative reading means the hat is centered, so no direction is pressed.
			if (value < 0)
			{
				return false;
			}
			// For unknown controllers the helper may rewrite hatType by reference; if it rejects
			// the direction, the button reads as not pressed.
			if (hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType))
			{
				return false;
			}
			// Directions are 4500 units apart, so direction 2 has its center at 9000.
			int step = 4500;
			int center = step * direction;
			// Eight-way hats count only an exact match, so the diagonal reading 4500 presses
			// neither direction 0 nor direction 2.
			if (hatType == Rewired.Data.Mapping.HatType.EightWay && value != center)
			{
				return false;
			}
			int wrapLimit;
			int range;
			if (hatType == Rewired.Data.Mapping.HatType.EightWay)
			{
				wrapLimit = 31500;
				range = 4500;
			}
			else
			{
				// Four-way hats accept anything strictly within 9000 of the center. Direction 2
				// takes 0 < value < 18000, so the diagonal 4500 presses both direction 0 and
				// direction 2.
				wrapLimit = 27000;
				range = 9000;
			}
			// Direction 0 straddles the wrap point: on a four-way hat, 31500 becomes -4500, which
			// lies within 9000 of center 0.
			if (direction == 0 && value > wrapLimit)
			{
				value -= 36000;
			}
			return value < center + range && value > center - range;
		}

		private float GetHatAxisValue(int value, Rewired.Data.Mapping.AxisDirection direction)
		{
			if (value < 0)
			{
				return 0f;
			}
			// The Positive direction maps readings near 0 to 1 and readings near 18000 to -1;
			// exactly 9000 or 27000 gives 0.
			if (direction == Rewired.Data.Mapping.AxisDirection.Positive)
			{
				if (value > 27000 || value < 9000)
				{
					return 1f;
				}
				if (value < 27000 && value > 9000)
				{
					return -1f;
				}
				return 0f;
			}
			// Otherwise readings in the first half circle give 1 and those in the second half give
			// -1, so 4500 returns 1 and 22500 returns -1. Exactly 0 or 18000 gives 0.
			if (value > 0 && value < 18000)
			{
				return 1f;
			}
			if (value > 18000)
			{
				return -1f;
			}
			return 0f;
		}

		private bool TryGetCustomButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, bool[] buttons, out bool value)
		{
			value = false;
			if (data.sourceType != 0)
			{
				return false;
			}
			int button = data.sourceButton;
			// The index must be below both the hardware button count and 128; otherwise false is
			// returned and value stays false.
			if (button < 0 || button >= buttonBase || button >= 128)
			{
				return false;
			}
			value = buttons[button];
			return true;
		}

		private bool TryGetCustomAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData data, out float value)
		{
			value = 0f;
			if (data.sourceType != 1)
			{
				return false;
			}
			if (data.sourceAxis <= 0)
			{
				return false;
			}
			if (data.sourceAxis >= 32)
			{
				return false;
			}
			value = GetDirectInputAxisValue((Rewired.Platforms.DirectInputAxis)data.sourceAxis);
			// Half-range sources clip the other side to 0, so a Positive range turns -0.4 into 0.
			switch (data.sourceAxisRange)
			{
			case AxisRange.Positive:
				if (value < 0f)
				{
					value = 0f;
				}
				break;
			case AxisRange.Negative:
				if (value > 0f)
				{
					value = 0f;
				}
				break;
			}
			// Simple calibration uses a fixed -1 to 1 span and MinMax uses the stored min and max.
			// DeadZone only zeroes values whose magnitude is within the dead zone, and any other
			// type leaves the value unchanged.
			if (data.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Simple)
			{
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, data.axisZero, -1f, 1f, data.axisDeadZone, data.invert, false, AxisSensitivityType.Multiplier, 1f, null);
			}
			else if (data.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.MinMax)
			{
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, data.axisZero, data.axisMin, data.axisMax, data.axisDeadZone, data.invert, false, AxisSensitivityType.Multiplier, 1f, null);
			}
			else if (data.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.DeadZone && data.axisDeadZone > 0f && Rewired.Utils.MathTools.Abs(value) <= data.axisDeadZone)
			{
				value = 0f;
			}
			return true;
		}

		private ControlDeviceType GetControlDeviceType(ControllerReportCode code)
		{
			// Report codes other than these six give Unknown.
			if (code == ControllerReportCode.ReportCode19)
			{
				return ControlDeviceType.Keyboard;
			}
			if (code == ControllerReportCode.ReportCode20)
			{
				return ControlDeviceType.Joystick;
			}
			if (code == ControllerReportCode.ReportCode21)
			{
				return ControlDeviceType.Gamepad;
			}
			if (code == ControllerReportCode.ReportCode18)
			{
				return ControlDeviceType.Mouse;
			}
			if (code == ControllerReportCode.ReportCode23)
			{
				return ControlDeviceType.Flight;
			}
			if (code == ControllerReportCode.ReportCode22)
			{
				return ControlDeviceType.Driving;
			}
			return ControlDeviceType.Unknown;
		}

		private void LoadDefaultHardwareMap()
		{
			// When the resolver finds no map, the error is logged and axisCount and buttonCount
			// keep their earlier values.
			hardwareMap = mapResolver.Invoke(CreateHardwareInfo());
			if (hardwareMap == null)
			{
				Logger.LogError((object)"Default hardware map not found!");
			}
			else
			{
				axisCount = hardwareMap.axisCount;
				buttonCount = hardwareMap.buttonCount;
			}
		}

		private void ReservedHook()
		{
		}

		private string BuildHardwareIdentifier()
		{
			// The Bluetooth name replaces baseName only when useAltName is set and the name is
			// non-empty, so the identifier differs between the two connection modes.
			return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), InputSource.GenericInputManager, (useAltName && !string.IsNullOrEmpty(bluetoothDeviceName)) ? bluetoothDeviceName : baseName, hardwareProductId, hashSalt));
		}

		private void FillHardwareInfo(Rewired.BridgedControllerHWInfo info)
		{
			info.inputManagerSource = InputSource.GenericInputManager;
			info.inputSource = info.inputManagerSource;
			info.deviceType = GetControlDeviceType(HardwareInfo);
			info.hardwareIdentifier = BuildHardwareIdentifier();
			info.hardwareAxisCount = axisBase;
			info.hardwareButtonCount = buttonBase;
			info.hardwareHatCount = hatCount;
			info.hw_productName = baseName;
			info.hw_deviceGuid = instanceGuid;
			info.hw_productId = hardwareProductId;
			info.hw_pidVid = new PidVid(hashSalt);
			info.hw_isBluetoothDevice = useAltName;
			info.hw_bluetoothDeviceName = !string.IsNullOrEmpty(bluetoothDeviceName) ? bluetoothDeviceName : string.Empty;
			info.definitionMatchTag = serialNumber;
		}

		private void FillControllerInfo(BridgedController controller)
		{
			// The controller is filled as hardware info first. hardwareMap must already be
			// resolved, because its map conversion is called directly.
			FillHardwareInfo(controller);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = productName;
			controller.productName = baseName;
			controller.isXInputDevice = isCalibrated;
			controller.axisCount = axisCount;
			controller.buttonCount = buttonCount;
			controller.unknownControllerHats = CreateUnknownControllerHats();
			controller.controllerTypeGuid = hardwareGuid;
			controller.controllerExtension = extension;
		}

		private void ClearButtonStates()
		{
			for (int i = 0; i < buttonCount; i++)
			{
				buttonValues[i] = false;
			}
			for (int i = 0; i < axisCount; i++)
			{
				axisValues[i] = 0f;
			}
		}

		private Rewired.UnknownControllerHat[] CreateUnknownControllerHats()
		{
			// Hat buttons are generated only when isGuidEmpty is set; otherwise null is returned.
			if (!isGuidEmpty)
			{
				return null;
			}
			Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[2];
			for (int i = 0; i < 2; i++)
			{
				// Hat buttons follow the 128 regular buttons, so hat 0 uses 128-135 and hat 1 uses
				// 136-143.
				int firstButton = 128 + i * 8;
				int[] buttons = new int[8];
				for (int j = 0; j < 8; j++)
				{
					buttons[j] = firstButton + j;
				}
				Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(buttons);
				hats[i] = new Rewired.UnknownControllerHat(hatButtons);
			}
			return hats;
		}

		public void Dispose3()
		{
			Dispose2(disposing: true);
			System.GC.SuppressFinalize(this);
		}

		~Joystick()
		{
			// From the finalizer only the flag is set, and SourceJoystick is left untouched.
			Dispose2(disposing: false);
		}

		protected virtual void Dispose2(bool disposing)
		{
			// hasPendingUpdate serves as the disposed flag, so repeated calls do nothing.
			if (hasPendingUpdate)
			{
				return;
			}
			if (disposing)
			{
				if (SourceJoystick != null)
				{
					SourceJoystick.Dispose();
				}
			}
			hasPendingUpdate = true;
		}

		public static int CompareByPrimaryKey(Joystick first, Joystick second)
		{
			// Orders ascending by inputManagerIdValue and returns -1, 0 or 1 as a Comparison
			// expects; CompareBySecondaryKey does the same on spareCounter.
			if (first.inputManagerIdValue < second.inputManagerIdValue)
			{
				return -1;
			}
			if (first.inputManagerIdValue > second.inputManagerIdValue)
			{
				return 1;
			}
			return 0;
		}

		public static int CompareBySecondaryKey(Joystick first, Joystick second)
		{
			if (first.spareCounter < second.spareCounter)
			{
				return -1;
			}
			if (first.spareCounter > second.spareCounter)
			{
				return 1;
			}
			return 0;
		}
	}
}
