/*
 * Bridges a raw/DirectInput joystick into Rewired's controller model. ControllerMapRequest turns
 * custom-calculation sources into button and axis values and loads the default hardware map that
 * sets its axis and button counts. It fills hardware-info and BridgedController records from
 * device properties and supplies sort comparers and a dispose pattern for its event queue.
 * DeviceInputSource polls its InputDriver on the input thread's update event and queues a report
 * whenever the state changes. Refresh then drains that queue on the main thread into
 * per-update-loop button values, and a shared lock orders thread-side polling against copying,
 * filter changes and resets.
 */
using System;

internal partial class JoystickInputManager{
	private partial class ControllerMapRequest : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic{
		/// <summary>
		/// Fails with value false for a non-button source or an index outside 0..ButtonCount-1 or
		/// at or above 128, so buttonValues only needs entries below both limits. Index 128 is also
		/// where CreateUnknownHats starts numbering hat buttons.
		/// </summary>
		private bool TryGetButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] buttonValues, out bool value){
			value = false;
			if (source.sourceType != Rewired.Data.Mapping.ElementSocketType.Button) {
				return false;
			}
			int buttonIndex = source.sourceButton;
			if (buttonIndex < 0 || buttonIndex >= this.ButtonCount || buttonIndex >= 128) {
				return false;
			}
			value = buttonValues[buttonIndex];
			return true;
		}

		/// <summary>
		/// Accepts only axis indexes 1..31, reads the live axis, cuts it to the requested
		/// half-range and then applies the source's calibration mode.
		/// </summary>
		private bool TryGetAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value){
			value = 0.0f;
			if (source.sourceType != Rewired.Data.Mapping.ElementSocketType.Axis) {
				return false;
			}
			if (source.sourceAxis <= 0 || source.sourceAxis >= 32) {
				return false;
			}
			value = this.ReadAxisValue((Rewired.Platforms.DirectInputAxis)source.sourceAxis);
			// Clipping happens before calibration, so a Positive-range source reading -0.4 becomes
			// 0 and calibration then starts from zero.
			if (source.sourceAxisRange == Rewired.AxisRange.Positive) {
				if (value < 0.0f) {
					value = 0.0f;
				}
			} else if (source.sourceAxisRange == Rewired.AxisRange.Negative) {
				if (value > 0.0f) {
					value = 0.0f;
				}
			}
			// Default uses fixed -1..1 bounds and Calibrated uses the stored min and max, but both
			// pass axisZero, the dead zone and invert to the same clamped-calibration helper.
			if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Default) {
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.invert, false);
			} else if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Calibrated) {
				value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert, false);
			} else if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Raw) {
				// Raw mode applies only the dead zone and does no scaling: with a dead zone of
				// 0.1, a reading of 0.08 becomes 0 and 0.12 stays 0.12.
				if (source.axisDeadZone > 0.0f && Rewired.Utils.MathTools.Abs(value) <= source.axisDeadZone) {
					value = 0.0f;
				}
			}
			return true;
		}

		/// <summary>
		/// Maps six device kinds to numeric ControlDeviceType values; any other kind falls through
		/// to 100.
		/// </summary>
		private Rewired.ControlDeviceType GetDeviceType(JoystickInputManager.DeviceKind kind){
			if (kind == JoystickInputManager.DeviceKind.Code19) {
				return (Rewired.ControlDeviceType)0;
			}
			if (kind == JoystickInputManager.DeviceKind.Code20) {
				return (Rewired.ControlDeviceType)2;
			}
			if (kind == JoystickInputManager.DeviceKind.Code21) {
				return (Rewired.ControlDeviceType)3;
			}
			if (kind == JoystickInputManager.DeviceKind.Code18) {
				return (Rewired.ControlDeviceType)1;
			}
			if (kind == JoystickInputManager.DeviceKind.Code23) {
				return (Rewired.ControlDeviceType)7;
			}
			if (kind == JoystickInputManager.DeviceKind.Code22) {
				return (Rewired.ControlDeviceType)10;
			}
			return (Rewired.ControlDeviceType)100;
		}

		/// <summary>
		/// Must run before PopulateControllerInfo, which dereferences DefaultHardwareMap. When no
		/// map is found it logs an error and leaves AxisCount and ButtonCount2 as they were.
		/// </summary>
		private void LoadDefaultHardwareMap(){
			this.DefaultHardwareMap = this.HardwareMapFactory(this.GetHardwareInfo());
			if (this.DefaultHardwareMap == null) {
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			this.AxisCount = this.DefaultHardwareMap.axisCount;
			this.ButtonCount2 = this.DefaultHardwareMap.buttonCount;
		}

		private void Reset(){
		}

		private string BuildHardwareIdentifier(){
			// The five parts are joined with no separator before formatting. The Bluetooth name
			// replaces the product name only when the device is Bluetooth and that name is
			// non-empty.
			return Rewired.Utils.InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", Rewired.ReInput.currentPlatform.ToString(), (Rewired.InputSource)1, ((this.IsBluetoothDevice && !string.IsNullOrEmpty(this.BluetoothDeviceName)) ? this.BluetoothDeviceName : this.ProductName), this.ProductId, this.PidVidGuid));
		}

		/// <summary>
		/// Counts here come from hardware-level fields (HardwareAxisCount, ButtonCount,
		/// HardwareHatCount), whereas PopulateControllerInfo sets controller counts from the loaded
		/// map.
		/// </summary>
		private void PopulateHardwareInfo(Rewired.BridgedControllerHWInfo info){
			info.inputManagerSource = (Rewired.InputSource)1;
			info.inputSource = info.inputManagerSource;
			info.deviceType = this.GetDeviceType(this.HardwareKind);
			info.hardwareIdentifier = this.BuildHardwareIdentifier();
			info.hardwareAxisCount = this.HardwareAxisCount;
			info.hardwareButtonCount = this.ButtonCount;
			info.hardwareHatCount = this.HardwareHatCount;
			info.hw_productName = this.ProductName;
			info.hw_deviceGuid = this.instanceGuid;
			info.hw_productId = this.ProductId;
			info.hw_pidVid = new Rewired.PidVid(this.PidVidGuid);
			info.hw_isBluetoothDevice = this.IsBluetoothDevice;
			// A null Bluetooth name is stored as an empty string.
			info.hw_bluetoothDeviceName = ((!string.IsNullOrEmpty(this.BluetoothDeviceName)) ? this.BluetoothDeviceName : string.Empty);
			info.definitionMatchTag = this.DefinitionMatchTag;
		}

		private void PopulateControllerInfo(Rewired.BridgedController controller){
			// Hardware fields are written first through the BridgedControllerHWInfo view, then
			// controller-level fields; unknownControllerHats may end up null.
			this.PopulateHardwareInfo((Rewired.BridgedControllerHWInfo)controller);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = this.DefaultHardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = this.InstanceName;
			controller.productName = this.ProductName;
			controller.isXInputDevice = this.IsXInputDevice;
			controller.axisCount = this.AxisCount;
			controller.buttonCount = this.ButtonCount2;
			controller.unknownControllerHats = this.CreateUnknownHats();
			controller.controllerTypeGuid = this.ControllerTypeGuid;
			controller.controllerExtension = this.extension;
		}

		/// <summary>
		/// Clears only the first ButtonCount2 buttons and AxisCount axes, so both arrays must be at
		/// least that long.
		/// </summary>
		private void ResetButtonAndAxisStates(){
			for (int i = 0; i < this.ButtonCount2; i++) {
				this.ButtonStates[i] = false;
			}
			for (int i = 0; i < this.AxisCount; i++) {
				this.AxisValues[i] = 0.0f;
			}
		}

		/// <summary>
		/// Returns null when the device has no unknown hats, otherwise two hats of eight button
		/// indexes each: hat 0 gets 128..135 and hat 1 gets 136..143.
		/// </summary>
		private Rewired.UnknownControllerHat[] CreateUnknownHats(){
			if (!this.HasUnknownHats) {
				return null;
			}
			Rewired.UnknownControllerHat[] result = new Rewired.UnknownControllerHat[2];
			for (int hatIndex = 0; hatIndex < 2; hatIndex++) {
				int firstButton = 128 + hatIndex * 8;
				int[] buttons = new int[8];
				for (int i = 0; i < 8; i++) {
					buttons[i] = firstButton + i;
				}
				Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(buttons);
				result[hatIndex] = new Rewired.UnknownControllerHat(hatButtons);
			}
			return result;
		}

		/// <summary>
		/// Explicit disposal passes true so the event queue is disposed, then suppresses the
		/// finalizer. The finalizer passes false and only marks the object disposed.
		/// </summary>
		public void Dispose3(){
			this.Dispose2(true);
			GC.SuppressFinalize(this);
		}

		~ControllerMapRequest(){
			this.Dispose2(false);
		}

		protected virtual void Dispose2(bool disposing){
			// The IsDisposed flag makes repeated calls no-ops.
			if (this.IsDisposed) {
				return;
			}
			if (disposing && this.EventQueue != null) {
				this.EventQueue.Dispose();
			}
			this.IsDisposed = true;
		}

		/// <summary>
		/// Ascending comparer for sorting requests; equal SortIndex values compare as 0, so their
		/// relative order after an unstable sort such as List.Sort is not fixed.
		/// </summary>
		public static int CompareBySortIndex(JoystickInputManager.ControllerMapRequest first, JoystickInputManager.ControllerMapRequest second){
			if (first.SortIndex < second.SortIndex) {
				return -1;
			}
			if (first.SortIndex > second.SortIndex) {
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Same ascending three-way comparison, keyed on DeviceIndex.
		/// </summary>
		public static int CompareByDeviceIndex(JoystickInputManager.ControllerMapRequest first, JoystickInputManager.ControllerMapRequest second){
			if (first.DeviceIndex < second.DeviceIndex) {
				return -1;
			}
			if (first.DeviceIndex > second.DeviceIndex) {
				return 1;
			}
			return 0;
		}
	}

	private partial class DeviceInputSource : System.IDisposable{
		private const int ThreadCount = 2;

		private const int HatSlotCount = 2;

		/// <summary>
		/// EventBufferSize and MaxAxisCount size the low-level event queue in the constructor.
		/// </summary>
		private const int EventBufferSize = 128;

		private const int MaxAxisCount = 32;

		private const int NoneValue = 0;

		private const int ButtonStateOffset = 264;

		private const int AxisStateOffset = 272;

		/// <summary>
		/// Holds the driver's button count: the number of buttons pushed per drained event, and it
		/// must match for CopyFrom to proceed.
		/// </summary>
		private readonly int LoopIndex;

		private readonly Rewired.ButtonLoopSet ButtonLoops;

		private readonly Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue LowLevelEventQueue;

		/// <summary>
		/// Optional filter bound to CurrentState; SetAxisRangeFilter replaces it and each
		/// input-thread tick processes it.
		/// </summary>
		private JoystickInputManager.AxisRangeFilter LatestEvent;

		/// <summary>
		/// CurrentState is filled by the input thread; PreviousState holds the last state that was
		/// queued, so unchanged polls add no event.
		/// </summary>
		private readonly ButtonStateBuffer CurrentState;

		private readonly ButtonStateBuffer PreviousState;

		/// <summary>
		/// Guards both state buffers, the filter and the low-level queue across the input thread
		/// and the main thread.
		/// </summary>
		private readonly object SyncLock;

		private bool IsEnabled;

		public readonly InputDriver Driver;

		private readonly JoystickInputManager.DeviceInputSource.ControllerReport ValueCache;

		private bool IsDisposed;

		/// <summary>
		/// Effective values of the active update loop, current only after Refresh has drained the
		/// queue.
		/// </summary>
		public bool[] EffectiveButtonValues{
			get{
				return this.ButtonLoops.Current.effectiveValue;
			}
		}

		public JoystickInputManager.DeviceInputSource.ControllerReport ValueCacheView{
			get{
				return this.ValueCache;
			}
		}

		public DeviceInputSource(InputDriver source, Rewired.Config.UpdateLoopSetting updateLoops){
			this.Driver = source;
			this.LoopIndex = source.Settings.ButtonCount;
			this.ButtonLoops = new Rewired.ButtonLoopSet(updateLoops, this.LoopIndex);
			// Queue capacity is a quarter of the joystick refresh rate, e.g. a rate of 1000 gives
			// 250.
			this.LowLevelEventQueue = new Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue((int)(InputThreadManager.JoystickRefreshRate * 0.25f), EventBufferSize, MaxAxisCount, 2);
			this.ValueCache = new JoystickInputManager.DeviceInputSource.ControllerReport();
			this.CurrentState = new ButtonStateBuffer();
			this.PreviousState = new ButtonStateBuffer();
			this.SyncLock = new object();
			// Subscribes only if the primary input thread exists at construction; otherwise
			// OnThreadUpdate is never called and the source is never polled.
			if (InputThreadManager.PrimaryThread != null) {
				InputThreadManager.PrimaryThread.ThreadUpdateEvent += this.OnThreadUpdate;
			}
		}

		/// <summary>
		/// The update loop is selected first so that drained values land in that loop's button
		/// buffer.
		/// </summary>
		public void Refresh(){
			this.ButtonLoops.SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
			this.ProcessQueuedEvents();
		}

		public void ClearFrameFlags(){
			this.ButtonLoops.Current.ClearWasTrueThisFrame();
		}

		/// <summary>
		/// Enable resets before setting the flag so the thread starts from cleared state; Disable
		/// clears the flag first so polling stops before the reset.
		/// </summary>
		public void Enable(){
			this.ResetAll();
			this.IsEnabled = true;
		}

		public void Disable(){
			this.IsEnabled = false;
			this.ResetAll();
		}

		/// <summary>
		/// Does nothing for null, for itself, or for a source with a different button count. It
		/// takes this source's lock and then the other's, and rebuilds the filter so that it reads
		/// this source's own CurrentState.
		/// </summary>
		public void CopyFrom(JoystickInputManager.DeviceInputSource other){
			if (other == null || other == this) {
				return;
			}
			if (other.LoopIndex != this.LoopIndex) {
				return;
			}
			object obj;
			System.Threading.Monitor.Enter(obj = this.SyncLock);
			try {
				object obj2;
				System.Threading.Monitor.Enter(obj2 = other.SyncLock);
				try {
					this.ButtonLoops.Import(other.ButtonLoops);
					this.ValueCache.CopyFrom(other.ValueCache);
					this.CurrentState.CopyFrom(other.CurrentState);
					this.PreviousState.CopyFrom(other.PreviousState);
					this.LowLevelEventQueue.ImportAll(other.LowLevelEventQueue);
					this.LatestEvent = JoystickInputManager.AxisRangeFilter.Create(other.LatestEvent, this.CurrentState);
					this.IsEnabled = other.IsEnabled;
				} finally {
					System.Threading.Monitor.Exit(obj2);
				}
			} finally {
				System.Threading.Monitor.Exit(obj);
			}
		}

		/// <summary>
		/// The filter is swapped under the lock, so a polling tick sees either the old filter or
		/// the new one, never a partial update.
		/// </summary>
		public void SetAxisRangeFilter(int elementIndex, int rangeMin, int rangeMax, float threshold){
			object obj;
			System.Threading.Monitor.Enter(obj = this.SyncLock);
			try {
				this.LatestEvent = new JoystickInputManager.AxisRangeFilter(this.CurrentState, elementIndex, rangeMin, rangeMax, threshold);
			} finally {
				System.Threading.Monitor.Exit(obj);
			}
		}

		/// <summary>
		/// Runs on the input thread and reads the driver outside the lock; if reading throws, that
		/// tick is dropped without queuing anything.
		/// </summary>
		private void OnThreadUpdate(){
			if (!this.IsEnabled) {
				return;
			}
			double currentTimestamp;
			try {
				this.Driver.ReadState(this.CurrentState);
				currentTimestamp = Rewired.ReInput.realTime;
			} catch {
				return;
			}
			object obj;
			System.Threading.Monitor.Enter(obj = this.SyncLock);
			try {
				if (this.LatestEvent != null) {
					this.LatestEvent.Process2(currentTimestamp);
				}
				// An event is queued only when the state differs from the last queued one, and
				// PreviousState is updated only after the report has been written.
				if (!this.CurrentState.IsSameAs(this.PreviousState)) {
					Rewired.Utils.Classes.Utility.DualThreadLowLevelInputEventQueue.INewEventWrapper iNewEventWrapper = this.LowLevelEventQueue.T_CreateEvent();
					try {
						JoystickInputManager.DeviceInputSource.ControllerReport.WriteReport(this.CurrentState, currentTimestamp, iNewEventWrapper.Event);
					} finally {
						// The wrapper is disposed even if WriteReport throws.
						if (iNewEventWrapper != null) {
							((System.IDisposable)iNewEventWrapper).Dispose();
						}
					}
					this.PreviousState.CopyFrom(this.CurrentState);
				}
			} finally {
				System.Threading.Monitor.Exit(obj);
			}
		}

		/// <summary>
		/// Drains every pending event in order, pushing each button with that event's timestamp;
		/// ValueCache ends up holding the last event.
		/// </summary>
		private void ProcessQueuedEvents(){
			while (this.LowLevelEventQueue.ProcessNewEvents()) {
				this.ValueCache.CopyFrom(ref this.LowLevelEventQueue.currentEvent);
				for (int i = 0; i < this.LoopIndex; i++) {
					this.ButtonLoops.SetValue(i, this.ValueCache.ButtonStates[i], this.LowLevelEventQueue.currentEvent.GetTimestamp());
				}
			}
		}

		/// <summary>
		/// ValueCache and ButtonLoops are main-thread data and are cleared outside the lock; the
		/// buffers the input thread uses are cleared under it.
		/// </summary>
		private void ResetAll(){
			this.ValueCache.Clear();
			object obj;
			System.Threading.Monitor.Enter(obj = this.SyncLock);
			try {
				this.CurrentState.Clear();
				this.PreviousState.Clear();
				this.LowLevelEventQueue.Clear();
			} finally {
				System.Threading.Monitor.Exit(obj);
			}
			this.ButtonLoops.Clear();
		}

		/// <summary>
		/// Explicit disposal passes true and suppresses finalization; the finalizer passes false.
		/// </summary>
		public void Dispose(){
			this.DisposeResources(true);
			GC.SuppressFinalize(this);
		}

		~DeviceInputSource(){
			this.DisposeResources(false);
		}
	}
}
