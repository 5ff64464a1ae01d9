/*
 * Describes a joystick that is bridged into Rewired, and buffers its state between a polling
 * thread and the main update. BridgedJoystick copies its own properties into
 * BridgedControllerHWInfo and BridgedController records and provides two sort comparisons.
 * ControllerInputBuffer subscribes to the update thread's event when constructed. While capturing,
 * each thread tick polls the device into CurrentEvents and enqueues an event only when that state
 * differs from the last one enqueued. ApplyUpdateLoop on the main side drains the queue into
 * AxisValues and the per-button loop state, and SyncRoot guards the snapshots and pending update
 * that both threads touch.
 */
using System;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Interfaces;
internal partial class JoystickInputManager : PlatformInputManager, IInputSource2 {
	partial class BridgedJoystick : IInputManagerJoystickPublic {
		/// <summary>
		/// The five parts are joined with no separator before being formatted. The name part is
		/// BluetoothDeviceName only when HasProductName is true and that name is non-empty;
		/// otherwise it is FallbackName.
		/// </summary>
		private string BuildHardwareIdentifier() {
			return InputTools.FormatHardwareIdentifierString(string.Format(
				"{0}{1}{2}{3}{4}"
				,ReInput.currentPlatform.ToString()
				,InputSource.RawInput
				,HasProductName && !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : FallbackName
				,Index,HardwareGuid));
		}
		private void FillHardwareInfo(BridgedControllerHWInfo k) {
			k.inputManagerSource = InputSource.RawInput;
			// This reads the field set on the previous line, so both source fields end up as
			// RawInput, and the two lines must stay in this order.
			k.inputSource = k.inputManagerSource;
			k.deviceType = ToControlDeviceType(Kind);
			k.hardwareIdentifier = BuildHardwareIdentifier();
			k.hardwareAxisCount = BaseAxisCount;
			k.hardwareButtonCount = BaseButtonCount;
			k.hardwareHatCount = HatCount;
			k.hw_productName = FallbackName;
			k.hw_deviceGuid = instanceGuid;
			k.hw_productId = Index;
			k.hw_pidVid = new PidVid(HardwareGuid);
			k.hw_isBluetoothDevice = HasProductName;
			// A missing name is stored as an empty string, never null.
			k.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : string.Empty;
			k.definitionMatchTag = DefinitionMatchTag;
		}
		private void FillBridgedController(BridgedController k) {
			// The shared hardware fields are filled first through the base type, then the
			// controller-specific fields.
			FillHardwareInfo((BridgedControllerHWInfo)k);
			k.sourceJoystick = this;
			k.gameHardwareMap = HardwareMap.ToGameHardwareControllerMap();
			k.instanceName = InstanceName;
			k.productName = FallbackName;
			k.isXInputDevice = IsCalibrated;
			k.axisCount = AxisCount;
			k.buttonCount = ButtonCount;
			// This is null unless HasEmptyGuid is true.
			k.unknownControllerHats = BuildUnknownHats();
			k.controllerTypeGuid = ControllerTypeGuid;
			k.controllerExtension = @extension;
		}
		/// <summary>
		/// Builds two hats of eight consecutive button ids each, starting at 128. For i = 1,
		/// buttonBase is 128 + 8 = 136, so hat 1 gets ids 136 to 143 and hat 0 gets 128 to 135.
		/// </summary>
		private UnknownControllerHat[] BuildUnknownHats() {
			if (!HasEmptyGuid) return null;
			var hatButtons = new UnknownControllerHat[2];
			const int c_buttonCount = 8;
			for (int i = 0; i < 2; i++) {
				int buttonBase = (128 + (i * c_buttonCount));
				int[] buttonIds = new int[c_buttonCount] {
					buttonBase,
					buttonBase + 1,
					buttonBase + 2,
					buttonBase + 3,
					buttonBase + 4,
					buttonBase + 5,
					buttonBase + 6,
					buttonBase + 7
				};
				var hatButtonIds = new UnknownControllerHat.HatButtons(buttonIds);
				hatButtons[i] = new UnknownControllerHat(hatButtonIds);
			}
			return hatButtons;
		}
		public void ReleaseResources() {
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}
		~BridgedJoystick() {
			ReleaseResources(false);
		}
		/// <summary>
		/// IsDirty makes release run once. The InputBuffer is disposed only on the explicit path
		/// (true), not from the finalizer.
		/// </summary>
		protected virtual void ReleaseResources(bool k) {
			if (IsDirty) return;
			if (k) {
				if (InputBuffer != null) InputBuffer.Dispose();
			}
			IsDirty = true;
		}
		/// <summary>
		/// Orders ascending by InputManagerIdValue and returns 0 on ties, in the shape a Comparison
		/// delegate expects. Both arguments are dereferenced, so neither may be null.
		/// </summary>
		public static int CompareBySortIndex(BridgedJoystick k, BridgedJoystick l) {
			if (k.InputManagerIdValue < l.InputManagerIdValue) return -1;
			else if (k.InputManagerIdValue > l.InputManagerIdValue) return 1;
			return 0;
		}
		/// <summary>
		/// The same ascending ordering, but keyed on Flags.
		/// </summary>
		public static int CompareBySecondaryIndex(BridgedJoystick k, BridgedJoystick l) {
			if (k.Flags < l.Flags) return -1;
			else if (k.Flags > l.Flags) return 1;
			return 0;
		}
	}
	partial class ControllerInputBuffer : IDisposable {
		/// <summary>
		/// Fixed at construction from the device capabilities. CopyFrom ignores a source whose
		/// count differs.
		/// </summary>
		private readonly int ButtonCount;
		private readonly ButtonLoopSet ButtonLoops;
		private readonly DualThreadLowLevelInputEventQueue EventQueue;
		private PendingStateUpdate PendingUpdate;
		private readonly ControllerSnapshot CurrentEvents;
		/// <summary>
		/// Holds the last state that was enqueued, so unchanged polls add no events.
		/// </summary>
		private readonly ControllerSnapshot ReadyEvents;
		private readonly object SyncRoot;
		private bool IsCapturing;
		public readonly JoystickDevice Owner;
		private readonly ControllerState AxisValues;
		private bool IsDisposed;
		public bool[] ButtonStates { get { return ButtonLoops.Current.effectiveValue; } }
		public ControllerState Axes { get { return AxisValues; } }
		public ControllerInputBuffer(JoystickDevice source, UpdateLoopSetting updateLoops) {
			Owner = source;
			ButtonCount = source.Capabilities.ButtonCount;
			ButtonLoops = new ButtonLoopSet(updateLoops, ButtonCount);
			// The first argument is a quarter of the thread refresh rate, truncated: a rate of
			// 1000 gives 250.
			EventQueue = new DualThreadLowLevelInputEventQueue((int)(InputThreadManager.RefreshRate * 0.25f), 128, 32, 2);
			AxisValues = new ControllerState();
			CurrentEvents = new ControllerSnapshot();
			ReadyEvents = new ControllerSnapshot();
			SyncRoot = new object();
			// With no update thread nothing is ever polled, and the queue stays empty.
			if (InputThreadManager.UpdateThread != null) InputThreadManager.UpdateThread.ThreadUpdateEvent += OnThreadUpdate;
		}
		/// <summary>
		/// Selects the button set for the current update loop before draining, so the queued events
		/// land in that set.
		/// </summary>
		public void ApplyUpdateLoop() {
			ButtonLoops.SetUpdateLoop(ReInput.currentUpdateLoop);
			FlushEvents();
		}
		public void ClearFrameFlags() {
			ButtonLoops.Current.ClearWasTrueThisFrame();
		}
		/// <summary>
		/// Clearing before enabling makes the first tick compare against reset snapshots.
		/// StopCapture clears after disabling, which discards whatever earlier ticks queued.
		/// </summary>
		public void StartCapture() {
			ClearAll();
			IsCapturing = true;
		}
		public void StopCapture() {
			IsCapturing = false;
			ClearAll();
		}
		public void CopyFrom(ControllerInputBuffer k) {
			if (k == null) return;
			if (k.ButtonCount != ButtonCount) return;
			if (k == this) return;
			// This buffer's lock is taken first, then the source's.
			lock (SyncRoot) lock (k.SyncRoot) {
					ButtonLoops.Import(k.ButtonLoops);
					AxisValues.CopyFrom(k.AxisValues);
					CurrentEvents.CopyFrom(k.CurrentEvents);
					ReadyEvents.CopyFrom(k.ReadyEvents);
					EventQueue.ImportAll(k.EventQueue);
					// The pending update is rebuilt around this buffer's own CurrentEvents, not
					// the source's.
					PendingUpdate = PendingStateUpdate.Create(k.PendingUpdate, CurrentEvents);
					IsCapturing = k.IsCapturing;
				}
		}
		public void SetPendingUpdate(int k, int l, int m, float n) {
			lock (SyncRoot) {
				PendingUpdate = new PendingStateUpdate(CurrentEvents, k, l, m, n);
			}
		}
		/// <summary>
		/// Polling runs outside the lock. An exception from the poll or the time read drops the
		/// whole tick.
		/// </summary>
		private void OnThreadUpdate() {
			if (!IsCapturing) return;
			double k;
			try {
				Owner.PollState(CurrentEvents);
				k = ReInput.realTime;
			} catch { 
				return;
			}
			lock (SyncRoot) {
				if (PendingUpdate != null) PendingUpdate.UpdateAtTime(k);
				if (!CurrentEvents.IsEqualTo(ReadyEvents)) {
					using (var l = EventQueue.T_CreateEvent()) {
						ControllerState.WriteToEvent(CurrentEvents, k, l.Event);
					}
					ReadyEvents.CopyFrom(CurrentEvents);
				}
			}
		}
		private const float AxisScale = 65535f;
		private const float MinAxisValue = -1f;
		private const float MaxAxisValue = 1f;
		/// <summary>
		/// Divides the magnitude by 65535, keeps the sign and clamps to -1..1. For example, -32768
		/// gives about -0.50001, and 70000 gives 1.068, which clamps to 1. Zero returns
		/// immediately.
		/// </summary>
		private static float NormalizeAxisValue(int k) {
			if (k == 0) return 0f;
			return MathTools.Clamp(MathTools.Abs(k) / AxisScale * MathTools.Sign(k), MinAxisValue, MaxAxisValue);
		}
		/// <summary>
		/// Each dequeued event overwrites AxisValues, then every button is pushed into the loop set
		/// with that event's timestamp.
		/// </summary>
		private void FlushEvents() {
			while (EventQueue.ProcessNewEvents()) {
				AxisValues.LoadFromEvent(ref EventQueue.currentEvent);
				for (int i = 0; i < ButtonCount; i++) {
					ButtonLoops.SetValue(i, AxisValues.Buttons[i], EventQueue.currentEvent.GetTimestamp());
				}
			}
		}
		/// <summary>
		/// AxisValues and ButtonLoops are reset outside the lock. The snapshots and queue, which
		/// the thread uses, are reset inside it.
		/// </summary>
		private void ClearAll() {
			AxisValues.Reset();
			lock (SyncRoot) {
				CurrentEvents.Reset();
				ReadyEvents.Reset();
				EventQueue.Clear();
			}
			ButtonLoops.Clear();
		}
		public void Dispose() {
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}
		~ControllerInputBuffer() {
			ReleaseResources(false);
		}
		/// <summary>
		/// IsDisposed guards against repeat runs. Unsubscribing from the thread event happens on
		/// both the explicit and the finalizer path.
		/// </summary>
		protected virtual void ReleaseResources(bool k) {
			if (IsDisposed) return;
			if (k) {
				StopCapture();
				EventQueue.Dispose();
			}
			if (InputThreadManager.UpdateThread != null) InputThreadManager.UpdateThread.ThreadUpdateEvent -= OnThreadUpdate;
			IsDisposed = true;
		}
		public partial class ControllerState {
			public float X, Y, Z, RotationX, RotationY, RotationZ;
			public float[] Sliders;
			public readonly int[] PovValues;
			public readonly bool[] Buttons;
			public float VelocityX, VelocityY, VelocityZ, AngularVelocityX, AngularVelocityY, AngularVelocityZ;
			public readonly float[] VelocitySliders;
			public float AccelerationX, AccelerationY, AccelerationZ, AngularAccelerationX, AngularAccelerationY, AngularAccelerationZ;
			public readonly float[] AccelerationSliders;
			public float ForceX, ForceY, ForceZ, TorqueX, TorqueY, TorqueZ;
			public readonly float[] ForceSliders;
			/// <summary>
			/// Fixed sizes: 2 sliders, 4 POV values, 128 buttons and 2 entries in each of the
			/// velocity, acceleration and force slider arrays.
			/// </summary>
			public ControllerState() {
				Sliders = new float[2];
				PovValues = new int[4];
				Buttons = new bool[128];
				VelocitySliders = new float[2];
				AccelerationSliders = new float[2];
				ForceSliders = new float[2];
			}
		}
	}
}
