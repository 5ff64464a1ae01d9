/*
 * Bridges one joystick's captured input buffer into controller data, with the hardware map turning
 * raw axes, buttons and hats into flat axis and button arrays. Set the identity fields
 * (FallbackName, HardwareGuid, base counts, HatCount) before calling Initialize2, which loads the
 * map, sizes the arrays and does a first Update. Each Update advances the buffer, fills AxisValues
 * and ButtonValues through the map, then clears the buffer's frame flags. FillData copies those
 * arrays out. CompareIdentity and CopyFrom let a newly found device take over the ids and state of
 * a matching previous instance.
 */
using Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;
using Rewired.Utils;
using Rewired.Platforms;
using Rewired.Interfaces;
using System;
using Rewired.Controller;
using System.Runtime.CompilerServices;
using Rewired.Joysticks;
using Rewired.Platforms.DirectInput.ForceFeedback;
using Rewired.Utils.Attributes;
using Rewired.Joysticks.DirectInput;
using Rewired.Platforms.DirectInput.Hotplug;
using Rewired.Utils.Libraries.TinyJson;
using Rewired.Platforms.RawInput.ForceFeedback;
using Rewired.Platforms.DirectInput.ForceFeedback.Effects;
using Rewired.Data.Mapping;
using Rewired.Data.Mapping.HardwareJoystickMap;
using Rewired.Utils.Classes;
using Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput;
using Rewired.Utils.Classes.Utility;
using UnityEngine;
using Rewired.Data.Mapping.HardwareJoystickMap.Platform_XInput;
using Rewired;
using Rewired.Data;
using Rewired.Utils.Classes.Data;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using Rewired.ControllerExtensions;
using Rewired.Integration.UnityUI;
using Rewired.Utils.Interfaces;
using UnityEngine.UI;

internal partial class JoystickInputManager : PlatformInputManager, IInputSource2
{
	private partial class BridgedJoystick : IInputManagerJoystickPublic
	{
		/// <summary>
		/// Starts at -1 from the constructor until an id is assigned or copied in CopyFrom.
		/// </summary>
		private int RewiredIdValue;

		/// <summary>
		/// Starts at -1, which systemId reports as null.
		/// </summary>
		private int InputManagerIdValue;

		public Guid ControllerTypeGuid;

		public string ControllerName;

		public readonly ControllerInputBuffer InputBuffer;

		public JoystickIdentity Identity;

		public JoystickElementCode Kind;

		public string InstanceName;

		public string FallbackName;

		public int Index;

		public Guid InstanceGuidBacking;

		public Guid HardwareGuid;

		public Guid PersistentGuidHash;

		public int Flags;

		public bool HasProductName;

		public string BluetoothDeviceName;

		public string DefinitionMatchTag;

		public int AxisCount;

		public int ButtonCount;

		public int BaseAxisCount;

		public int BaseButtonCount;

		public int HatCount;

		public bool IsCalibrated;

		/// <summary>
		/// Sized to AxisCount in Initialize2; slot i holds the value of the i-th axis in the
		/// hardware map.
		/// </summary>
		private float[] AxisValues;

		/// <summary>
		/// Sized to ButtonCount in Initialize2, so it has room for the base buttons plus eight
		/// slots per hat.
		/// </summary>
		private bool[] ButtonValues;

		private HardwareJoystickMap_InputManager HardwareMap;

		private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> HardwareMapFactory;

		private bool HasEmptyGuid;

		/// <summary>
		/// Latched: set true on the first nonzero axis or pressed button and never reset here, only
		/// overwritten by CopyFrom.
		/// </summary>
		private bool HasReceivedInput;

		private bool IsDirty;

		[CustomObfuscation(rename = false)]
		public int rewiredId
		{
			get
			{
				return RewiredIdValue;
			}
			set
			{
				RewiredIdValue = value;
			}
		}

		[CustomObfuscation(rename = false)]
		public int inputManagerId
		{
			get
			{
				return InputManagerIdValue;
			}
			set
			{
				InputManagerIdValue = value;
			}
		}

		[CustomObfuscation(rename = false)]
		public string name
		{
			get
			{
				string result;
				// The mapped name wins unless it is the literal "Unknown Controller". In that case
				// the Bluetooth name is used when HasProductName is set and the name is non-empty,
				// and FallbackName is used otherwise.
				if (ControllerName != "Unknown Controller")
				{
					result = ControllerName;
				}
				else
				{
					if (HasProductName && !string.IsNullOrEmpty(BluetoothDeviceName))
					{
						return BluetoothDeviceName;
					}
					result = FallbackName;
				}
				return result;
			}
		}

		[CustomObfuscation(rename = false)]
		public long? systemId
		{
			get
			{
				// A negative id, including the constructor's -1, means no id is assigned, so null
				// is returned instead of the number.
				if (InputManagerIdValue < 0)
				{
					return null;
				}
				return InputManagerIdValue;
			}
		}

		[CustomObfuscation(rename = false)]
		public int unityId => 0;

		[CustomObfuscation(rename = false)]
		public Extension extension => null;

		[CustomObfuscation(rename = false)]
		public Guid instanceGuid => InstanceGuidBacking;

		[CustomObfuscation(rename = false)]
		public Guid persistentGuid => instanceGuid;

		[CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex)
		{
		}

		[CustomObfuscation(rename = false)]
		public void StopVibration()
		{
		}

		public BridgedJoystick(ControllerInputBuffer sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
		{
			InputBuffer = sourceJoystick;
			HardwareMapFactory = getHardwareJoystickMap_InputManager;
			InputManagerIdValue = -1;
			RewiredIdValue = -1;
		}

		public void Initialize2()
		{
			// The hash comes from FallbackName concatenated with HardwareGuid's string form, so
			// both must be set first. CompareIdentity uses it as the weaker persistent match.
			PersistentGuidHash = MiscTools.CreateGuidHashSHA1(FallbackName + HardwareGuid);
			AxisCount = BaseAxisCount;
			// Worked example: 12 base buttons and 2 hats give ButtonCount = 12 + 2 * 8 = 28.
			ButtonCount = BaseButtonCount + HatCount * 8;
			// The map must be loaded before the next lines read its identifier and name. The
			// counts above must be set before the arrays below are allocated.
			LoadHardwareMap();
			ControllerTypeGuid = HardwareMap.hardwareMapIdentifier.guid;
			ControllerName = HardwareMap.controllerName;
			HasEmptyGuid = ControllerTypeGuid == Guid.Empty;
			AxisValues = new float[AxisCount];
			ButtonValues = new bool[ButtonCount];
			InputBuffer.StartCapture();
			// Filling the arrays right away means FillData has valid values before the first
			// regular update.
			Update();
		}

		public void CopyFrom(BridgedJoystick other)
		{
			// A null source is ignored and leaves this instance unchanged.
			if (other != null)
			{
				InputManagerIdValue = other.InputManagerIdValue;
				RewiredIdValue = other.RewiredIdValue;
				// Only the overlapping prefix is copied when the two devices report different
				// counts. Extra slots here keep their current values.
				for (int i = 0; i < MathTools.Min(AxisValues.Length, other.AxisValues.Length); i++)
				{
					AxisValues[i] = other.AxisValues[i];
				}
				for (int j = 0; j < MathTools.Min(ButtonValues.Length, other.ButtonValues.Length); j++)
				{
					ButtonValues[j] = other.ButtonValues[j];
				}
				HasReceivedInput = other.HasReceivedInput;
				InputBuffer.CopyFrom(other.InputBuffer);
			}
		}

		[CustomObfuscation(rename = false)]
		public void Update()
		{
			// The buffer is advanced first so both reads see the same snapshot. Frame flags are
			// cleared only after axes and buttons have both been read.
			InputBuffer.ApplyUpdateLoop();
			bool[] buttonStates = InputBuffer.ButtonStates;
			int[] hatValues = InputBuffer.Axes.HatValues;
			ReadAxes(buttonStates, hatValues);
			ReadButtons(buttonStates, hatValues);
			InputBuffer.ClearFrameFlags();
		}

		[CustomObfuscation(rename = false)]
		public void FillData(ControllerDataUpdater dataUpdater)
		{
			// The receiver must be sized for exactly this joystick. A mismatch throws instead of
			// copying part of the data.
			if (AxisCount != dataUpdater.axisCount || ButtonCount != dataUpdater.buttonCount)
			{
				throw new Exception("This controller signature does not match the data object!");
			}
			for (int i = 0; i < AxisCount; i++)
			{
				dataUpdater.axisValues[i] = AxisValues[i];
			}
			for (int j = 0; j < ButtonCount; j++)
			{
				dataUpdater.buttonValues[j] = ButtonValues[j];
			}
			// The flag is only raised here, never cleared, so input seen earlier by the data
			// object is kept.
			if (HasReceivedInput && !dataUpdater.hasReceivedInput)
			{
				dataUpdater.hasReceivedInput = true;
			}
		}

		public int CompareIdentity(BridgedJoystick other)
		{
			// Returns 2 for a strong match, 1 for a match only on the persistent hash, and 0 for
			// no match. An equal RewiredIdValue counts as strong before the element counts are
			// checked, so two joysticks still at -1 compare as 2.
			if (other.RewiredIdValue == RewiredIdValue)
			{
				return 2;
			}
			// Devices with different base axis, button or hat counts never match by guid.
			if (BaseAxisCount != other.BaseAxisCount || BaseButtonCount != other.BaseButtonCount || HatCount != other.HatCount)
			{
				return 0;
			}
			if (other.instanceGuid == instanceGuid)
			{
				return 2;
			}
			if (other.PersistentGuidHash == PersistentGuidHash)
			{
				return 1;
			}
			return 0;
		}

		private BridgedControllerHWInfo CreateHardwareInfo()
		{
			BridgedControllerHWInfo info = new BridgedControllerHWInfo();
			FillHardwareInfo(info);
			return info;
		}

		[CustomObfuscation(rename = false)]
		public BridgedController ToBridgedController()
		{
			BridgedController controller = new BridgedController();
			FillBridgedController(controller);
			return controller;
		}

		[CustomObfuscation(rename = false)]
		public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
		{
			return new ControllerDisconnectedEventArgs(RewiredIdValue);
		}

		public bool TryConnect()
		{
			try
			{
				// A null Owner throws here and is caught, so it returns false just like a failed
				// connect.
				InputBuffer.Owner.Connect();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public void DisconnectSafely()
		{
			// Any exception from Disconnect is swallowed, and a null Owner is skipped.
			try
			{
				if (InputBuffer.Owner != null)
				{
					InputBuffer.Owner.Disconnect();
				}
			}
			catch
			{
			}
		}

		private void ReadAxes(bool[] buttonStates, int[] hatValues)
		{
			if (AxisCount <= 0)
			{
				return;
			}
			// Only RawInput and DirectInput maps are read. For any other platform AxisValues keep
			// their previous contents.
			InputPlatform platform = HardwareMap.map.platform;
			if (platform == InputPlatform.RawInput)
			{
				Platform_RawInput_Base platform_RawInput_Base = (Platform_RawInput_Base)HardwareMap.map;
				Platform_RawInput_Base.Axis[] axes_orig_rawOrDirectInput = platform_RawInput_Base.Axes_orig;
				if (axes_orig_rawOrDirectInput == null)
				{
					return;
				}
				for (int i = 0; i < axes_orig_rawOrDirectInput.Length; i++)
				{
					// Map axis i is written to AxisValues[i]. ReadAxis throws if the map lists
					// more axes than AxisCount.
					ReadAxis(axes_orig_rawOrDirectInput[i], i, buttonStates, hatValues);
				}
			}
			else if (platform == InputPlatform.DirectInput)
			{
				Platform_DirectInput_Base platform_DirectInput_Base = (Platform_DirectInput_Base)HardwareMap.map;
				Platform_DirectInput_Base.Axis[] axes_orig_rawOrDirectInput2 = platform_DirectInput_Base.Axes_orig;
				if (axes_orig_rawOrDirectInput2 == null)
				{
					return;
				}
				for (int j = 0; j < axes_orig_rawOrDirectInput2.Length; j++)
				{
					ReadAxis(axes_orig_rawOrDirectInput2[j], j, buttonStates, hatValues);
				}
			}
		}

		private void ReadButtons(bool[] buttonStates, int[] hatValues)
		{
			if (ButtonCount <= 0)
			{
				return;
			}
			// Follows the same platform dispatch as ReadAxes, but over the map's button list.
			InputPlatform platform = HardwareMap.map.platform;
			if (platform == InputPlatform.RawInput)
			{
				Platform_RawInput_Base platform_RawInput_Base = (Platform_RawInput_Base)HardwareMap.map;
				Platform_RawInput_Base.Button[] buttons_orig_rawOrDirectInput = platform_RawInput_Base.Buttons_orig;
				if (buttons_orig_rawOrDirectInput == null)
				{
					return;
				}
				for (int i = 0; i < buttons_orig_rawOrDirectInput.Length; i++)
				{
					ReadButton(buttons_orig_rawOrDirectInput[i], i, buttonStates, hatValues);
				}
			}
			else if (platform == InputPlatform.DirectInput)
			{
				Platform_DirectInput_Base platform_DirectInput_Base = (Platform_DirectInput_Base)HardwareMap.map;
				Platform_DirectInput_Base.Button[] buttons_orig_rawOrDirectInput2 = platform_DirectInput_Base.Buttons_orig;
				if (buttons_orig_rawOrDirectInput2 == null)
				{
					return;
				}
				for (int j = 0; j < buttons_orig_rawOrDirectInput2.Length; j++)
				{
					ReadButton(buttons_orig_rawOrDirectInput2[j], j, buttonStates, hatValues);
				}
			}
		}

		private void ReadAxis(Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] buttonStates, int[] hatValues)
		{
			// Guards the array write: a map with more entries than the counted axes is reported as
			// a mismatch instead of being cut short.
			if (index >= AxisCount)
			{
				throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
			}
			AxisValues[index] = GetAxisValue(axis, buttonStates, hatValues);
			if (!HasReceivedInput && AxisValues[index] != 0f)
			{
				HasReceivedInput = true;
			}
		}

		private void ReadButton(Platform_RawOrDirectInput.Button_Base button, int index, bool[] buttonStates, int[] hatValues)
		{
			if (index >= ButtonCount)
			{
				throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
			}
			ButtonValues[index] = IsElementActive(button, buttonStates, hatValues);
			if (!HasReceivedInput && ButtonValues[index])
			{
				HasReceivedInput = true;
			}
		}

		private float GetAxisValue(Platform_RawOrDirectInput.Axis_Base axis, bool[] buttonStates, int[] hatValues)
		{
			if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis)
			{
				// Only source axis values from 1 through 31 are passed on to the DirectInputAxis
				// overload. Any other value reads as 0.
				if (axis.sourceAxis <= 0 || axis.sourceAxis >= 32)
				{
					return 0f;
				}
				return GetAxisValue((DirectInputAxis)axis.sourceAxis);
			}
			if (axis.sourceType == HardwareElementSourceTypeWithHat.Button)
			{
				int sourceButton = axis.sourceButton;
				// The index must fall inside the base buttons and below 128, so the hat-derived
				// button slots can never be a source.
				if (sourceButton < 0 || sourceButton >= BaseButtonCount || sourceButton >= 128)
				{
					return 0f;
				}
				if (!buttonStates[sourceButton])
				{
					return 0f;
				}
				// A pressed button gives 1 only for a Positive contribution. Any other pole gives
				// -1.
				return (axis.buttonAxisContribution != Pole.Positive) ? (-1f) : 1f;
			}
			if (axis.sourceType == HardwareElementSourceTypeWithHat.Hat)
			{
				int sourceHat = axis.sourceHat;
				// The hat index must be below both HatCount and 4. A negative hat value then reads
				// as 0.
				if (sourceHat < 0 || sourceHat >= HatCount || sourceHat >= 4)
				{
					return 0f;
				}
				int hatValue = hatValues[sourceHat];
				if (hatValue < 0)
				{
					return 0f;
				}
				// Any direction other than Vertical is treated as Horizontal.
				AxisDirection direction = (axis.sourceHatDirection == AxisDirection.Vertical) ? AxisDirection.Vertical : AxisDirection.Horizontal;
				float value = HatAngleToAxis(hatValue, direction);
				// Positive range keeps only values of 0 or more, and Full keeps everything. Every
				// other range keeps only values of 0 or less. Example: -0.7 under a Positive range
				// gives 0. Under a non-Full, non-Positive range with invert set, it passes the
				// filter and becomes 0.7.
				if (axis.sourceHatRange == AxisRange.Positive)
				{
					if (value < 0f)
					{
						return 0f;
					}
				}
				else if (axis.sourceHatRange != AxisRange.Full)
				{
					if (value > 0f)
					{
						return 0f;
					}
				}
				// Inversion is applied after the range filter, so the filter acts on the
				// uninverted value.
				if (axis.invert)
				{
					value *= -1f;
				}
				return value;
			}
			if (axis.sourceType == HardwareElementSourceTypeWithHat.Custom)
			{
				CustomCalculation customCalculation = axis.customCalculation;
				if (customCalculation == null)
				{
					return 0f;
				}
				// Only calculations that produce a float are run. Others read as 0.
				if (customCalculation.ResultType != TypeWrapper.DataType.Float)
				{
					return 0f;
				}
				Platform_RawOrDirectInput.CustomCalculationSourceData[] sourceData = axis.customCalculationSourceData;
				if (sourceData == null)
				{
					return 0f;
				}
				for (int i = 0; i < sourceData.Length; i++)
				{
					if (sourceData[i] == null)
					{
						continue;
					}
					float sourceValue;
					// Null entries and entries that are not axis sources are skipped. An axis
					// entry is added only when TryGetAxisSource succeeds.
					if ((HardwareElementSourceTypeWithHat)sourceData[i].sourceType == HardwareElementSourceTypeWithHat.Axis && TryGetAxisSource(sourceData[i], out sourceValue))
					{
						customCalculation.AddData(sourceValue);
					}
				}
				// A failed Process or a non-float result reads as 0, as does any unrecognised
				// source type below.
				if (!customCalculation.Process())
				{
					return 0f;
				}
				if (customCalculation.Result.type != TypeWrapper.DataType.Float)
				{
					return 0f;
				}
				return (float)customCalculation.Result;
			}
			return 0f;
		}
	}
}
