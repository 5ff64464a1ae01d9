/*
 * Tracks DirectInput game controllers for Rewired. It detects changes in the attached-device count
 * or the poller state, compares old and new device lists by instance GUID to raise connect and
 * disconnect events, and disposes devices that drop out of the list. Each JoystickDevice wraps a
 * DeviceStateBlock and loads a hardware map in InitializeHardware. On each Update it reads the
 * mapped axes and buttons into its own arrays, and FillData copies those arrays into Rewired's
 * updater. InitializeHardware must run before Update or FillData, because it loads hardwareMap and
 * allocates the value arrays.
 */
using UnityEngine;
using System.Collections.Generic;
using Rewired;

internal partial class DirectInputJoystickManager : PlatformInputManager, IInputSource2
{
	/// <summary>
	/// Raises one event for each non-null device whose instance GUID matches no entry in others.
	/// Passing the new and old lists with true reports arrivals; passing the old and new lists with
	/// false reports removals.
	/// </summary>
	private void SyncDevices(List<JoystickDevice> devices, List<JoystickDevice> others, bool connected)
	{
		if(devices == null) return;
		// A null others list leaves found false, so every non-null device is reported.
		int otherCount = (others != null) ? others.Count : 0;
		for(int i = 0; i < devices.Count; i++)
		{
			JoystickDevice device = devices[i];
			if(device == null) continue;
			bool found = false;
			
			if(others != null)
			{
				for(int x = 0; x < otherCount; x++)
				{
					JoystickDevice other = others[x];
					if(other == null) continue;
					if(device.instanceGuid == other.instanceGuid)
					{
						found = true;
						break;
					}
				}
			}
			if(!found)
			{
				RaiseDeviceEvent(devices[i], connected);
			}
		}
	}

	private void RaiseDeviceEvent(JoystickDevice device, bool connected)
	{
		// A connect event carries a BridgedController built from the device, while a disconnect
		// carries only its Rewired id; either event is skipped when it has no subscribers.
		if(connected == true)
		{
			if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(device.ToBridgedController());
		}
		else
		{
			if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
		}
	}

	private bool ShouldRefreshDevices()
	{
		// Counts only attached game controllers.
		int dc = directInput.GetDeviceCount(DeviceTypes.GameController, DeviceEnumerationFlags.AttachedOnly);
		// The loop body always returns, so this acts as an if: it stores the new count so a later
		// call with the same count falls through.
		while(lastDeviceCount != dc)
		{
			lastDeviceCount = dc;
			return true;
		}
		// The poller is consulted only when changedCount is positive.
		if(changedCount > 0) if(devicePoller.HasStateChanged()) return true;
		return false;
	}

	private void RemoveStaleDevices(List<JoystickDevice> current, List<JoystickDevice> previous)
	{
		// A null current list means every non-null previous device is disposed.
		if(previous == null) return;
		for(int i = 0; i < previous.Count; i++)
		{
			if(previous[i] == null) continue;
			if((current == null) || (!current.Contains(previous[i])))
			{
				previous[i].Dispose4();
			}
		}
	}
	/// <summary>
	/// Calls to this method are removed unless the DEBUGTHIS symbol is defined.
	/// </summary>
	[System.Diagnostics.ConditionalAttribute("DEBUGTHIS")]
	private void LogDebug(string s) { Rewired.Logger.Log(s); }


	private List<JoystickDeviceEntry> GetJoystickInfos()
	{
		return BuildDeviceList();
	}
	
	private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
	{
		/// <summary>
		/// Both ids start at -1 in the constructor, which marks them as unassigned.
		/// </summary>
		private int rewiredIdValue;
		private int inputManagerIdValue;
		public System.Guid hardwareGuid;
		public string controllerName;
		public readonly DeviceStateBlock ElementMap;
		public DeviceInstance hardwareInfo;
		public DeviceHandle deviceHandle;
		public string productName;
		public string fallbackName;
		public int hardwareVersion;
		public System.Guid instanceGuidValue;
		public System.Guid baseGuid;
		public System.Guid hashGuid;
		public int reportLength;
		public bool useAlternateName;
		public string alternateName;
		public string productPath;
		public int axisCount;
		public int MappedButtonCount;
		public int vendorId;
		public int ControllerButtonCount;
		public int ControllerHatCount;
		public bool isVirtual;
		private float[] axisValues;
		private bool[] buttonStates;
		private HardwareJoystickMap_InputManager hardwareMap;
		private System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
		private bool guidMissing;
		private bool anyButtonPressed;
		private bool isInitialized;

		[CustomObfuscation(rename = false)]
		public int rewiredId
		{
			get { return rewiredIdValue; }
			set { rewiredIdValue = value; }
		}

		[CustomObfuscation(rename = false)]
		public int inputManagerId
		{
			get { return inputManagerIdValue; }
			set { inputManagerIdValue = value; }
		}

		[CustomObfuscation(rename = false)]
		public string name
		{
			get
			{
				// "Unknown Controller" counts as no name, so the alternate name is used if it is
				// enabled and non-empty, and otherwise fallbackName.
				if(controllerName != "Unknown Controller") return controllerName;
				if(useAlternateName && !string.IsNullOrEmpty(alternateName)) return alternateName;
				return fallbackName;
			}
		}

		[CustomObfuscation(rename = false)]
		public long? systemId
		{
			get
			{
				// An unassigned id, -1, is reported as null rather than as a number.
				if (inputManagerIdValue < 0) return null;
				return (long)inputManagerIdValue;
			}
		}

		[CustomObfuscation(rename = false)]
		public int unityId
		{
			get { return 0; }
		}

		[CustomObfuscation(rename = false)]
		public Rewired.Controller.Extension extension
		{
			get { return null; }
		}

		[CustomObfuscation(rename = false)]
		public System.Guid instanceGuid
		{
			get { return instanceGuidValue; }
		}

		[CustomObfuscation(rename = false)]
		public System.Guid persistentGuid
		{
			// Returns the instance GUID, so persistence is no wider than that identity.
			get { return instanceGuid; }
		}
		/// <summary>
		/// Vibration calls are accepted and ignored.
		/// </summary>
		[CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex) { }
		[CustomObfuscation(rename = false)]
		public void StopVibration(){ }

		public JoystickDevice(DeviceStateBlock sourceJoystick, System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
		{
			ElementMap = sourceJoystick;
			getHardwareMap = getHardwareJoystickMap_InputManager;
			inputManagerIdValue = -1;
			rewiredIdValue = -1;
		}

		public void InitializeHardware()
		{
			// The hash of fallbackName plus baseGuid gives GetMatchLevel a weaker identity that is
			// shared by devices of the same model.
			hashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(fallbackName + baseGuid);

			axisCount = vendorId;
			// Each hat adds eight button slots; for example, 12 buttons and 1 hat give 20.
			MappedButtonCount = ControllerButtonCount + ControllerHatCount * 8;

			// The map must load before the next two lines read its GUID and name.
			LoadDefaultHardwareMap();
			hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
			controllerName = hardwareMap.controllerName;
			// An empty GUID in the hardware map is recorded here.
			guidMissing = (hardwareGuid == System.Guid.Empty);
			axisValues = new float[axisCount];
			buttonStates = new bool[MappedButtonCount];
			
			ElementMap.StartCollecting();

			// Reading once right away fills the arrays before the first FillData.
			Update();
		}
		
		/// <summary>
		/// Copies only the overlapping prefix: copying 6 axes into 4 copies 4. Slots beyond the
		/// shorter array keep their current values.
		/// </summary>
		public void CopyStateFrom(JoystickDevice other)
		{
			if(other == null) return;
			inputManagerIdValue = other.inputManagerIdValue;
			rewiredIdValue = other.rewiredIdValue;
			for(int i = 0; i < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); i++)
			{
				axisValues[i] = other.axisValues[i];
			}
			for(int i = 0; i < Rewired.Utils.MathTools.Min(buttonStates.Length, other.buttonStates.Length); i++)
			{
				buttonStates[i] = other.buttonStates[i];
			}
			anyButtonPressed = other.anyButtonPressed;
			ElementMap.ImportFrom(other.ElementMap);
		}
		
		[CustomObfuscation(rename = false)]
		public void Update()
		{
			// The order is begin, read axes, read buttons, then clear the per-frame button flags
			// so they do not carry into the next frame.
			ElementMap.BeginUpdate();
			var buttonValues = ElementMap.EffectiveButtonValues;
			var buttonBits = ElementMap.ValueSamples.ButtonBits;

			ReadAxes(buttonValues, buttonBits);
			ReadButtons(buttonValues, buttonBits);
			ElementMap.ClearButtonFrameFlags();
		}

		[CustomObfuscation(rename = false)]
		public void FillData(Rewired.ControllerDataUpdater dataUpdater)
		{
			// The updater must be sized from this device's axisCount and MappedButtonCount, or
			// this throws.
			if (dataUpdater.axisCount != axisCount || dataUpdater.buttonCount != MappedButtonCount)
			{
				throw new System.Exception("This controller signature does not match the data object!");
			}
			for (int i = 0; i < axisCount; i++)
			{
				dataUpdater.axisValues[i] = axisValues[i];
			}
			for (int i = 0; i < MappedButtonCount; i++)
			{
				dataUpdater.buttonValues[i] = buttonStates[i];
			}
			if (anyButtonPressed)
			{
				// This only ever sets the flag; it never clears it.
				if (!dataUpdater.hasReceivedInput)
				{
					dataUpdater.hasReceivedInput = true;
				}
			}
		}

		public int GetMatchLevel(JoystickDevice b)
		{
			// An equal Rewired id gives a full match before any hardware check.
			if (b.rewiredIdValue == this.rewiredIdValue) return 2;
			// Otherwise vendor id, button count and hat count must all agree. Then an equal
			// instance GUID gives 2 and an equal hash gives 1. For example, the same model on
			// another port has a different instance GUID but the same fallbackName and baseGuid,
			// so it scores 1.
			if (this.vendorId != b.vendorId) return 0;
			if (this.ControllerButtonCount != b.ControllerButtonCount) return 0;
			if (this.ControllerHatCount != b.ControllerHatCount) return 0;
			if (b.instanceGuid == this.instanceGuid) return 2;
			if (b.hashGuid == this.hashGuid) return 1;
			return 0;
		}

		private BridgedControllerHWInfo CreateHardwareInfo()
		{
			var info = new BridgedControllerHWInfo();
			PopulateHardwareInfo(info);
			return info;
		}
		
		[CustomObfuscation(rename = false)]
		public BridgedController ToBridgedController()
		{
			var controller = new BridgedController();
			PopulateHardwareInfo(controller);
			return controller;
		}

		[CustomObfuscation(rename = false)]
		public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
		{
			return new ControllerDisconnectedEventArgs(rewiredIdValue);
		}

		public bool TryOpenHandle()
		{
			// Any exception while opening the handle is reported as false.
			try
			{
				ElementMap.joystickHost.OpenHandle();
				return true;
			} catch
			{
				return false;
			}
		}
		
		public void ReleaseHandle()
		{
			// Exceptions are swallowed, and a null host is skipped.
			try
			{
				if (ElementMap.joystickHost != null) ElementMap.joystickHost.ReleaseHandle();
			} catch { }
		}

		public void PumpHandle()
		{
			try
			{
				if (ElementMap.joystickHost != null) ElementMap.joystickHost.PumpHandle();
			} catch { }
		}

		/// <summary>
		/// Only RawInput and DirectInput maps are read; other platforms leave axisValues unchanged.
		/// The index of each map entry is its axis slot, and the arguments are the button values
		/// and bits taken in Update.
		/// </summary>
		private void ReadAxes(bool[] hasAxis, int[] pov)
		{
			if (axisCount <= 0) return;

			var map = hardwareMap.map.platform;
			if (map == InputPlatform.RawInput)
			{
				var rawMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
				var axisMap = rawMap.Axes_orig;
				if (axisMap == null) return;
				for (int i = 0; i < axisMap.Length; i++)
				{
					var map2 = axisMap[i];
					ReadAxis(map2, i, hasAxis, pov);
				}
			} 
			if (map == InputPlatform.DirectInput)
			{
				var dinputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
				var axisMap = dinputMap.Axes_orig;
				if (axisMap == null) return;
				for (int i = 0; i < axisMap.Length; i++)
				{
					var map2 = axisMap[i];
					ReadAxis(map2, i, hasAxis, pov);
				}
			}
		}

		private void ReadButtons(bool[] hasAxis, int[] pov)
		{
			// Each button-map entry and its index go to UpdateButton with the same button values
			// and bits.
			if (MappedButtonCount <= 0) return;

			var map = hardwareMap.map.platform;
			if (map == InputPlatform.RawInput)
			{
				var rawMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
				var buttonMap = rawMap.Buttons_orig;
				if (buttonMap == null) return;
				for (int i = 0; i < buttonMap.Length; i++)
				{
					var map2 = buttonMap[i];
					UpdateButton(map2, i, hasAxis, pov);
				}
			}
			if (map == InputPlatform.DirectInput)
			{
				var dinputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
				var buttonMap = dinputMap.Buttons_orig;
				if (buttonMap == null) return;
				for (int i = 0; i < buttonMap.Length; i++)
				{
					var map2 = buttonMap[i];
					UpdateButton(map2, i, hasAxis, pov);
				}
			}
		}

		private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axisMap, int index, bool[] hasAxis, int[] pov)
		{
            // A map with more axis entries than axisCount throws here, which aborts the Update in
            // progress.
            if (index >= axisCount) throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[index] = EvaluateAxis(axisMap, hasAxis, pov);
            // A nonzero axis also sets anyButtonPressed, which FillData uses to mark input as
            // received.
            if (!anyButtonPressed && axisValues[index] != 0.0f) anyButtonPressed = true;
        }
	}
}
