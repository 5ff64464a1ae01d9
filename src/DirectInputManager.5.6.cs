/*
 * Turns DirectInput joystick data into the shapes the rest of the input system consumes, and
 * buffers button state between a background input thread and the main update loop. JoystickDevice
 * loads a hardware map, fills bridged controller descriptions from its own fields, and computes
 * custom axes from raw axis readings. ButtonStateCache subscribes to the input thread's update
 * event, where it polls the source into pendingInputs and queues an event only when that state
 * differs from the last flushed copy. The main loop then drains the queue into per-update-loop
 * button values. State shared by both threads is guarded by syncLock.
 */
using Rewired.Internal;
using Rewired;
using Rewired.Data;
using UnityEngine;
using System;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;
using Rewired.Data.Mapping;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager {
	private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
		
		/// <summary>
		/// Only sourceType 1 with sourceAxis in 1..31 is handled, and anything else returns false
		/// with rawValue 0. The reading is first clipped to the requested half-range, so a Positive
		/// source reading -0.4 becomes 0. Calibration is applied next. Calibrated uses a fixed
		/// -1..1 span, DeviceCalibration uses the source's min and max, and Raw only applies the
		/// dead zone.
		/// </summary>
		private bool TryCalculateCustomAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float rawValue) {
			rawValue = 0f;
			if(source.sourceType != 1) return false;
			if(source.sourceAxis <= 0) return false;
			if(source.sourceAxis < 32) {
				rawValue = ReadDirectInputAxis((DirectInputAxis)source.sourceAxis);
				if(source.sourceAxisRange == AxisRange.Positive) {
					if(rawValue < 0.0f) rawValue = 0f;
				} else if(source.sourceAxisRange == AxisRange.Negative) {
					if(rawValue > 0.0f) rawValue = 0f;
				}
				switch(source.axisCalibrationType) {
					case Rewired.Data.Mapping.AxisCalibrationType.Calibrated: {
						rawValue = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(rawValue, source.axisZero, -1.0f, 1.0f, source.axisDeadZone, source.invert, false, Rewired.AxisSensitivityType.Multiplier, 1.0f, null);
						break;
					}
					case Rewired.Data.Mapping.AxisCalibrationType.Raw: {
						// A dead zone of zero or less leaves the raw value untouched. Otherwise a
						// reading of 0.05 with a dead zone of 0.1 becomes 0.
						if(source.axisDeadZone <= 0.0f) break;
						if(Rewired.Utils.MathTools.Abs(rawValue) <= source.axisDeadZone) {
							rawValue = 0f;
						}
						break;
					}
					case Rewired.Data.Mapping.AxisCalibrationType.DeviceCalibration: {
						rawValue = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(rawValue, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert, false, Rewired.AxisSensitivityType.Multiplier, 1.0f, null);
						break;
					}
					default: break;
				}
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Maps a few hardware codes to a device type, and any other code yields Unknown.
		/// </summary>
		private Rewired.ControlDeviceType GetControlDeviceType(HardwareCode code) {
			if(code == HardwareCode.Reserved19) return Rewired.ControlDeviceType.XboxOne;
			else if(code == HardwareCode.Reserved20) return Rewired.ControlDeviceType.Switch_JoyConLeft;
			else if(code == HardwareCode.Reserved21) return Rewired.ControlDeviceType.Switch_JoyConRight;
			else if(code == HardwareCode.Reserved18) return Rewired.ControlDeviceType.PS4DualShock;
			else if(code == HardwareCode.Reserved23) return Rewired.ControlDeviceType.SNESStyle;
			else if(code == HardwareCode.Reserved22) return Rewired.ControlDeviceType.SwitchPro;
			return Rewired.ControlDeviceType.Unknown;
		}
		
		/// <summary>
		/// When the factory returns null, axisCount and buttonCount keep their previous values, and
		/// later callers such as FillBridgedControllerInfo still dereference hardwareMap.
		/// </summary>
		private void LoadHardwareMap() {
			hardwareMap = hardwareMapFactory(CreateHardwareInfo());
			if(hardwareMap == null) {
				Rewired.Logger.LogError("Default hardware map not found!");
				return; // do not update anything
			}
			axisCount = hardwareMap.axisCount;
			buttonCount = hardwareMap.buttonCount;
		}
		
		private string BuildHardwareIdentifier() {
			// The identifier joins the platform, the DirectInput source, a name, hardwareIndex and
			// hashSeed. The name is the Bluetooth name only for a Bluetooth device with a
			// non-empty name; otherwise it is fallbackName.
			return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", ReInput.currentPlatform.ToString(), Rewired.InputSource.DirectInput, IsBluetoothDevice && !string.IsNullOrEmpty(bluetoothDeviceName) ? bluetoothDeviceName : fallbackName, hardwareIndex, hashSeed));
		}
		
		private void FillHardwareInfo(Rewired.BridgedControllerHWInfo controller) {
			controller.inputManagerSource = Rewired.InputSource.DirectInput;
			controller.inputSource = controller.inputManagerSource;
			controller.deviceType = GetControlDeviceType(hardwareKind);
			controller.hardwareIdentifier = BuildHardwareIdentifier();
			controller.hardwareAxisCount = hardwareAxisCount;
			controller.hardwareButtonCount = ButtonCount;
			controller.hardwareHatCount = HatCount;
			controller.hw_productName = fallbackName;
			controller.hw_deviceGuid = instanceGuid;
			controller.hw_productId = hardwareIndex;
			// hashSeed serves both as the last part of the identifier and as the PID/VID value.
			controller.hw_pidVid = new Rewired.PidVid(hashSeed);
			controller.hw_isBluetoothDevice = IsBluetoothDevice;
			controller.hw_bluetoothDeviceName = !string.IsNullOrEmpty(bluetoothDeviceName) ? bluetoothDeviceName : string.Empty;
			controller.definitionMatchTag = definitionMatchTag;
		}
		
		/// <summary>
		/// Requires a loaded, non-null hardwareMap, since its game map is built here.
		/// </summary>
		private void FillBridgedControllerInfo(Rewired.BridgedController controller) {
			// The common hardware fields are filled first, and the bridged-specific fields are
			// layered on top.
			FillHardwareInfo((Rewired.BridgedControllerHWInfo)controller);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
			controller.axisCount = axisCount;
			controller.buttonCount = buttonCount;
			controller.productName = fallbackName;
			controller.controllerTypeGuid = ControllerTypeGuid;
			controller.isXInputDevice = isVirtual;
			controller.unknownControllerHats = BuildUnknownControllerHats();
			controller.instanceName = instanceName;
			controller.controllerExtension = extension;
		}
		
		/// <summary>
		/// Hats are built only when hasEmptyGuid is set, and otherwise null is returned. There are
		/// two hats of eight consecutive button indices each: hat 0 uses 128..135 and hat 1 uses
		/// 136..143.
		/// </summary>
		private Rewired.UnknownControllerHat[] BuildUnknownControllerHats() {
			if(!hasEmptyGuid) return null;
			Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[2];
			for(int i = 0; i < 2; i++) {
				int startIndex = 128 + (i * 8);
				var buttonIndices = new int[8];
				buttonIndices[0] = startIndex;
				buttonIndices[1] = startIndex + 1;
				buttonIndices[2] = startIndex + 2;
				buttonIndices[3] = startIndex + 3;
				buttonIndices[4] = startIndex + 4;
				buttonIndices[5] = startIndex + 5;
				buttonIndices[6] = startIndex + 6;
				buttonIndices[7] = startIndex + 7;
				var buttonSet = new Rewired.UnknownControllerHat.HatButtons(buttonIndices);
				hats[i] = new Rewired.UnknownControllerHat(buttonSet);
            }
			return hats;
        }
		
		public void Dispose4() {
			Dispose3(true);
			System.GC.SuppressFinalize(this);
		}
        
        ~JoystickDevice() {
			Dispose3(false);
		}
		
		/// <summary>
		/// isConnected is the guard here: once set, later calls return at once, so State is
		/// disposed at most once. The finalizer path passes false and never touches State.
		/// </summary>
		protected virtual void Dispose3(bool disposing) {
			if(isConnected) return;
			if(disposing && State != null) {
				State.Dispose();
			}
			isConnected = true;
		}
		
		/// <summary>
		/// Orders devices by ascending DeviceIndex, in a form usable as a sort comparison.
		/// </summary>
		public static int CompareByDeviceIndex(JoystickDevice x, JoystickDevice y) {
			if(x.DeviceIndex < y.DeviceIndex) return -1;
			if(x.DeviceIndex > y.DeviceIndex) return 1;
			return 0;
		}
		
		/// <summary>
		/// Orders devices by ascending SortPriority. Equal priorities compare as 0, so their
		/// relative order is left to the sort.
		/// </summary>
		public static int CompareBySortPriority(JoystickDevice x, JoystickDevice y) {
			if(x.SortPriority < y.SortPriority) return -1;
			if(x.SortPriority > y.SortPriority) return 1;
			return 0;
		}
	}
	
	private partial class ButtonStateCache : System.IDisposable {
		private readonly int loopCount;
		private readonly Rewired.ButtonLoopSet buttonLoops;
		private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue eventQueue;
		private CalibratedStateFilter pendingEvent;
		private readonly InputState pendingInputs;
		private readonly InputState flushedInputs;
		private readonly object syncLock;
		private bool isEnabled;
		public readonly JoystickInputSource Source;
		private readonly ButtonSnapshot snapshotBuffer;
		private bool isDisposed;
		
		/// <summary>
		/// Reads from whichever update loop buttonLoops currently selects.
		/// </summary>
		public bool[] EffectiveValues {
			get {
				return buttonLoops.Current.effectiveValue;
			}
		}
		
		public ButtonSnapshot Snapshot {
			get {
				return snapshotBuffer;
			}
		}
		
		public ButtonStateCache(JoystickInputSource source, Rewired.Config.UpdateLoopSetting updateLoops) {
			Source = source;
			loopCount = source.Info.ButtonCount;
			buttonLoops = new Rewired.ButtonLoopSet(updateLoops, loopCount);
			// The first queue argument scales with the joystick refresh rate: a quarter of it,
			// truncated to int.
			eventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), 128, 32, 2);
			snapshotBuffer = new ButtonSnapshot();
			pendingInputs = new InputState();
			flushedInputs = new InputState();
			syncLock = new object();
			// Without an input thread, nothing ever fills the event queue.
			if(InputThreadManager.InputThread != null) {
				InputThreadManager.InputThread.ThreadUpdateEvent += OnThreadUpdate;
			}
		}
		
		/// <summary>
		/// Switches buttonLoops to the current update loop and then drains pending thread events
		/// into it.
		/// </summary>
		public void OnUpdateLoopChanged() {
			buttonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
			ApplyQueuedEvents();
		}
		
		public void ClearFrameFlags() {
			buttonLoops.Current.ClearWasTrueThisFrame();
		}
		
		/// <summary>
		/// State is cleared before enabling, so the thread cannot publish data left from before.
		/// </summary>
		public void Enable() {
			ClearAll();
			isEnabled = true;
		}

		public void Disable() {
			isEnabled = false;
			ClearAll();
		}

        /// <summary>
        /// Ignores null, itself and caches with a different button count. Both locks are held, this
        /// cache's first, while queues, inputs and the pending event are copied. The pending event
        /// is rebuilt against this cache's own pendingInputs.
        /// </summary>
        public void CopyFrom(ButtonStateCache source) {
			if(source == null) return;
			if(ReferenceEquals(source, this)) return;
			if(source.loopCount != loopCount) return;
			double time = ReInput.realTime;
			lock(syncLock) {
				lock(source.syncLock) {
					buttonLoops.Import(source.buttonLoops);
					snapshotBuffer.CopyFrom(source.snapshotBuffer);
					pendingInputs.CopyFrom(source.pendingInputs);
					flushedInputs.CopyFrom(source.flushedInputs);
					eventQueue.ImportAll(source.eventQueue);
					pendingEvent = CalibratedStateFilter.TryCreate(source.pendingEvent, pendingInputs);
					isEnabled = source.isEnabled;
				}
			}
		}

        /// <summary>
        /// A new event replaces any pending one. The thread runs it on each update through
        /// Process2.
        /// </summary>
        public void QueueEvent(int elementType, int elementIndex, int value, float duration) {
			lock(syncLock) {
				pendingEvent = new CalibratedStateFilter(pendingInputs, elementType, elementIndex, value, duration);
            }
		}
		
		/// <summary>
		/// Runs on the input thread. Any exception from polling or from reading the time drops the
		/// whole update silently.
		/// </summary>
		private void OnThreadUpdate() {
			if(!isEnabled) return;
			double time;
			try {
				// Import the state into the local copy
				Source.PollState(pendingInputs);

				time = ReInput.realTime;
			} catch {
				return;
			}
            lock(syncLock) {
				if(pendingEvent != null) {
					pendingEvent.Process2(time);
				}
				// Comparing against the last flushed state means unchanged polls add no events to
				// the queue.
				if(pendingInputs.StateEquals(flushedInputs)) return; // no changes
				using(Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper eventWrapper = eventQueue.T_CreateEvent()) {
					ButtonSnapshot.FillEventBuffer(pendingInputs, time, eventWrapper.Event);
				}
				// flushedInputs is updated only after the event is written, and the next
				// comparison depends on it.
				flushedInputs.CopyFrom(pendingInputs);
			}
		}
		
		/// <summary>
		/// Each dequeued event is decoded into snapshotBuffer and then written to every button with
		/// that event's timestamp, so events are applied in queue order.
		/// </summary>
		private void ApplyQueuedEvents() {
			while(eventQueue.ProcessNewEvents()) {
				snapshotBuffer.ReadEvent(ref eventQueue.currentEvent);
				for(int i = 0; i < loopCount; i++) {
					buttonLoops.SetValue(i, snapshotBuffer.buttonValues[i], eventQueue.currentEvent.GetTimestamp());
				}
			}
		}
		
		/// <summary>
		/// Only the thread-shared inputs and queue need syncLock. The snapshot and loop values are
		/// used on the main side.
		/// </summary>
		private void ClearAll() {
			snapshotBuffer.Reset();
			lock(syncLock) {
				pendingInputs.Reset();
				flushedInputs.Reset();
				eventQueue.Clear();
			}
			buttonLoops.Clear();
		}

		public void Dispose() {
			Dispose2(true);
			System.GC.SuppressFinalize(this);
		}

        ~ButtonStateCache() {
			Dispose2(false);
		}
		
		/// <summary>
		/// Unsubscribing also runs on the finalizer path, so the input thread stops calling
		/// OnThreadUpdate even when Dispose was never called.
		/// </summary>
		protected virtual void Dispose2(bool disposing) {
			if(isDisposed) return;
			if(disposing) {
				Disable();
				eventQueue.Dispose();
			}
			if(InputThreadManager.InputThread != null) { // unsubscribe
				InputThreadManager.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
			}
			isDisposed = true;
		}
		
		/// <summary>
		/// Divides the magnitude by 65535, restores the sign and clamps the result. For example,
		/// 32767 gives about 0.5, -65535 gives -1, and 100000 clamps to 1.
		/// </summary>
		private static float ToNormalizedAxis(int value) {
			if(value == 0) return 0.0f;
			return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign(value), -1.0f, 1.0f);
		}
	}
}
