/*
 * Tracks attached game controllers and raises connect or disconnect events for them, and wraps
 * each controller in a joystick object that turns its raw device state into axis and button
 * arrays. SyncJoysticks compares two joystick lists by instance GUID and calls RaiseDeviceEvent
 * for each unmatched entry. HasDeviceChanges decides whether a rescan is worth doing. On each
 * BridgedJoystick, Initialize2 must run before Update or FillData, because it sizes the value
 * arrays and loads the hardware map those methods read. Update refills the arrays from the source,
 * and FillData then copies them into the caller's updater.
 */
using System;
using System.Collections.Generic;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Interfaces;
using Rewired;
using Rewired.Utils;
using RH = Rewired.HardwareJoystickMap_InputManager;
using LA = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis;
using LB = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button;
using LC = Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis;
using LD = Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button;


internal partial class DeltaPlatformInputManager : PlatformInputManager, IPlatformInput {

	/// <summary>
	/// Raises an event for each non-null entry of a whose instanceGuid has no match in b; o chooses
	/// connected or disconnected. For example, a = {G1, G2} and b = {G2} raises one event, for G1.
	/// A null a does nothing, and a null b raises for every entry of a.
	/// </summary>
	private void SyncJoysticks(List<BridgedJoystick> a, List<BridgedJoystick> b, bool o) {
		if (a == null)
			return;
		int r = a.Count;
		int s = b != null ? b.Count : 0;
		for (int t = 0; t < r; ++t) {
			BridgedJoystick u = a[t];
			if (u == null)
				continue;
			bool v = false;
			if (b != null) {
				for (int w = 0; w < s; ++w) {
					BridgedJoystick x = b[w];
					if (x == null)
						continue;
					if (u.instanceGuid == x.instanceGuid) {
						v = true;
						break;
					}
				}
			}
			if (v) continue;
			// a[t] is the same object as u, which is already known to be non-null.
			RaiseDeviceEvent(a[t], o);
		}
	}

	/// <summary>
	/// True sends the joystick's hardware description to the connected handlers; false sends only
	/// its rewiredId to the disconnected handlers. With no handler attached, nothing happens.
	/// </summary>
	private void RaiseDeviceEvent(BridgedJoystick a, bool b) {
		if (b) {
			if (_DeviceConnectedEvent != null)
				_DeviceConnectedEvent(a.ToBridgedController());
		} else {
			if (_DeviceDisconnectedEvent != null)
				_DeviceDisconnectedEvent(a.ToControllerDisconnectedEventArgs());
		}
	}

	private bool HasDeviceChanges() {
		int a = directInput.GetDeviceCount(DeviceKind.GameControl, DeviceFilter.AttachedOnly);
		// Storing the new count means the next call reports no change unless the count moves
		// again.
		if (lastDeviceCount != a) {
			lastDeviceCount = a;
			return true;
		}
		// The cached-state check runs only while retries remain, and only when the count is
		// unchanged, because a count change returns early.
		if (deviceCheckRetries > 0 && deviceCacheState.HasStateChanged()) return true;
		return false;
	}

	/// <summary>
	/// Disposes each non-null entry of b that a does not contain, as judged by List.Contains. If a
	/// is null, every non-null entry of b is disposed.
	/// </summary>
	private void ClearStaleJoysticks(List<BridgedJoystick> a, List<BridgedJoystick> b) {
		if (b == null) return;
		for (int o = 0; o < b.Count; ++o) {
			if (b[o] == null || a != null && a.Contains(b[o])) continue;
			b[o].Dispose3();
		}
	}

	/// <summary>
	/// Calls to this method are removed at compile time unless the DEBUGTHIS symbol is defined
	/// where it is called.
	/// </summary>
	[System.Diagnostics.ConditionalAttribute("DEBUGTHIS")]
	private void LogDebugMessage(string a) {
		Logger.Log(a);
	}

	private List<DeviceInfo> GetHardwareJoysticks() {
		return BuildJoystickList();
	}

	private partial class BridgedJoystick : IInputManagerJoystick, IInputManagerJoystickPublic {
		private int rewiredIdValue;
		private int inputManagerIdValue;
		public Guid hardwareGuid;
		public string controllerName;
		public readonly ControllerInputBuffer Source;
		public DeviceDescriptor Descriptor;
		public ControllerKind Kind;
		public string ProductName;
		public string DefaultName;
		public int Index;
		public Guid StoredInstanceGuid;
		public Guid MapGuid;
		public Guid NameHashGuid;
		public int Priority;
		public bool UseAlternateName;
		public string AlternateName;
		public string SerialNumber;
		/// <summary>
		/// Length of axisValues, copied from BaseAxisCount in Initialize2.
		/// </summary>
		public int AxisCount2;
		/// <summary>
		/// Length of buttonStates, set in Initialize2 to AxisCount + HatCount * 8. For example, 12
		/// and 1 give 20.
		/// </summary>
		public int ButtonCount;
		public int BaseAxisCount;
		public int AxisCount;
		public int HatCount;
		public bool IsVirtual;
		private float[] axisValues;
		private bool[] buttonStates;
		private RH hardwareMap;
		private Func<BridgedControllerHWInfo, RH> hardwareMapResolver;
		private bool hasEmptyGuid;
		/// <summary>
		/// Set by ReadAxis when any axis reads non-zero; FillData uses it to mark the updater as
		/// having received input.
		/// </summary>
		private bool buttonStateDirty;
		private bool isInitialized;
		[CustomObfuscation(rename = false)]
		public int rewiredId { get { return rewiredIdValue; } set { rewiredIdValue = value; } }
		[CustomObfuscation(rename = false)]
		public int inputManagerId { get { return inputManagerIdValue; } set { inputManagerIdValue = value; } }
		[CustomObfuscation(rename = false)]
		public string name { get { if (controllerName != "Unknown Controller") return controllerName; if (UseAlternateName && !string.IsNullOrEmpty(AlternateName)) return AlternateName; return DefaultName; } }
		[CustomObfuscation(rename = false)]
		public long? systemId { get { if (inputManagerIdValue < 0) return default(long?); return new long?((long)inputManagerIdValue); } }
		[CustomObfuscation(rename = false)]
		public int unityId { get { return 0; } }
		[CustomObfuscation(rename = false)]
		public Controller.Extension extension { get { return null; } }
		[CustomObfuscation(rename = false)]
		public Guid instanceGuid { get { return StoredInstanceGuid; } }
		[CustomObfuscation(rename = false)]
		public Guid persistentGuid { get { return instanceGuid; } }

		[CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex) { }
		[CustomObfuscation(rename = false)]
		public void StopVibration() { }

		public BridgedJoystick(ControllerInputBuffer sourceJoystick, Func<BridgedControllerHWInfo, RH> getHardwareJoystickMap_InputManager) {
			Source = sourceJoystick;
			hardwareMapResolver = getHardwareJoystickMap_InputManager;
			// Both ids start at -1 until assigned from outside.
			inputManagerIdValue = -1;
			rewiredIdValue = -1;
		}

		public void Initialize2() {
			// The hash input is DefaultName joined with MapGuid's string form, so joysticks with
			// the same name and map get the same NameHashGuid.
			NameHashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(DefaultName + MapGuid);
			AxisCount2 = BaseAxisCount;
			// The counts must be set before the arrays below are allocated. LoadHardwareMap must
			// run before hardwareMap's guid and name are read, and the final Update fills the new
			// arrays.
			ButtonCount = AxisCount + HatCount * 8;
			LoadHardwareMap();
			hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
			controllerName = hardwareMap.controllerName;
			hasEmptyGuid = hardwareGuid == System.Guid.Empty ? true : false;
			axisValues = new float[AxisCount2];
			buttonStates = new bool[ButtonCount];
			Source.Enable();
			Update();
		}

		/// <summary>
		/// Copies only the overlapping prefix of each array. For example, 6 axes here and 8 in a
		/// copies 6.
		/// </summary>
		public void CopyFrom(BridgedJoystick a) {
			if (a == null) return;
			rewiredIdValue = a.rewiredIdValue;
			inputManagerIdValue = a.inputManagerIdValue;
			for (int o = 0; o < MathTools.Min(axisValues.Length, a.axisValues.Length); ++o) {
				axisValues[o] = a.axisValues[o];
			}
			for (int b = 0; b < MathTools.Min(buttonStates.Length, a.buttonStates.Length); ++b) {
				buttonStates[b] = a.buttonStates[b];
			}
			buttonStateDirty = a.buttonStateDirty;
			Source.ImportFrom(a.Source);
		}

		[CustomObfuscation(rename = false)]
		public void Update() {
			// The source is prepared before its button and hat states are read, and its frame
			// flags are cleared only after both axes and buttons have consumed them.
			Source.SetUpdateLoop2();
			bool[] a = Source.ButtonStates;
			int[] b = Source.CurrentState.HatSwitches;
			ReadAxes(a, b);
			ReadButtons(a, b);
			Source.ClearFrameFlags();
		}

		[CustomObfuscation(rename = false)]
		public void FillData(ControllerDataUpdater dataUpdater) {
			// The updater's arrays must match this joystick's sizes exactly; otherwise an
			// exception is thrown before any value is copied.
			if (AxisCount2 != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
			if (ButtonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");
			for (int a = 0; a < AxisCount2; ++a) {
				dataUpdater.axisValues[a] = axisValues[a];
			}
			for (int b = 0; b < ButtonCount; ++b) {
				dataUpdater.buttonValues[b] = buttonStates[b];
			}
			// Only ever sets the flag to true; it is not cleared here.
			if (!dataUpdater.hasReceivedInput && buttonStateDirty) dataUpdater.hasReceivedInput = true;
		}

		/// <summary>
		/// Returns 2 for the same rewiredId, checked before the layout. Otherwise it returns 0 if
		/// the base axis, axis or hat counts differ, 2 for the same instanceGuid, 1 for the same
		/// NameHashGuid, and 0 in all other cases. For example, two unassigned joysticks, both with
		/// id -1, score 2 whatever their layouts.
		/// </summary>
		public int GetMatchLevel(BridgedJoystick a) {
			if (a.rewiredIdValue == rewiredIdValue) return 2;
			if (BaseAxisCount != a.BaseAxisCount) return 0;
			if (AxisCount != a.AxisCount) return 0;
			if (HatCount != a.HatCount) return 0;
			if (a.instanceGuid == instanceGuid) return 2;
			if (a.NameHashGuid == NameHashGuid) return 1;
			return 0;
		}

		private BridgedControllerHWInfo CreateHardwareInfo() {
			BridgedControllerHWInfo info = new BridgedControllerHWInfo();
			PopulateHardwareInfo(info);
			return info;
		}

		[CustomObfuscation(rename = false)]
		public BridgedController ToBridgedController() {
			BridgedController info = new BridgedController();
			PopulateHardwareInfo(info);
			return info;
		}

		[CustomObfuscation(rename = false)]
		public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
			return new ControllerDisconnectedEventArgs(rewiredIdValue);
		}

		/// <summary>
		/// Any exception from Acquire is reported as false.
		/// </summary>
		public bool TryOpen() {
			try {
				Source.Platform.Acquire();
			} catch {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Failures while unacquiring are ignored.
		/// </summary>
		public void ReleaseSource() {
			try {
				if (Source.Platform != null)
					Source.Platform.Unacquire();
			} catch { }
		}

		public void PollSource() {
			try {
				if (Source.Platform != null)
					Source.Platform.Poll();
			} catch { }
		}

		private void ReadAxes(bool[] a, int[] b) {
			if (AxisCount2 <= 0)
				return;
			// Only RawInput and DirectInput maps are read; for any other platform the axis values
			// stay as they were. Each map entry's index is its slot in axisValues.
			var o = hardwareMap.map.platform;
			if (o == InputPlatform.RawInput) {
				var r = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
				LA[] s = r.Axes_orig;
				if (s != null) {
					for (int t = 0; t < s.Length; ++t) {
						ReadAxis(s[t], t, a, b);
					}
				}
			} else if (o == InputPlatform.DirectInput) {
				var u = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
				LC[] v = u.Axes_orig;
				if (v != null) {
					for (int w = 0; w < v.Length; ++w) {
						ReadAxis(v[w], w, a, b);
					}
				}
			}
		}

		private void ReadButtons(bool[] a, int[] b) {
			if (ButtonCount <= 0)
				return;
			// Same dispatch as ReadAxes, applied to the map's button entries.
			var o = hardwareMap.map.platform;
			if (o == InputPlatform.RawInput) {
				var r = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
				LB[] s = r.Buttons_orig;
				if (s != null) {
					for (int t = 0; t < s.Length; ++t) {
						ReadButton(s[t], t, a, b);
					}
				}
			} else if (o == InputPlatform.DirectInput) {
				var u = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
				LD[] v = u.Buttons_orig;
				if (v != null) {
					for (int w = 0; w < v.Length; ++w) {
						ReadButton(v[w], w, a, b);
					}
				}
			}
		}

		private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, int b, bool[] o, int[] r) {
			// A map with more axes than AxisCount2 throws at the first extra index. For example, 9
			// mapped and 8 allocated throws at index 8, after slots 0 to 7 have been written.
			if (b >= AxisCount2) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
			axisValues[b] = ReadAxis(a, o, r);
			if (axisValues[b] != 0.0f) {
				buttonStateDirty = true;
			}
		}
	}
}
