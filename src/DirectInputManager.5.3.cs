/*
 * Turns a DirectInput device's readings and identity into calibrated axis values and into the
 * hardware and controller records passed to Rewired, and moves its button state from a polling
 * thread to the main thread. DeviceIdentity reads and calibrates single axes, builds an identifier
 * string, fills info records from its loaded hardware map, and disposes its input buffer once.
 * DataUpdaterSource subscribes to a thread updater, and on each poll it reads the device into a
 * snapshot. When the snapshot changes it queues a timestamped event. ApplyUpdateLoop later drains
 * those events into per-update-loop button data. The poll thread and main thread share the
 * snapshots, the pending calibrator and the event queue under SyncRoot.
 */
using System.Threading;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IDirectInputManager
{
	private partial class DeviceIdentity : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
	{
		/// <summary>
		/// Returns false unless the source type is 1 and the axis index lies in 1..31. Otherwise it
		/// reads the raw axis, clips it to the configured half range, calibrates it and returns
		/// true.
		/// </summary>
		private bool TryGetCalibratedValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value)
		{
			value = 0f;
			if (source.sourceType != 1)
			{
				return false;
			}
			if (source.sourceAxis <= 0 || source.sourceAxis >= 32)
			{
				return false;
			}
			value = ReadDirectAxisValue((Rewired.Platforms.DirectInputAxis)source.sourceAxis);
			// Half-range clipping: with Positive, a reading of -0.4 becomes 0. With Negative, 0.4
			// becomes 0. Any other range leaves the reading unchanged.
			switch (source.sourceAxisRange)
			{
			case Rewired.AxisRange.Positive:
				if (value < 0f)
				{
					value = 0f;
				}
				break;
			case Rewired.AxisRange.Negative:
				if (value > 0f)
				{
					value = 0f;
				}
				break;
			}
			// Calibration type 0 uses a fixed -1..1 range, and type 2 uses the source's own min
			// and max. Type 1 only zeroes readings inside the dead zone: with a dead zone of 0.1,
			// 0.05 becomes 0 and 0.2 stays 0.2. Any other type leaves the value as clipped.
			if (source.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)0)
			{
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.invert, false, Rewired.AxisSensitivityType.Multiplier, 1f, (UnityEngine.AnimationCurve)null);
			}
			else if (source.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)2)
			{
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert, false, Rewired.AxisSensitivityType.Multiplier, 1f, (UnityEngine.AnimationCurve)null);
			}
			else if (source.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)1 && source.axisDeadZone > 0f && Rewired.Utils.MathTools.Abs(value) <= source.axisDeadZone)
			{
				value = 0f;
			}
			return true;
		}

		/// <summary>
		/// Maps the device kind code to a control device type. Any code not listed falls through to
		/// 100.
		/// </summary>
		private Rewired.ControlDeviceType GetControlDeviceType(DirectInputManager.DeviceTypeCode code)
		{
			if (code == DirectInputManager.DeviceTypeCode.ExtraButton19)
			{
				return (Rewired.ControlDeviceType)0;
			}
			if (code == DirectInputManager.DeviceTypeCode.ExtraButton20)
			{
				return (Rewired.ControlDeviceType)2;
			}
			if (code == DirectInputManager.DeviceTypeCode.ExtraButton21)
			{
				return (Rewired.ControlDeviceType)3;
			}
			if (code == DirectInputManager.DeviceTypeCode.ExtraButton18)
			{
				return (Rewired.ControlDeviceType)1;
			}
			if (code == DirectInputManager.DeviceTypeCode.ExtraButton23)
			{
				return (Rewired.ControlDeviceType)7;
			}
			if (code == DirectInputManager.DeviceTypeCode.ExtraButton22)
			{
				return (Rewired.ControlDeviceType)10;
			}
			return (Rewired.ControlDeviceType)100;
		}

		/// <summary>
		/// If the factory returns null, this logs an error and leaves AxisCount and ButtonCount2
		/// unchanged. PopulateControllerInfo dereferences HardwareMap, so it needs a successful
		/// load first.
		/// </summary>
		private void LoadHardwareMap()
		{
			HardwareMap = hardwareMapFactory.Invoke(CreateHardwareInfo());
			if (HardwareMap == null)
			{
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			AxisCount = HardwareMap.axisCount;
			ButtonCount2 = HardwareMap.buttonCount;
		}

		private void ClearState()
		{
		}

		/// <summary>
		/// Joins platform, input source, name, product id and pid/vid key before formatting. A
		/// Bluetooth device with a non-empty Bluetooth name uses that name instead of ProductName,
		/// so its identifier differs from the same product's wired identifier.
		/// </summary>
		private string BuildHardwareIdentifier()
		{
			return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", ((object)Rewired.ReInput.currentPlatform).ToString(), (Rewired.InputSource)1, IsBluetooth && !string.IsNullOrEmpty(BluetoothName) ? BluetoothName : ProductName, ProductId, PidVidKey));
		}

		private void PopulateHardwareInfo(Rewired.BridgedControllerHWInfo info)
		{
			info.inputManagerSource = (Rewired.InputSource)1;
			info.inputSource = info.inputManagerSource;
			info.deviceType = GetControlDeviceType(Kind);
			info.hardwareIdentifier = BuildHardwareIdentifier();
			info.hardwareAxisCount = HardwareAxisCount;
			info.hardwareButtonCount = ButtonCount;
			info.hardwareHatCount = HatCount;
			info.hw_productName = ProductName;
			info.hw_deviceGuid = instanceGuid;
			info.hw_productId = ProductId;
			info.hw_pidVid = new Rewired.PidVid(PidVidKey);
			info.hw_isBluetoothDevice = IsBluetooth;
			// A null Bluetooth name is stored as an empty string.
			info.hw_bluetoothDeviceName = (!string.IsNullOrEmpty(BluetoothName) ? BluetoothName : string.Empty);
			info.definitionMatchTag = DefinitionTag;
		}

		/// <summary>
		/// Fills the shared hardware fields first, then the controller-specific ones. The hardware
		/// counts come from the device, while axisCount and buttonCount come from the loaded map.
		/// </summary>
		private void PopulateControllerInfo(Rewired.BridgedController controller)
		{
			PopulateHardwareInfo(controller);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = HardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = InstanceName;
			controller.productName = ProductName;
			controller.isXInputDevice = IsXInputDevice;
			controller.axisCount = AxisCount;
			controller.buttonCount = ButtonCount2;
			controller.unknownControllerHats = BuildUnknownHats();
			controller.controllerTypeGuid = ControllerTypeGuid;
			controller.controllerExtension = extension;
		}

		/// <summary>
		/// Loop bounds come from the map counts, so buttonStates and axisValues must hold at least
		/// that many entries.
		/// </summary>
		private void ResetAxisAndButtonValues()
		{
			for (int i = 0; i < ButtonCount2; i++)
			{
				buttonStates[i] = false;
			}
			for (int i = 0; i < AxisCount; i++)
			{
				axisValues[i] = 0f;
			}
		}

		/// <summary>
		/// Returns null unless hasEmptyMapGuid is set. Otherwise it builds two hats of eight
		/// consecutive button ids: hat 0 gets 128–135 and hat 1 gets 136–143.
		/// </summary>
		private Rewired.UnknownControllerHat[] BuildUnknownHats()
		{
			if (!hasEmptyMapGuid)
			{
				return null;
			}
			Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[2];
			for (int i = 0; i < 2; i++)
			{
				int firstButton = 128 + i * 8;
				int[] buttonIds = new int[8];
				for (int j = 0; j < 8; j++)
				{
					buttonIds[j] = firstButton + j;
				}
				Rewired.UnknownControllerHat.HatButtons buttons = new Rewired.UnknownControllerHat.HatButtons(buttonIds);
				hats[i] = new Rewired.UnknownControllerHat(buttons);
			}
			return hats;
		}

		/// <summary>
		/// Explicit disposal disposes InputBuffer and suppresses the finalizer. The finalizer
		/// passes false, so it only marks the object disposed. The IsDisposed check makes repeated
		/// calls no-ops.
		/// </summary>
		public void Dispose3()
		{
			Dispose2(true);
			System.GC.SuppressFinalize(this);
		}

		~DeviceIdentity()
		{
			Dispose2(false);
		}

		protected virtual void Dispose2(bool disposing)
		{
			if (IsDisposed)
			{
				return;
			}
			if (disposing && InputBuffer != null)
			{
				InputBuffer.Dispose();
			}
			IsDisposed = true;
		}

		/// <summary>
		/// Orders ascending by inputManagerIdValue and returns 0 on ties.
		/// </summary>
		public static int CompareBySortOrder(DirectInputManager.DeviceIdentity first, DirectInputManager.DeviceIdentity second)
		{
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

		/// <summary>
		/// Orders ascending by hardwareVersion and returns 0 on ties.
		/// </summary>
		public static int CompareBySortKey(DirectInputManager.DeviceIdentity first, DirectInputManager.DeviceIdentity second)
		{
			if (first.hardwareVersion < second.hardwareVersion)
			{
				return -1;
			}
			if (first.hardwareVersion > second.hardwareVersion)
			{
				return 1;
			}
			return 0;
		}
	}

	private partial class DataUpdaterSource : System.IDisposable
	{
		private const int QueueCount = 2;

		private const int ThreadCount = 2;

		private const int EventQueueSize = 128;

		private const int AxisSlotCount = 32;

		private const int DefaultSlot = 0;

		private const int PrimaryEventCode = 264;

		private const int SecondaryEventCode = 268;

		/// <summary>
		/// Holds the device's button count; it sizes ButtonLoops and bounds the commit loop.
		/// </summary>
		private readonly int AxisCount;

		private readonly Rewired.ButtonLoopSet ButtonLoops;

		private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue EventQueue;

		/// <summary>
		/// Optional calibrator that the poll thread steps before each change check; it is set by
		/// SetPendingUpdate or CopyFrom.
		/// </summary>
		private DirectInputManager.AxisCalibrator PendingUpdate;

		/// <summary>
		/// Latest polled device state. AxisDeltaBuffer holds the state last written as an event,
		/// and comparing the two decides whether a poll emits an event.
		/// </summary>
		private readonly ControllerSnapshot AxisBuffer;

		private readonly ControllerSnapshot AxisDeltaBuffer;

		/// <summary>
		/// Effective button values of whichever update loop ApplyUpdateLoop last selected.
		/// </summary>
		public bool[] CurrentButtonStates => ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)ButtonLoops).Current.effectiveValue;

		private readonly object SyncRoot;

		private bool IsEnabled;

		public readonly DeviceHandle Host;

		private readonly ButtonEventProcessor ButtonProcessor;

		public ButtonEventProcessor ProcessorAccess => ButtonProcessor;

		/// <summary>
		/// The event queue is sized to a quarter of InputHub.EventBufferSize, so 1024 gives 256.
		/// Polling is hooked up only when a thread updater exists.
		/// </summary>
		public DataUpdaterSource(DeviceHandle source, Rewired.Config.UpdateLoopSetting updateLoops)
		{
			Host = source;
			AxisCount = source.Info.ButtonCount;
			ButtonLoops = new Rewired.ButtonLoopSet(updateLoops, AxisCount);
			EventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)(InputHub.EventBufferSize * 0.25f), 128, 32, 2);
			ButtonProcessor = new ButtonEventProcessor();
			AxisBuffer = new ControllerSnapshot();
			AxisDeltaBuffer = new ControllerSnapshot();
			SyncRoot = new object();
			if (InputHub.ThreadUpdater != null)
			{
				InputHub.ThreadUpdater.ThreadUpdateEvent += new System.Action(OnThreadUpdate);
			}
		}

		/// <summary>
		/// Selects the current update loop before draining queued events, so the events land in
		/// that loop's data.
		/// </summary>
		public void ApplyUpdateLoop()
		{
			((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)ButtonLoops).SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
			CommitButtonValues();
		}

		public void ClearFrameFlags()
		{
			((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)ButtonLoops).Current.ClearWasTrueThisFrame();
		}

		/// <summary>
		/// Buffers are cleared before the flag is set, so polling starts from empty state.
		/// </summary>
		public void Enable()
		{
			ClearBuffers();
			IsEnabled = true;
		}

		public void Disable()
		{
			// The flag is cleared first so the poll thread stops producing events before the
			// buffers are emptied.
			IsEnabled = false;
			ClearBuffers();
		}

		/// <summary>
		/// Ignores null, itself and instances with a different button count. It holds both locks
		/// while copying, and rebinds the pending calibrator to this instance's AxisBuffer.
		/// </summary>
		public void CopyFrom(DirectInputManager.DataUpdaterSource other)
		{
			if (other == null || other == this)
			{
				return;
			}
			if (other.AxisCount != AxisCount)
			{
				return;
			}
			Monitor.Enter(SyncRoot);
			try
			{
				Monitor.Enter(other.SyncRoot);
				try
				{
					ButtonLoops.Import(other.ButtonLoops);
					ButtonProcessor.CopyFrom(other.ButtonProcessor);
					AxisBuffer.CopyFrom(other.AxisBuffer);
					AxisDeltaBuffer.CopyFrom(other.AxisDeltaBuffer);
					EventQueue.ImportAll(other.EventQueue);
					PendingUpdate = DirectInputManager.AxisCalibrator.Create(other.PendingUpdate, AxisBuffer);
					IsEnabled = other.IsEnabled;
				}
				finally
				{
					Monitor.Exit(other.SyncRoot);
				}
			}
			finally
			{
				Monitor.Exit(SyncRoot);
			}
		}

		/// <summary>
		/// Replaces any earlier calibrator under the lock because the poll thread steps it.
		/// </summary>
		public void SetPendingUpdate(int axis, int from, int to, float duration)
		{
			Monitor.Enter(SyncRoot);
			try
			{
				PendingUpdate = new DirectInputManager.AxisCalibrator(AxisBuffer, axis, from, to, duration);
			}
			finally
			{
				Monitor.Exit(SyncRoot);
			}
		}

		/// <summary>
		/// Runs on the updater thread. A failed device read silently drops this poll. An unchanged
		/// state produces no event, so the queue only grows when input changes.
		/// </summary>
		private void OnThreadUpdate()
		{
			float time = default(float);
			if (!IsEnabled)
			{
				return;
			}
			try
			{
				Host.ReadState(AxisBuffer);
				time = Rewired.ReInput.realTime;
			}
			catch
			{
				return;
			}
			Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper eventWrapper = null;
			Monitor.Enter(SyncRoot);
			try
			{
				if (PendingUpdate != null)
				{
					PendingUpdate.Update2(time);
				}
				if (!AxisBuffer.IsSameAs(AxisDeltaBuffer))
				{
					eventWrapper = EventQueue.T_CreateEvent();
					try
					{
						ButtonEventProcessor.WriteEvent(AxisBuffer, time, eventWrapper.Event);
					}
					finally
					{
						// The wrapper is disposed in finally so it is released even when
						// WriteEvent throws.
						if (eventWrapper != null)
						{
							((System.IDisposable)eventWrapper).Dispose();
						}
					}
					AxisDeltaBuffer.CopyFrom(AxisBuffer);
				}
			}
			finally
			{
				Monitor.Exit(SyncRoot);
			}
		}

		/// <summary>
		/// Each queued event is decoded in order and written into every button slot with its own
		/// timestamp, so each event applies a full button snapshot.
		/// </summary>
		private void CommitButtonValues()
		{
			while (EventQueue.ProcessNewEvents())
			{
				ButtonProcessor.ReadFromEvent(ref EventQueue.currentEvent);
				for (int i = 0; i < AxisCount; i++)
				{
					ButtonLoops.SetValue(i, ButtonProcessor.ButtonStates[i], EventQueue.currentEvent.GetTimestamp());
				}
			}
		}

		/// <summary>
		/// Only the structures the poll thread touches are reset under the lock. ButtonProcessor
		/// and ButtonLoops are used on the main thread and are reset outside it.
		/// </summary>
		private void ClearBuffers()
		{
			ButtonProcessor.Reset();
			Monitor.Enter(SyncRoot);
			try
			{
				AxisBuffer.Reset();
				AxisDeltaBuffer.Reset();
				EventQueue.Clear();
			}
			finally
			{
				Monitor.Exit(SyncRoot);
			}
			ButtonLoops.Clear();
		}

		private bool IsDisposed;

		/// <summary>
		/// Disposal routes through DisposeCore, and only this path passes true. The finalizer
		/// passes false.
		/// </summary>
		public void Dispose()
		{
			DisposeCore(true);
			System.GC.SuppressFinalize(this);
		}

		~DataUpdaterSource()
		{
			DisposeCore(false);
		}
	}
}
