/*
 * Wraps one joystick for the Rewired input manager. JoystickEntry resolves a hardware map, fills
 * Rewired's bridged controller and hardware-info records, works out resting axis values for custom
 * calculation sources, and provides comparers for sorting entries. InputQueueHandle carries state
 * across threads: a joystick-thread callback reads the device into a live buffer and queues a
 * low-level event whenever the read differs from the last queued snapshot. ApplyUpdateLoop, on the
 * main side, then drains those events into per-loop button state. A per-handle lock guards the
 * buffers, the queue and the pending event shared by both sides, and Enable and Disable both clear
 * all of them.
 */
using System;
using System.Threading;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IPlatformInputSource
{
	private partial class JoystickEntry : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
	{
		/// <summary>
		/// Standard dispose pattern: releases managed resources, then suppresses the finalizer so
		/// ReleaseResources is not called again with disposing false.
		/// </summary>
		public void ReleaseAll()
		{
			ReleaseResources(disposing: true);
			GC.SuppressFinalize(this);
		}

		~JoystickEntry()
		{
			// From the finalizer only the flag is set; Manager is left alone because it may
			// already have been finalized.
			ReleaseResources(disposing: false);
		}

		protected virtual void ReleaseResources(bool disposing)
		{
			// isInitialized acts as the released flag here: once set, later calls return at once,
			// so Manager is disposed at most once through this path.
			if (isInitialized)
			{
				return;
			}
			if (disposing)
			{
				if (Manager != null)
				{
					Manager.Dispose();
				}
			}
			isInitialized = true;
		}

		/// <summary>
		/// Orders entries ascending by systemIndex and fits Comparison&lt;JoystickEntry&gt; for
		/// List.Sort. Ties return 0, and Sort is unstable, so equal entries may change places.
		/// </summary>
		public static int CompareByPriority(JoystickEntry left, JoystickEntry right)
		{
			if (left.systemIndex < right.systemIndex)
			{
				return -1;
			}
			if (left.systemIndex > right.systemIndex)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Same ascending pattern as CompareByPriority, keyed on sequenceNumber.
		/// </summary>
		public static int CompareByIndex(JoystickEntry left, JoystickEntry right)
		{
			if (left.sequenceNumber < right.sequenceNumber)
			{
				return -1;
			}
			if (left.sequenceNumber > right.sequenceNumber)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Returns false only when sourceType is not 1 or sourceAxis is outside 1 to 31. Every
		/// other input returns true with value set to the axis's default value, possibly clamped or
		/// calibrated.
		/// </summary>
		private bool CalibrateAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float value)
		{
			value = 0f;
			if (sourceData.sourceType != 1)
			{
				return false;
			}
			if (sourceData.sourceAxis <= 0 || sourceData.sourceAxis >= 32)
			{
				return false;
			}
			value = GetDefaultAxisValue((Rewired.Platforms.DirectInputAxis)sourceData.sourceAxis);
			// Only one-sided ranges go on to calibration, and a value on the wrong side is zeroed:
			// Positive with -0.3 gives 0. Any other range returns the raw default value untouched.
			switch (sourceData.sourceAxisRange)
			{
			case Rewired.AxisRange.Positive:
				if (value < 0f)
				{
					value = 0f;
					return true;
				}
				break;
			case Rewired.AxisRange.Negative:
				if (value > 0f)
				{
					value = 0f;
					return true;
				}
				break;
			default:
				return true;
			}
			if (sourceData.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Default)
			{
				// Default calibration uses fixed -1..1 bounds with the source's zero, dead zone
				// and invert.
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1f, 1f, sourceData.axisDeadZone, sourceData.invert, false, Rewired.AxisSensitivityType.Static, 1f, null);
				return true;
			}
			if (sourceData.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Custom)
			{
				// Custom calibration swaps in the source's own min and max for -1..1.
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, Rewired.AxisSensitivityType.Static, 1f, null);
				return true;
			}
			// Legacy applies only the dead zone. With 0.2, a value of 0.15 becomes 0 while 0.25
			// stays 0.25. A dead zone of 0 or less, or any other calibration type, leaves the
			// value as it is.
			if (sourceData.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Legacy && sourceData.axisDeadZone > 0f)
			{
				if (!(Rewired.Utils.MathTools.Abs(value) > sourceData.axisDeadZone))
				{
					value = 0f;
				}
			}
			return true;
		}

		/// <summary>
		/// Matches by equality against fixed ControllerInfo values; anything unmatched maps to
		/// Unknown.
		/// </summary>
		private Rewired.ControlDeviceType GetControlDeviceType(ControllerInfo deviceInfo)
		{
			if (deviceInfo == ControllerInfo.Button19)
			{
				return Rewired.ControlDeviceType.Gamepad;
			}
			if (deviceInfo == ControllerInfo.Button20)
			{
				return Rewired.ControlDeviceType.Joystick;
			}
			if (deviceInfo == ControllerInfo.Button21)
			{
				return Rewired.ControlDeviceType.Wheel;
			}
			if (deviceInfo == ControllerInfo.Button18)
			{
				return Rewired.ControlDeviceType.FlightYoke;
			}
			if (deviceInfo == ControllerInfo.Button23)
			{
				return Rewired.ControlDeviceType.OtherController;
			}
			if (deviceInfo == ControllerInfo.Button22)
			{
				return Rewired.ControlDeviceType.Other;
			}
			return Rewired.ControlDeviceType.Unknown;
		}

		private void LoadDefaultHardwareMap()
		{
			// On a null map the error is logged and axisCount and buttonCount keep their previous
			// values. FillControllerInfo dereferences hardwareMap, so it relies on this having
			// succeeded.
			hardwareMap = hardwareMapResolver(ToHardwareInfo());
			if (hardwareMap == null)
			{
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			axisCount = hardwareMap.axisCount;
			buttonCount = hardwareMap.buttonCount;
		}

		private void EmptyHandler()
		{
		}

		private string BuildHardwareIdentifier()
		{
			// Joins the platform name, the input source, customName when set and non-empty
			// (otherwise fallbackName), deviceFlags and devicePathId with no separators. The
			// result is then normalized by FormatHardwareIdentifierString.
			return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), Rewired.InputSource.Joystick, (hasCustomName && !string.IsNullOrEmpty(customName)) ? customName : fallbackName, deviceFlags, devicePathId));
		}

		private void FillHardwareInfo(Rewired.BridgedControllerHWInfo hwInfo)
		{
			hwInfo.inputManagerSource = Rewired.InputSource.Joystick;
			hwInfo.inputSource = hwInfo.inputManagerSource;
			hwInfo.deviceType = GetControlDeviceType(info);
			hwInfo.hardwareIdentifier = BuildHardwareIdentifier();
			hwInfo.hardwareAxisCount = vendorId;
			hwInfo.hardwareButtonCount = ButtonCount;
			hwInfo.hardwareHatCount = HatCount;
			hwInfo.hw_productName = fallbackName;
			hwInfo.hw_deviceGuid = instanceGuid;
			hwInfo.hw_productId = deviceFlags;
			hwInfo.hw_pidVid = new Rewired.PidVid(devicePathId);
			hwInfo.hw_isBluetoothDevice = hasCustomName;
			// Stores an empty string rather than null when customName is missing.
			hwInfo.hw_bluetoothDeviceName = (!string.IsNullOrEmpty(customName) ? customName : string.Empty);
			hwInfo.definitionMatchTag = serialNumber;
		}

		private void FillControllerInfo(Rewired.BridgedController controller)
		{
			// The same controller object, cast to its hardware-info type, gets its hardware fields
			// filled before the controller-level fields below.
			FillHardwareInfo((Rewired.BridgedControllerHWInfo)controller);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = productName;
			controller.productName = fallbackName;
			controller.isXInputDevice = isVirtual;
			controller.axisCount = axisCount;
			controller.buttonCount = buttonCount;
			// Null unless guidMissing is set.
			controller.unknownControllerHats = CreateUnknownHats();
			controller.controllerTypeGuid = hardwareGuid;
			controller.controllerExtension = extension;
		}

		/// <summary>
		/// Zeroes only the first buttonCount and axisCount slots, so both arrays must be at least
		/// that long.
		/// </summary>
		private void ResetButtonStates()
		{
			for (int i = 0; i < buttonCount; i++)
			{
				buttonValues[i] = false;
			}
			for (int j = 0; j < axisCount; j++)
			{
				axisValues[j] = 0f;
			}
		}

		private Rewired.UnknownControllerHat[] CreateUnknownHats()
		{
			if (!guidMissing)
			{
				return null;
			}
			Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[2];
			for (int i = 0; i < 2; i++)
			{
				// Each hat takes eight consecutive button indices: hat 0 uses 128–135 and hat 1
				// uses 136–143.
				int firstButton = 128 + i * 8;
				int[] buttons = new int[8];
				buttons[0] = firstButton;
				buttons[1] = firstButton + 1;
				buttons[2] = firstButton + 2;
				buttons[3] = firstButton + 3;
				buttons[4] = firstButton + 4;
				buttons[5] = firstButton + 5;
				buttons[6] = firstButton + 6;
				buttons[7] = firstButton + 7;
				Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(buttons);
				hats[i] = new Rewired.UnknownControllerHat(hatButtons);
			}
			return hats;
		}
	}

	private partial class InputQueueHandle : IDisposable
	{
		private const int LoopSlotCount = 2;

		private const int ThreadCount = 2;

		private const int QueueCapacity = 128;

		private const int EventBatchSize = 32;

		private const int NoneIndex = 0;

		private const int StateOffsetA = 264;

		private const int StateOffsetB = 272;

		/// <summary>
		/// Set from the device's button count. It sizes buttonLoops, bounds the replay loop in
		/// ProcessQueuedEvents and must match for CopyFrom to proceed.
		/// </summary>
		private readonly int sourceId;

		private readonly Rewired.ButtonLoopSet buttonLoops;

		private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue eventQueue;

		/// <summary>
		/// Latest object set by QueueEvent. Under the lock, OnThreadUpdate calls ApplyStateUpdate
		/// on it with each read's timestamp.
		/// </summary>
		private DirectInputJoystickManager.AxisCalibrator pendingEvent;

		/// <summary>
		/// liveBuffer receives each device read. pendingBuffer holds the last state written to the
		/// queue and is compared against to skip unchanged reads.
		/// </summary>
		private readonly global::ControllerState liveBuffer;

		private readonly global::ControllerState pendingBuffer;

		private readonly object syncLock;

		private bool isEnabled;

		public readonly DeviceInstanceReader Source;

		private readonly ControllerState inputState;

		private bool isDisposed;

		public bool[] EffectiveValues => buttonLoops.Current.effectiveValue;

		public ControllerState InputState => inputState;

		public InputQueueHandle(DeviceInstanceReader source, Rewired.Config.UpdateLoopSetting updateLoops)
		{
			Source = source;
			sourceId = source.DeviceInfo.ButtonCount;
			buttonLoops = new Rewired.ButtonLoopSet(updateLoops, sourceId);
			// The first queue argument is the joystick refresh rate times 0.25, truncated: a rate
			// of 1000 gives 250.
			eventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), 128, 32, 2);
			inputState = new ControllerState();
			liveBuffer = new global::ControllerState();
			pendingBuffer = new global::ControllerState();
			syncLock = new object();
			// With no joystick thread at construction, nothing subscribes, so no reads are queued
			// for this handle.
			if (InputThreadManager.JoystickThread != null)
			{
				InputThreadManager.JoystickThread.ThreadUpdateEvent += OnThreadUpdate;
			}
		}

		public void ApplyUpdateLoop()
		{
			// Switches to the current update loop before draining, so queued events land in that
			// loop's button state.
			buttonLoops.SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
			ProcessQueuedEvents();
		}

		public void ClearFrameFlags()
		{
			buttonLoops.Current.ClearWasTrueThisFrame();
		}

		public void Enable()
		{
			// Clears state first and only then lets OnThreadUpdate start reading.
			ResetState();
			isEnabled = true;
		}

		public void Disable()
		{
			// The flag drops before the reset so the thread callback stops reading before buffers
			// are cleared.
			isEnabled = false;
			ResetState();
		}

		public void CopyFrom(InputQueueHandle other)
		{
			// Null, self, or a handle with a different button count leaves this handle unchanged.
			if (other == null)
			{
				return;
			}
			if (other == this)
			{
				return;
			}
			if (other.sourceId != sourceId)
			{
				return;
			}
			object obj;
			// Locks this handle, then the other, and holds both while the loops, buffers, queue
			// and pending event are copied.
			Monitor.Enter(obj = syncLock);
			try
			{
				object obj2;
				Monitor.Enter(obj2 = other.syncLock);
				try
				{
					buttonLoops.Import(other.buttonLoops);
					inputState.CopyFrom(other.inputState);
					liveBuffer.CopyFrom(other.liveBuffer);
					pendingBuffer.CopyFrom(other.pendingBuffer);
					eventQueue.ImportAll(other.eventQueue);
					// The copied pending event is rebuilt against this handle's liveBuffer, not
					// the source handle's.
					pendingEvent = AxisCalibrator.Create(other.pendingEvent, liveBuffer);
					isEnabled = other.isEnabled;
				}
				finally
				{
					Monitor.Exit(obj2);
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		public void QueueEvent(int P_0, int P_1, int P_2, float P_3)
		{
			object obj;
			Monitor.Enter(obj = syncLock);
			try
			{
				// Replaces any earlier pending event, so only the latest survives, bound to
				// liveBuffer.
				pendingEvent = new AxisCalibrator(liveBuffer, P_0, P_1, P_2, P_3);
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		private void OnThreadUpdate()
		{
			if (!isEnabled)
			{
				return;
			}
			double timestamp;
			try
			{
				// A read that throws drops this tick, and nothing is queued.
				Source.ReadState(liveBuffer);
				timestamp = Rewired.ReInput.realTime;
			}
			catch
			{
				return;
			}
			object obj;
			Monitor.Enter(obj = syncLock);
			try
			{
				if (pendingEvent != null)
				{
					pendingEvent.ApplyStateUpdate(timestamp);
				}
				// An event is written only when the read differs from the last queued snapshot,
				// and the snapshot is then updated to match.
				if (!liveBuffer.IsEqualTo(pendingBuffer))
				{
					using (Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper wrapper = eventQueue.T_CreateEvent())
					{
						ControllerState.WriteEventBuffer(liveBuffer, timestamp, wrapper.Event);
					}
					pendingBuffer.CopyFrom(liveBuffer);
				}
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}

		private void ProcessQueuedEvents()
		{
			// Drains every available event, replaying the full button state into buttonLoops with
			// that event's timestamp.
			while (eventQueue.ProcessNewEvents())
			{
				inputState.ReadLowLevelEvent(ref eventQueue.currentEvent);
				for (int i = 0; i < sourceId; i++)
				{
					buttonLoops.SetValue(i, inputState.ButtonStates[i], eventQueue.currentEvent.GetTimestamp());
				}
			}
		}

		private void ResetState()
		{
			// inputState is reset outside the lock, since OnThreadUpdate does not touch it. The
			// buffers and queue shared with the joystick thread are cleared under the lock.
			inputState.ResetState();
			object obj;
			Monitor.Enter(obj = syncLock);
			try
			{
				liveBuffer.ResetState();
				pendingBuffer.ResetState();
				eventQueue.Clear();
			}
			finally
			{
				Monitor.Exit(obj);
			}
			buttonLoops.Clear();
		}

		public void Dispose()
		{
			// Same dispose pattern as JoystickEntry.ReleaseAll.
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}

		~InputQueueHandle()
		{
			ReleaseResources(false);
		}
	}
}
