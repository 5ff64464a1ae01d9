/*
 * Enumerates DirectInput game controllers and keeps them in a lock-guarded joystick list that
 * feeds controller data to the input system. The constructor builds the DirectInput object and two
 * deferred values, one wrapping HasDeviceChanged and one wrapping GetJoysticks, then imports the
 * joysticks attached at that moment. Initialize starts a one-second real-time poll timer. Each
 * Update polls for device changes, then runs UpdateJoysticks and ProcessDeviceChanges. System
 * connect and disconnect notifications set the pending-change flag and restart the timer.
 * FindSystemControllers turns each system entry into a DeviceInfo, reusing the open device of a
 * known instance.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils.Classes.Utility;

/// <summary>
/// A joystick source manager for Microsoft Windows using Direct Input.
/// </summary>
internal partial class DirectInputManager : PlatformInputManager, IDirectInputManager {

	#region Private Constants

	private const DeviceTypeFilter DefaultDeviceType = DeviceTypeFilter.GameControl;

	private const DeviceScope DefaultDeviceScope = DeviceScope.AttachedOnly;

	#endregion

	#region Private Fields

	/// <summary>
	/// The window handle to use for Direct Input.
	/// </summary>
	private IntPtr windowHandle = IntPtr.Zero;

	/// <summary>
	/// The Direct Input interface.
	/// </summary>
	private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;

	/// <summary>
	/// The joysticks created by this manager.
	/// </summary>
	private List<DeviceIdentity> joysticks;

	/// <summary>
	/// The joystick count.
	/// </summary>
	private int joystickCount = 0;

	private DeviceClassFilter pollingState;

	/// <summary>
	/// Has the joystick list changed?
	/// </summary>
	private bool deviceChangePending = false;

	/// <summary>
	/// Should we use XInput devices?
	/// </summary>
	private bool useSecondaryMode = false;

	/// <summary>
	/// The update loop setting.
	/// </summary>
	private Rewired.Config.UpdateLoopSetting updateLoopSetting;

	/// <summary>
	/// Delegate for updating input manager controllers.
	/// </summary>
	private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;

	/// <summary>
	/// This Input Manager.
	/// </summary>
	private PlatformInputManager primaryManager;

	/// <summary>
	/// The timer for checking device changes.
	/// </summary>
	private TimerRealTime pollTimer;

	/// <summary>
	/// Deferred run of HasDeviceChanged. UpdateDevices starts it when the poll timer elapses and
	/// reads its Result once it is done.
	/// </summary>
	private DeferredValue<bool> rescanGate;

	private int connectedCount;

	private int disconnectedCount;

	/// <summary>
	/// Deferred run of GetJoysticks. While it is running, UpdateDevices holds back from restarting
	/// the poll cycle.
	/// </summary>
	private DeferredValue<List<DeviceInfo>> deviceInfoCache;

	private DeviceChangeMonitor counter;

	/// <summary>
	/// Guards the joysticks list for UpdateControllerData, FindSystemControllers and OnDestroy, so
	/// a release or search never sees it halfway through.
	/// </summary>
	private readonly object syncLock = new object();

	private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> joystickMapFactory;

	private Func<int> idGenerator;

	#endregion Private Fields

	#region Additional Public Fields and Properties

	/// <summary>
	/// Write-only. The value only takes effect at the next enumeration, because the XInput check in
	/// FindSystemControllers runs only while this flag is set.
	/// </summary>
	public bool UseXInput {
		set { useSecondaryMode = value; }
	}

	#endregion

	#region Constructors

	public DirectInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
		try {
			this.updateLoopSetting = updateLoopSetting;
			this.useSecondaryMode = useXInput;
			this.windowHandle = windowHandle;
			this.joystickMapFactory = getHardwareJoystickMap_InputManager;
			this.idGenerator = getNewJoystickId;
			primaryManager = this;
			directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
			// Store the direct input update delegate for later retrieval
			inputDataUpdateDelegate = UpdateControllerData;
			counter = new DeviceChangeMonitor();
			rescanGate = new DeferredValue<bool>(true, new Func<bool>(HasDeviceChanged));
			deviceInfoCache = new DeferredValue<List<DeviceInfo>>(true, new Func<List<DeviceInfo>>(GetJoysticks));
			// Joysticks are imported here, so devices attached at construction exist before
			// Initialize is called.
			ImportJoysticks();
		} catch (Exception ex) {
			// OnDestroy null-checks each field, so it can tear down a partly built instance before
			// the exception propagates.
			OnDestroy();
			throw ex;
		}
	}

	#endregion

	#region Source Overrides

	/// <summary>
	/// Also used as the loop bound in UpdateControllerData, so it must never exceed
	/// joysticks.Count.
	/// </summary>
	[Rewired.CustomObfuscation(rename=false)]
	public override int deviceCount { get { return joystickCount; } }

	[Rewired.CustomObfuscation(rename=false)]
	public override PlatformInputManager primaryInputManager { get { return primaryManager; } }

	[Rewired.CustomObfuscation(rename=false)]
	public override Rewired.Interfaces.IInputSource inputSource { get { return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput); } }

	[Rewired.CustomObfuscation(rename=false)]
	public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

	[Rewired.CustomObfuscation(rename=false)]
	public override void Initialize() {
		pollingState = new DeviceClassFilter();
		// The poll cycle period is one second of real time, independent of the game's time scale.
		pollTimer = new TimerRealTime(1.0f);
		pollTimer.Start();

		DeviceConnected();
	}

	[Rewired.CustomObfuscation(rename=false)]
	public override void Update(UpdateLoopType updateLoop) {
		// The device poll runs first and ProcessDeviceChanges runs last in the same call.
		UpdateDevices();
		UpdateJoysticks();
		ProcessDeviceChanges();
	}

	[Rewired.CustomObfuscation(rename=false)]
	public override void OnDestroy() {

		// Dispose loading handlers
		if (deviceInfoCache != null) deviceInfoCache.Dispose();
		// The deferred workers are disposed before the joysticks are released.
		if (rescanGate != null) rescanGate.Dispose();

		// Release all joysticks
		if (joysticks != null) {
			lock (syncLock) {
				for (int i = 0; i < joysticks.Count; i++) {
					if (joysticks[i] == null) continue;
					// Each non-null joystick gets TryEnableSource and then Dispose3. The lock
					// keeps UpdateControllerData from reading a joystick mid-release.
					joysticks[i].TryEnableSource();
					joysticks[i].Dispose3();
				}
			}
		}
	}

	/// <summary>
	/// Gets the Input Data Update delegate for updating controller data.
	/// </summary>
	[Rewired.CustomObfuscation(rename=false)]
	public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
		return inputDataUpdateDelegate;
	}

	[Rewired.CustomObfuscation(rename=false)]
	public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
		// Linear search by inputManagerId, and the first match fills the data and returns. If no
		// id matches, the error is logged after the lock has been released.
		lock (syncLock) {
			// locate the joystick with the given ID and call FillData

			for (int i = 0; i < deviceCount; ++i) {
				if (joysticks[i].inputManagerId == inputManagerId) {
					joysticks[i].FillData(data);
					return;
				}
			}
		}

		// If the code got here, it did not find the corresponding joystick
		Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
	}

	[Rewired.CustomObfuscation(rename=false)]
	public override void SystemDeviceConnected() {
		// Only a flag is set here. The timer restart begins a fresh one-second cycle, and the
		// event is raised only when there are subscribers.
		deviceChangePending = true;
		pollTimer.Start();
		if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
	}

	[Rewired.CustomObfuscation(rename=false)]
	public override void SystemDeviceDisconnected() {
		deviceChangePending = true;
		pollTimer.Start();
		if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
	}

	[Rewired.CustomObfuscation(rename=false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }

	[Rewired.CustomObfuscation(rename=false)]
	public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() { return null; }

	[Rewired.CustomObfuscation(rename=false)]
	public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() { return null; }

	#endregion Source Overrides

	#region Protected Methods

	/// <summary>
	/// Checks periodically whether the attached devices have changed.
	/// </summary>
	private void UpdateDevices() {
		// When no rescan is running, a stopped timer is started, and a running timer is ticked
		// until Update reports that it has elapsed, which starts the rescan. For example, about
		// one second after Start, the rescan begins, and later frames wait in the branch below.
		if (!rescanGate.IsRunning) {
			if (!pollTimer.running) {
				pollTimer.Start();
				return;
			}
			if (pollTimer.Update()) rescanGate.Start();
			return;
		}

		// The result is consumed only when the rescan is done, the timer is not running and no
		// joystick enumeration is running. A true result marks a pending change, and the timer
		// then restarts the cycle.
		if (!rescanGate.IsDone()) return;
		if (pollTimer.running) return;
		if (deviceInfoCache.IsRunning) return;

		if (rescanGate.Result) deviceChangePending = true;
		pollTimer.Start();
	}

	#endregion

	#region Public Methods

	private void ImportJoysticks() {
		CreateDevicesFromEntries(FindSystemControllers());
	}

	/// <summary>
	/// Null system entries are skipped. An exception on one entry drops only that entry, because
	/// the catch is inside the loop.
	/// </summary>
	private List<DeviceInfo> FindSystemControllers() {
		var rdl = new List<DeviceInfo>();

		IList<DeviceEntry> systemJoysticks = GetCurrentSystemJoysticks();

		int systemJoystickCount = systemJoysticks.Count;
		for (int systemJoystickIndex = 0; systemJoystickIndex < systemJoystickCount; systemJoystickIndex++) {
			if (systemJoysticks[systemJoystickIndex] == null) continue;

			try {
				DeviceEntry systemJoystick = systemJoysticks[systemJoystickIndex];
				Guid deviceInstanceGuid = systemJoystick.InstanceGuid;
				DeviceHandle device = new DeviceHandle(directInput, deviceInstanceGuid);
				ControllerInfoSource deviceProperties = device.Properties;

				/* Perform special check for XInput devices. If the device uses XInput, we skip it
				 * here altogether because it has to be handled with a different API. */
				bool usingXInput = false;
				// With secondary mode off, usingXInput stays false and XInput devices are kept.
				if (useSecondaryMode) {
					usingXInput = DeviceNameMatcher.IsXInputDevice(deviceProperties.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(systemJoystick.ProductName), string.Empty, systemJoystick.ProductGuid);
					if (usingXInput) continue; // Skip XInput devices
				}

				// The instance GUID is generated from the interface path if available
				Guid instanceGuid = !string.IsNullOrEmpty(deviceProperties.InterfacePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(deviceProperties.InterfacePath) : systemJoystick.InstanceGuid;
				// Decides whether the device below still needs range, axis mode and
				// cooperative-level setup.
				bool foundExisting = false;

				// Reuse the device of an existing joystick with the same instance
				lock (syncLock) {
					if (joysticks != null) {
						for (int i = 0; i < joysticks.Count; i++) {
							if (joysticks[i] == null) continue;
							if (joysticks[i].rawInstanceGuid != instanceGuid) continue;
							// Replaces the handle opened above with the one already held by the
							// joystick that has the same instance GUID. That joystick's device was
							// configured when it was first opened.
							device = joysticks[i].InputBuffer.Host;
							foundExisting = true;
							break;
						}
					}
				}

				// A fresh DeviceIdentity is built even when the device is reused, so every entry
				// gets new metadata.
				var joystick = new DeviceIdentity(new DataUpdaterSource(device, updateLoopSetting), joystickMapFactory);
				joystick.hardwareInfo = systemJoystick;
				joystick.InstanceName = systemJoystick.InstanceName;
				joystick.rawInstanceGuid = instanceGuid;
				joystick.ProductName = Rewired.Utils.StringTools.SanitizeDeviceString(systemJoystick.ProductName);
				joystick.PidVidKey = systemJoystick.ProductGuid;
				joystick.Kind = (DeviceTypeCode)systemJoystick.Type;
				DeviceAxisInfo capabilities = device.Capabilities;
				joystick.ProductId = deviceProperties.ProductId;
				joystick.IsXInputDevice = usingXInput;
				try {
					// If reading the version throws, the version falls back to 0.
					joystick.hardwareVersion = deviceProperties.ProductVersion;
				} catch (Exception) {
					joystick.hardwareVersion = 0;
				}
				joystick.HardwareAxisCount = capabilities.AxisCount;
				joystick.ButtonCount = capabilities.ButtonCount;
				joystick.HatCount = capabilities.PovCount;
				ResolveDefinition(joystick, deviceProperties, out joystick.DefinitionTag);

				// Failures in the special-device lookup are ignored, and the joystick is kept
				// without relative-axis conversion.
				try {
					string name;
					try {
						name = deviceProperties.ProductName;
					} catch {
						// If the property read throws, the name falls back to the sanitized name
						// from the system entry.
						name = joystick.ProductName;
					}
					if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)deviceProperties.VendorId, (ushort)deviceProperties.ProductId, name)) {
						int min;
						int max;
						int timeout;
						if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)deviceProperties.VendorId, (ushort)deviceProperties.ProductId, name, out min, out max, out timeout)) {
							// The minimum, maximum and timeout from the range lookup are passed on
							// together with a separate event timeout. This only happens when the
							// lookup returns true.
							joystick.InputBuffer.SetPendingUpdate(min, max, timeout, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)deviceProperties.VendorId, (ushort)deviceProperties.ProductId, name));
						}
					}
				} catch (Exception) {
				}

				// Configure a newly opened device
				if (!foundExisting) {
					IList<DeviceObjectInfo> objects = device.GetObjects();
					if (objects != null) {
						for (int i = 0; i < objects.Count; i++) {
							// Objects with none of the AccessMaskFlags.Three bits set are skipped.
							// Each matching object sets the device-wide Range to -65535..65535.
							if ((objects[i].ObjectId.Flags & AccessMaskFlags.Three) == 0) continue;
							device.Properties.Range = new AxisRange2(-65535, 65535);
						}
					}
					device.Properties.AxisMode = DeviceStatus.Absolute;
					// Background and non-exclusive access on windowHandle lets input be read while
					// the window is unfocused, without blocking other users of the device. Acquire
					// follows the setup.
					device.SetCooperativeLevel(windowHandle, CooperativeFlags.Background | CooperativeFlags.NonExclusive);
					device.Acquire();
				}

				// Add to list
				rdl.Add(new DeviceInfo(joystick, systemJoystick));
			} catch (Exception) {
			}
		}

		// Entries appear in system enumeration order, minus skipped and failed ones.
		return rdl;
	}

	#endregion Protected Methods
}
