/*
 * Turns DirectInput device polling into controller connection events and per-frame input values.
 * HasDeviceChanged detects changes in the attached game-control devices, DisposeMissingJoysticks
 * releases entries absent from a new scan, and RaiseConnectionEvent reports connects and
 * disconnects. The nested ControllerConnectionArgs wraps one device's ButtonStateBuffer.
 * InitializeState loads its hardware map and sizes its value arrays. Each Update pulls raw button
 * and POV states from the buffer and maps them through the hardware map's axis and button lists.
 * FillData then copies those values into a ControllerDataUpdater whose counts must match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;

internal partial class DirectInputPlatformManager : PlatformInputManager, IControllerInput {

	/// <summary>
	/// Connects send a BridgedController built from the entry; disconnects send only its rewiredId.
	/// Nothing is raised when no handler is subscribed.
	/// </summary>
	private void RaiseConnectionEvent(ControllerConnectionArgs j, bool connected) {
		if(connected) {
			if(_DeviceConnectedEvent != null) {
				_DeviceConnectedEvent(j.ToBridgedController());
			}
		} else {
			if(_DeviceDisconnectedEvent != null) {
				_DeviceDisconnectedEvent(j.ToControllerDisconnectedEventArgs());
			}
		}
	}

	/// <summary>
	/// The count check stores the new count, so calling again with the same count returns false.
	/// The tracker check only runs while newDeviceCount is positive.
	/// </summary>
	private bool HasDeviceChanged() {
		int count = directInput.GetDeviceCount(ControllerLoopMode.GameControl, InputSourceKind.AttachedOnly);
		if(lastDeviceCount != count) {
			lastDeviceCount = count;
			return true;
		}
		if(newDeviceCount > 0 && deviceChangeTracker.HasStateChanged()) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// An entry is released when Contains cannot find it in the current list. A null current list
	/// releases every non-null previous entry; a null previous list does nothing.
	/// </summary>
	private void DisposeMissingJoysticks(List<ControllerConnectionArgs> currentJoysticks, List<ControllerConnectionArgs> previousJoysticks) {
		if(previousJoysticks == null) return;
		for(int i = 0; i < previousJoysticks.Count; i++) {
			if(previousJoysticks[i] == null) continue;
			if(currentJoysticks != null && currentJoysticks.Contains(previousJoysticks[i])) continue;
			previousJoysticks[i].ReleaseResources();
		}
	}

	/// <summary>
	/// Because of the Conditional attribute, calls to this method are dropped unless DEBUGTHIS is
	/// defined where the caller is compiled.
	/// </summary>
	[Conditional("DEBUGTHIS")]
	private void LogDebug(string message) {
		Logger.Log(message);
	}

	private List<JoystickEntry> GetJoystickList() {
		return BuildDeviceRecords();
	}

	#region Polling

	private partial class ControllerConnectionArgs : IInputManagerJoystick, IInputManagerJoystickPublic {

		/// <summary>
		/// Both ids start at -1 in the constructor, meaning not yet assigned.
		/// </summary>
		private int rewiredIdValue;
		private int inputManagerIdValue;
		public Guid hardwareMapGuid;
		public string hardwareName;

		public readonly ButtonStateBuffer mapContainer;
		public DeviceInstance joystickMap;
		public HardwareKind hardwareInfo;

		public string bridgedName;
		public string deviceName;
		public int vendorId;
		public Guid instanceGuidValue;
		public Guid hashSeed;
		public Guid identityHash;
		public int sourceIndex;
		public bool useFallbackName;
		public string fallbackDisplayName;
		public string hardwareDescription;

		public int axisCount;
		public int totalButtonCount;
		public int sourceAxisCount;
		/// <summary>
		/// Each hat adds eight slots after the plain buttons in totalButtonCount.
		/// </summary>
		public int ButtonCount;
		public int HatCount;
		public bool hasHardwareMap;

		private float[] axisValues;
		private bool[] buttonValues;
		private HardwareJoystickMap_InputManager hardwareMap;
		private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> mapFactory;
		private bool hasEmptyGuid;
		private bool hasInputChanged;
		private bool isDisposed;

		[CustomObfuscation(rename = false)]
		public int rewiredId {
			get { return rewiredIdValue; }
			set { rewiredIdValue = value; }
		}

		[CustomObfuscation(rename = false)]
		public int inputManagerId {
			get { return inputManagerIdValue; }
			set { inputManagerIdValue = value; }
		}

		/// <summary>
		/// hardwareName wins unless it equals "Unknown Controller". In that case the fallback name
		/// is used if enabled and non-empty, otherwise deviceName.
		/// </summary>
		[CustomObfuscation(rename = false)]
		public string name { get { return hardwareName != "Unknown Controller" ? hardwareName : useFallbackName && !string.IsNullOrEmpty(fallbackDisplayName) ? fallbackDisplayName : deviceName; } }

		/// <summary>
		/// A negative id, such as the initial -1, yields null instead of a system id.
		/// </summary>
		[CustomObfuscation(rename = false)]
		public long? systemId {
			get {
				if(inputManagerIdValue < 0) return null;
				return (long)inputManagerIdValue;
			}
		}

		[CustomObfuscation(rename = false)]
		public int unityId { get { return 0; } }
		
		[CustomObfuscation(rename = false)]
		public Rewired.Controller.Extension extension { get { return null; } }

		[CustomObfuscation(rename = false)]
		public Guid instanceGuid { get { return instanceGuidValue; } }

		[CustomObfuscation(rename = false)]
		public Guid persistentGuid { get { return instanceGuid; } }

		[CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex) {
		}

		[CustomObfuscation(rename = false)]
		public void StopVibration() {
		}

		public ControllerConnectionArgs(ButtonStateBuffer sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
			this.mapContainer = sourceJoystick;
			this.mapFactory = getHardwareJoystickMap_InputManager;
			this.inputManagerIdValue = -1;
			this.rewiredIdValue = -1;
		}

		/// <summary>
		/// Order matters here. The hardware map must be loaded before its guid and name are read,
		/// and both arrays must be allocated before Update writes into them. Example: 12 buttons
		/// and 1 hat give totalButtonCount 12 + 8 = 20.
		/// </summary>
		public void InitializeState() {
			identityHash = MiscTools.CreateGuidHashSHA1(deviceName + hashSeed);
			axisCount = sourceAxisCount;
			totalButtonCount = ButtonCount + HatCount * 8;
			LoadDefaultHardwareMap();
			hardwareMapGuid = hardwareMap.hardwareMapIdentifier.guid;
			hardwareName = hardwareMap.controllerName;
			hasEmptyGuid = hardwareMapGuid == Guid.Empty;
			axisValues = new float[axisCount];
			buttonValues = new bool[totalButtonCount];
			mapContainer.Enable();
			Update();
		}

		/// <summary>
		/// Copying stops at the shorter array, so entries of different sizes do not overrun.
		/// Example: 20 local button slots and 16 source slots copy 16. Both entries must already
		/// have run InitializeState, or the arrays are null.
		/// </summary>
		public void CopyFrom(ControllerConnectionArgs j) {
			if(j == null) return;
			this.inputManagerIdValue = j.inputManagerIdValue;
			this.rewiredIdValue = j.rewiredIdValue;
			for(int i = 0; i < MathTools.Min(this.buttonValues.Length, j.buttonValues.Length); i++) {
				this.buttonValues[i] = j.buttonValues[i];
			}
			for(int i = 0; i < MathTools.Min(this.axisValues.Length, j.axisValues.Length); i++) {
				this.axisValues[i] = j.axisValues[i];
			}
			this.hasInputChanged = j.hasInputChanged;
			mapContainer.ImportFrom(j.mapContainer);
		}

		/// <summary>
		/// The buffer is advanced before its states are read. Per-frame flags are cleared only
		/// after both axes and buttons have consumed them.
		/// </summary>
		[CustomObfuscation(rename = false)]
		public void Update() {
			this.mapContainer.ApplyUpdateLoop();
			bool[] buttonValues = this.mapContainer.CurrentButtonStates;
			int[] povValues = this.mapContainer.AxisEvents.ButtonBits;
			ReadAxes(buttonValues, povValues);
			ReadButtons(buttonValues, povValues);
			mapContainer.ClearWasTrueThisFrame();
		}

		[CustomObfuscation(rename = false)]
		public void FillData(ControllerDataUpdater dataUpdater) {
			// The updater must have been sized from this controller's axisCount and
			// totalButtonCount.
			if(dataUpdater.axisCount != axisCount) throw new Exception("This controller signature does not match the data object!");
			if(dataUpdater.buttonCount != totalButtonCount) throw new Exception("This controller signature does not match the data object!");
			for(int i = 0; i < axisCount; i++) {
				dataUpdater.axisValues[i] = axisValues[i]; // this is called after Poll so the last state has the info we want.
			}
			for(int i = 0; i < totalButtonCount; i++) {
				dataUpdater.buttonValues[i] = buttonValues[i];
			}
			// hasReceivedInput is only ever set to true here, never cleared. Once any polled value
			// has been non-zero, it stays set.
			if(!dataUpdater.hasReceivedInput) {
				if(this.hasInputChanged) {
					dataUpdater.hasReceivedInput = true;
				}
			}
		}

		public int CompareIdentity(ControllerConnectionArgs j) {
			// Returns an identity level.
			// ret = 2 - match
			// ret = 1 - soft match
			// ret = 0 - no match
			if(this.rewiredIdValue == j.rewiredIdValue) return 2; // match
			// If the rewired ids differ, the axis, button and hat counts must all agree before the
			// guid or hash are compared. Example: ids 3 and 5, equal counts, different instance
			// guids but equal identityHash gives 1.
			if(this.sourceAxisCount != j.sourceAxisCount) return 0; // no match
			if(this.ButtonCount != j.ButtonCount) return 0; // no match
			if(this.HatCount != j.HatCount) return 0; // no match
			if(this.instanceGuid == j.instanceGuid) return 2; // match
			if(this.identityHash == j.identityHash) return 1; // soft match
			return 0; // no match
		}

		private BridgedControllerHWInfo CreateHardwareInfo() {
			var cInfo = new BridgedControllerHWInfo();
			FillHardwareInfo(cInfo);
			return cInfo;
		}

		[CustomObfuscation(rename = false)]
		public BridgedController ToBridgedController() {
			var c = new BridgedController();
			FillControllerInfo(c);
			return c;
		}

		[CustomObfuscation(rename = false)]
		public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
			return new ControllerDisconnectedEventArgs(this.rewiredIdValue);
		}

		/// <summary>
		/// Success means a state read completed. Any exception during the read yields false.
		/// </summary>
		public bool TryOpenDevice() {
			try {
				mapContainer.Source.GetCurrentState();
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Exceptions from Unacquire are swallowed, so callers get no failure signal.
		/// </summary>
		public void ReleaseDevice() {
			try {
				if(mapContainer.Source != null) mapContainer.Source.Unacquire();
			} catch { }
		}

		public void PollDevice() {
			try {
				if(mapContainer.Source != null) {
					mapContainer.Source.Dispose();
				}
			} catch { }
		}

		/// <summary>
		/// Axis definitions come from the map's platform section. For platforms other than RawInput
		/// and DirectInput, axisValues keeps its previous contents.
		/// </summary>
		private void ReadAxes(bool[] buttons, int[] povs) {
			if(axisCount <= 0) return;
			// Axes
			var mapPlatform = hardwareMap.map.platform;
			if(mapPlatform == InputPlatform.RawInput) {
				var axesSource = ((HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map).Axes_orig;
				if(axesSource == null) return;
				for(int i = 0; i < axesSource.Length; i++) {
					ReadAxis(axesSource[i], i, buttons, povs);
				}
			} else if(mapPlatform == InputPlatform.DirectInput) {
				var axesSource = ((HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map).Axes_orig;
				if(axesSource == null) return;
				for(int i = 0; i < axesSource.Length; i++) {
					ReadAxis(axesSource[i], i, buttons, povs);
				}
			}
		}

		/// <summary>
		/// Button definitions are mapped the same way as axes, with the same platform limits. Hat
		/// directions occupy slots after the plain buttons.
		/// </summary>
		private void ReadButtons(bool[] buttons, int[] povs) {
			if(totalButtonCount <= 0) return;
			// Buttons
			var mapPlatform = hardwareMap.map.platform;
			if(mapPlatform == InputPlatform.RawInput) {
				var buttonSource = ((HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map).Buttons_orig;
				if(buttonSource == null) return;
				for(int i = 0; i < buttonSource.Length; i++) {
					ReadButton(buttonSource[i], i, buttons, povs);
				}
			} else if(mapPlatform == InputPlatform.DirectInput) {
				var buttonSource = ((HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map).Buttons_orig;
				if(buttonSource == null) return;
				for(int i = 0; i < buttonSource.Length; i++) {
					ReadButton(buttonSource[i], i, buttons, povs);
				}
			}
		}

		private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, int axisIndex, bool[] buttons, int[] povs) {
			// A map listing more axes than the device reported throws here, rather than writing
			// past the array.
			if(axisIndex >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
			axisValues[axisIndex] = GetAxisValue(axis, buttons, povs);
			// hasInputChanged latches on the first non-zero axis; neither ReadAxis nor ReadButton
			// clears it.
			if(!hasInputChanged && axisValues[axisIndex] != 0.0f) hasInputChanged = true;
		}

		private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base button, int buttonIndex, bool[] buttons, int[] povs) {
			// A map listing more buttons than totalButtonCount throws, which can happen when the
			// hat count is understated.
			if(buttonIndex >= totalButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
			buttonValues[buttonIndex] = IsButtonPressed(button, buttons, povs);
			if(!hasInputChanged && buttonValues[buttonIndex]) hasInputChanged = true;
		}
	}

	#endregion
}
