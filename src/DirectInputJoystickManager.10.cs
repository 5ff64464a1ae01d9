/*
 * Exposes DirectInput game controllers to Rewired as a platform input manager: it enumerates
 * attached devices, wraps each in a JoystickDevice and hands per-frame input to callers by input
 * manager id. The constructor creates DirectInput and two background gates and calls
 * RefreshDevices. Initialize starts a one-second real-time timer and publishes the first device
 * list. Each Update then runs UpdateDeviceState, PollPendingRefresh and UpdateJoysticks in that
 * order. joystickEntries is shared under syncLock by list building, data reads and teardown, and
 * connect or disconnect notices set deviceListChanged and restart the timer.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Libraries.SharpDX.DirectInput;

partial class DirectInputJoystickManager : PlatformInputManager, IInputSource2 {

	private const DeviceTypes DeviceTypeFilter = DeviceTypes.GameController;
	private const DeviceEnumerationFlags EnumerationFlags = DeviceEnumerationFlags.AttachedOnly;

	private IntPtr WindowHandle; // Windows Handle

	private DirectInput directInput;

	/// <summary>
	/// Read under syncLock; UpdateControllerData indexes its first connectedDeviceCount items
	/// without null checks, so that count must not exceed the list size.
	/// </summary>
	private List<JoystickDevice> joystickEntries; // joystick device information for this platform inputmanager
	private int connectedDeviceCount;

	private DeviceRegistry slotRegistry;

	/// <summary>
	/// Set by the system connect and disconnect notices, and by UpdateDeviceState when a background
	/// refresh reports a change.
	/// </summary>
	private bool deviceListChanged;
	/// <summary>
	/// When true, BuildDeviceList drops any device that XInputTools identifies as XInput; set from
	/// useXInput and the UseXInput setter.
	/// </summary>
	private bool isPollingEnabled;

	private UpdateLoopSetting updateLoopSetting;
	/// <summary>
	/// Cached once, so GetInputDataUpdateDelegate hands out the same instance on every call.
	/// </summary>
	private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;

	private PlatformInputManager primaryManager;

	/// <summary>
	/// Created only in Initialize, so Initialize must run before Update or either device
	/// notification.
	/// </summary>
	private Rewired.Utils.Classes.Utility.TimerRealTime pollTimer; // Timer for refreshing devices

	/// <summary>
	/// Runs ShouldRefreshDevices; a true Result makes UpdateDeviceState set deviceListChanged.
	/// </summary>
	private Flag<bool> refreshGate;
	private JoystickNotifier devicePoller;
	private int changedCount;
	private int lastDeviceCount;
	/// <summary>
	/// Wraps GetJoystickInfos; UpdateDeviceState does not finish a refresh while this gate is busy.
	/// </summary>
	private Flag<List<JoystickDeviceEntry>> deviceListGate;

	private readonly object syncLock; // lock object

	private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getJoystickMap; // allows getting a joystick map from another input manager
	private Func<int> getNewJoystickId; // call to get a new joystick id

	public bool UseXInput {
		set { isPollingEnabled = value; }
	}

	public DirectInputJoystickManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
		// Created before the try so that OnDestroy, called from the catch, can take the lock.
		syncLock = new object();
		try {
			this.updateLoopSetting = updateLoopSetting;
			isPollingEnabled = useXInput;
			WindowHandle = windowHandle;
			getJoystickMap = getHardwareJoystickMap_InputManager;
			this.getNewJoystickId = getNewJoystickId;
			primaryManager = this;
			directInput = new DirectInput();
			inputDataUpdateDelegate = UpdateControllerData;
			devicePoller = new JoystickNotifier();
			refreshGate = new Flag<bool>(true, ShouldRefreshDevices);
			deviceListGate = new Flag<List<JoystickDeviceEntry>>(true, GetJoystickInfos);
			RefreshDevices();
		} catch (Exception ex) { // failed to get necessary information from system, start failed
			// OnDestroy null-checks each gate and the entry list, so it copes with a partly built
			// object before the exception is rethrown.
			OnDestroy();
			throw ex;
		}
	}

	#region Platform Overrides

	[CustomObfuscation(rename = false)]
	public override int deviceCount {
		get { return connectedDeviceCount; }
	}

	[CustomObfuscation(rename = false)]
	public override PlatformInputManager primaryInputManager {
		get { return primaryManager; }
	}

	[CustomObfuscation(rename = false)]
	public override IInputSource inputSource {
		// A new wrapper around the same DirectInput object is returned on each get.
		get { return new InputSourceWrapper<DirectInput>(directInput); }
	}

	[CustomObfuscation(rename = false)]
	public override InputSource inputSourceType {
		get { return InputSource.WindowsDirectInput; }
	}

	[CustomObfuscation(rename = false)]
	public override void Initialize() {
		slotRegistry = new DeviceRegistry();

		pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0);
		pollTimer.Start();

		// Builds the list synchronously, so devices already attached are known once Initialize
		// returns.
		PublishDeviceList();
	}

	[CustomObfuscation(rename = false)]
	public override void Update(UpdateLoopType updateLoop) {
		UpdateDeviceState();
		PollPendingRefresh();
		UpdateJoysticks();
	}

	[CustomObfuscation(rename = false)]
	public override void OnDestroy() {
		// Gates are disposed before the entries so no background work runs against entries being
		// torn down; null entries are skipped and each remaining one gets PumpHandle and then
		// Dispose4.
		if(deviceListGate != null) deviceListGate.Dispose();
		if(refreshGate != null) refreshGate.Dispose();
		if(joystickEntries != null) {
			lock(syncLock) {
				for(int i = 0; i < joystickEntries.Count; i++) {
					if(joystickEntries[i] == null) continue;
					joystickEntries[i].PumpHandle();
					joystickEntries[i].Dispose4();
				}
			}
		}
	}

	[CustomObfuscation(rename = false)]
	public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
		return inputDataUpdateDelegate;
	}

	[CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
		lock (syncLock) {
			for (int i = 0; i < connectedDeviceCount; i++) {
				if (joystickEntries[i].inputManagerId == inputManagerId) {
					joystickEntries[i].FillData(data);
					return;
				}
			}
		}
		Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
	}

	[CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected() {
		deviceListChanged = true;
		// Restarting lets the next periodic refresh count a full period from this notice.
		pollTimer.Start(); // makes sure time period is reset
		if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
	}

	[CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected() {
		deviceListChanged = true;
		pollTimer.Start(); // makes sure time period is reset
		if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
	}

	[CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }

	#endregion

	#region Mouse

	[CustomObfuscation(rename = false)]
	public override IUnifiedMouseSource GetUnifiedMouseSource() {
		return null; // not needed
	}

	#endregion

	#region Keyboard

	[CustomObfuscation(rename = false)]
	public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
		return null; // not needed
	}

	#endregion

	/// <summary>
	/// Idle branch: starts the timer if stopped, and once it times out starts a background refresh.
	/// Busy branch: waits for the refresh to complete, holds off while the timer runs or the device
	/// list gate is busy, then records any change and restarts the timer.
	/// </summary>
	private void UpdateDeviceState() {
		if(refreshGate.IsBusy) {
			if(!refreshGate.TryComplete()) return; // still working
			if(pollTimer.running) return;
			if(deviceListGate.IsBusy) return;
			if(refreshGate.Result) deviceListChanged = true; // check for devices on main thread
			pollTimer.Start();
		} else {
			if(!pollTimer.running) { // start timer to count down timeout period
				pollTimer.Start();
				return;
			}
			if(pollTimer.Update()) { // timed out
				refreshGate.Start();
			}
		}
	}

	/// <summary>
	/// Enumerates DirectInput devices and builds one entry per usable controller; a device that
	/// throws during setup is disposed and left out, so the result may be shorter than the
	/// enumeration.
	/// </summary>
	private List<JoystickDeviceEntry> BuildDeviceList() {
		List<JoystickDeviceEntry> deviceList = new List<JoystickDeviceEntry>();
		IList<DeviceInstance> instances = GetDirectInputDevices();
		int count = instances.Count;
		for(int i = 0; i < count; i++) { // not using foreach for GC reasons
			InputDevice createdDevice = null;
			try {
				DeviceInstance instance = instances[i];
				if(instance == null) continue;

				Guid instanceGuid = instance.InstanceGuid;

				var device = new InputDevice(directInput, instanceGuid);
				// createdDevice tracks a device no one else owns yet; it is cleared when that
				// device is disposed or handed to the list, so the catch disposes only an orphan.
				createdDevice = device;
				DeviceQuery query = device.Properties;

				bool isXInput = false;
				if(isPollingEnabled) {
					isXInput = XInputTools.IsXInputDevice(query.InterfacePath, StringTools.SanitizeDeviceString(instance.ProductName), string.Empty, instance.ProductGuid);
					if(isXInput) { // XInput device, skip it
						createdDevice = null;
						device.Dispose();
						continue;
					}
				}

				// Create synthetic Guid for this device
				Guid synthGuid = !string.IsNullOrEmpty(query.InterfacePath) ? MiscTools.CreateGuidHashSHA256(query.InterfacePath) : instance.InstanceGuid;

				// An existing entry with the same synthetic Guid means the device is already open:
				// the new handle is disposed, the stored one reused, and the one-time setup below
				// is skipped.
				bool found = false;
				lock(syncLock) {
					if(joystickEntries != null) {
						for(int j = 0; j < joystickEntries.Count; j++) {
							if(joystickEntries[j] == null) continue;
							if(joystickEntries[j].instanceGuidValue != synthGuid) continue;
							createdDevice = null;
							device.Dispose();
							device = joystickEntries[j].ElementMap.joystickHost;
							query = device.Properties;
							found = true;
							break;
						}
					}
				}

				// Create hardware joystick
				var joystick = new JoystickDevice(
					new DeviceStateBlock(
					device,
					updateLoopSetting),
					getJoystickMap
				) {
					hardwareInfo = instance,
					productName = instance.InstanceName,
					instanceGuidValue = synthGuid,
					fallbackName = StringTools.SanitizeDeviceString(instance.ProductName),
					baseGuid = instance.ProductGuid,
					deviceType = (DeviceHandle)instance.Type
				};

				var caps = device.Capabilities;

				joystick.hardwareVersion = query.ProductId;
				joystick.isVirtual = isXInput;
				// ReportLength can throw on some devices; 0 is stored instead.
				try {
					joystick.reportLength = query.ReportLength;
				} catch(Exception) {
					joystick.reportLength = 0;
				}
				joystick.vendorId = caps.AxisCount;
				joystick.ControllerButtonCount = caps.ButtonCount;
				joystick.ControllerHatCount = caps.PovCount;

				// Load controller info
				LoadControllerInfo(joystick, query, out joystick.productPath);

				// Use relative-to-absolute if needed
				try {
					string productName;
					// Falls back to the sanitized product name when the property read throws.
					try {
						productName = query.ProductName;
					} catch { productName = joystick.fallbackName; }
					// Only devices the special-device table flags get queued axis ranges and
					// timeouts; if GetRelativeAxisRanges returns false, nothing is queued.
					if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)query.VendorId, (ushort)query.ProductId, productName)) {
						int minValue, maxValue, timeout;
						if(Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)query.VendorId, (ushort)query.ProductId, productName, out minValue, out maxValue, out timeout)) {
							joystick.ElementMap.QueueUpdate(minValue, maxValue, timeout, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)query.VendorId, (ushort)query.ProductId, productName));
						}
					}
				}
				catch(Exception) { } // don't let faults here trickle down to the rest of the initialization process

				if(!found) {
					IList<DeviceObjectInfo> deviceObjects = device.GetObjects();
					if(deviceObjects != null) {
						for(int j = 0; j < deviceObjects.Count; j++) {
							// Objects without the Axis flag are skipped; the range is set to
							// -65535..65535.
							if((deviceObjects[j].ObjectId.Flags & ObjectTypeFlags.Axis) == 0) continue;
							device.Properties.Range = new InputRange(-65535, 65535);
						}
					}
					device.Properties.AxisMode = DeviceAxisMode.Absolute;
					// Background with NonExclusive lets the device report input while the window
					// is unfocused without blocking other applications from it.
					device.SetCooperativeLevel(WindowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
					device.Unacquire();
				}

				// Finish up - store data
				deviceList.Add(new JoystickDeviceEntry(joystick, instance));
				// The entry now owns the device, so the catch must not dispose it.
				createdDevice = null;
			} catch(Exception) { if(createdDevice != null) createdDevice.Dispose(); } // could not create device, so don't finish creating joystick
		}

		return deviceList;
	}

	/// <summary>
	/// Builds a fresh list and passes it to RebuildJoystickEntries.
	/// </summary>
	private void PublishDeviceList() {
		RebuildJoystickEntries(BuildDeviceList());
	}
	
}
