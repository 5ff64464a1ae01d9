/*
 * Manages DirectInput joysticks: it enumerates attached devices, wraps each in a
 * ControllerMapRequest, and serves their input through UpdateControllerData. The constructor
 * creates the DirectInput object and two observable values, one running CheckReady and one running
 * CreateDeviceList. Each Update first advances PollDeviceState, which uses a 1-second timer to
 * start readiness checks and sets devicesChanged when a check returns true, and then updates
 * devices and their events. BuildDeviceList matches devices by a GUID hashed from the device path,
 * so it can reuse an already acquired driver instead of opening the device again. syncLock guards
 * the devices list for enumeration, teardown and data reads.
 */
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.HID;
using Rewired.Utils.Classes.Utility;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputManager {

	private const InternalUpdateLoop DefaultLoopType = InternalUpdateLoop.Update;
	private const SourceEventType DefaultFlags = SourceEventType.Polling;

	private System.IntPtr windowHandle;
	private DirectInput directInput;
	private List<ControllerMapRequest> devices;
	private int deviceTotal;
	private ControllerMapRegistry stateCache;
	private bool devicesChanged;
	private bool useXInput;
	private UpdateLoopSetting updateLoopSetting;
	private System.Action<int, ControllerDataUpdater> updateDelegate;
	private PlatformInputManager primaryManager;
	private TimerRealTime pollTimer;
	private IObservableValue<bool> readyState;
	private int lastDeviceCount;
	private int reconnectCount;
	private IObservableValue<List<DeviceInfo>> deviceListState;
	private ControllerState sharedState;
	private readonly object syncLock = new object();
	private System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> joystickMapFactory;
	private System.Func<int> newJoystickIdProvider;

	#region Constructors

	/// <summary>
	/// If any setup step throws, OnDestroy releases whatever was already created and the exception
	/// is rethrown. OnDestroy checks every field for null, so it can run on a partly built
	/// instance.
	/// </summary>
	public JoystickInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, System.IntPtr windowHandle, System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId) {
		try {
			this.updateLoopSetting = updateLoopSetting;
			this.useXInput = useXInput;
			this.windowHandle = windowHandle;
			this.joystickMapFactory = getHardwareJoystickMap_InputManager;
			this.newJoystickIdProvider = getNewJoystickId;

			// The manager is its own primary manager, so primaryInputManager returns this object.
			this.primaryManager = this;
			this.directInput = new DirectInput();
			this.updateDelegate = this.UpdateControllerData;
			this.sharedState = new ControllerState();
			this.readyState = new IObservableValue<bool>(true, this.CheckReady);

			this.deviceListState = new IObservableValue<List<DeviceInfo>>(true, this.CreateDeviceList);
			this.InitializeInternal();
		} catch(System.Exception ex) {
			// clean up any open handles
			this.OnDestroy();
			throw ex;
		}
	}

	#endregion


	#region Properties

	/// <summary>
	/// BuildDeviceList reads useXInput on each run, so a change only affects device lists built
	/// after it.
	/// </summary>
	public bool UseXInput {
		set { this.useXInput = value; }
	}

	[CustomObfuscation(rename = false)]
	public override int deviceCount {
		get { return this.deviceTotal; }
	}

	[CustomObfuscation(rename = false)]
	public override PlatformInputManager primaryInputManager {
		get { return this.primaryManager; }
	}

	[CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IInputSource inputSource {
		// Each read returns a new wrapper around the same DirectInput instance.
		get { return new InputSourceWrapper<DirectInput>(this.directInput); }
	}

	[CustomObfuscation(rename = false)]
	public override InputSource inputSourceType {
		get { return InputSource.DirectInput; }
	}

	[CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
		return null; // mouse not supported
	}

	[CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
		return null; // keyboard not supported
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Builds and applies the first device list synchronously, after creating the registry and
	/// starting the poll timer.
	/// </summary>
	[CustomObfuscation(rename = false)]
	public override void Initialize() {
		this.stateCache = new ControllerMapRegistry();
		this.pollTimer = new TimerRealTime(1.0);
		this.pollTimer.Start();
		this.RefreshDeviceList();
	}

	[CustomObfuscation(rename = false)]
	public override void OnDestroy() {
		if(this.deviceListState != null) this.deviceListState.Dispose();
		if(this.readyState != null) this.readyState.Dispose();
		if(this.devices != null) {
			lock(this.syncLock) {
				for(int i = 0; i < this.devices.Count; i++) {
					if(this.devices[i] != null) {
						this.devices[i].Shutdown();
						this.devices[i].Dispose3();
					}
				}
			}
		}
	}

	[CustomObfuscation(rename = false)]
	public override void Update(UpdateLoopType updateLoop) {
		this.PollDeviceState();
		this.UpdateDevices();
		this.UpdateDeviceEvents();
	}


	[CustomObfuscation(rename = false)]
	public override System.Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
		return this.updateDelegate;
	}

	[CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
		// Use lock to prevent the controllers collection from changing while we're trying to read it
		lock(this.syncLock) {
			// Find the matching device in the list
			for(int i = 0; i < this.deviceTotal; i++) {
				if(this.devices[i].inputManagerId != inputManagerId) continue;
				this.devices[i].FillData(data);
				return;
			}
		}
		Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
	}

	[CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected() {
		this.devicesChanged = true; // something changed in devices - need to reinitialize device list
		this.pollTimer.Start();
		if(this._SystemDeviceConnectedEvent != null)
			this._SystemDeviceConnectedEvent();
	}

	[CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected() {
		this.devicesChanged = true; // something changed in devices - need to reinitialize device list
		this.pollTimer.Start();
		if(this._SystemDeviceDisconnectedEvent != null)
			this._SystemDeviceDisconnectedEvent();
	}

	[CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
		// NOT SUPPORTED
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// A small state machine. When no check is running: if the timer is stopped, start it and
	/// return; otherwise begin a check once the timer reports it has elapsed. While a check is
	/// running, it returns until TryFinish succeeds. It also returns while the timer is still
	/// running or a device list build is in progress. A true result marks the devices as changed,
	/// and the timer is restarted for the next interval.
	/// </summary>
	private void PollDeviceState() {
		if(!this.readyState.isWorking) {
			if(!this.pollTimer.running) {
				this.pollTimer.Start();
				return;
			}
			if(this.pollTimer.Update()) {
				this.readyState.Begin(); // request a new check (only needed every 1.0s)
			}
			return;
		}
		if(!this.readyState.TryFinish()) return; // the check is not complete yet
		if(this.pollTimer.running) return;
		if(this.deviceListState.isWorking) return;
		if(this.readyState.result) { // refresh all devices
			this.devicesChanged = true;
		}
		this.pollTimer.Start();
	}

	/// <summary>
	/// Builds a new list on every call. If one device throws, the per-device catch skips only that
	/// device.
	/// </summary>
	private List<DeviceInfo> BuildDeviceList() {
		List<DeviceInfo> joyDeviceLoops = new List<DeviceInfo>();
		IList<DeviceInstance> deviceInstances = this.EnumerateDevices(); // Find GamePad devices
		int deviceCount = deviceInstances.Count;
		for(int i = 0; i < deviceCount; i++) {
			if(deviceInstances[i] == null) continue;
			try {
				DeviceInstance device = deviceInstances[i];
				System.Guid dInputDevGuid = device.InstanceGuid;
				InputDriver joystick = new InputDriver(this.directInput, dInputDevGuid);
				DeviceProperties deviceProperties = joystick.Properties;
				// Determine if this device is XInput
				bool isXInput = false;
				// XInput detection only happens when useXInput is set, and devices it identifies
				// as XInput are left out of the list.
				if(this.useXInput) {
					isXInput = XInputTools.TryGet_isXInput(deviceProperties.devicePath, Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
					if(isXInput) continue; // XInput devices are skipped
				}
				// Hashing the device path gives a GUID that identifies the same physical device
				// across enumerations. If the path is null or empty, the DirectInput instance GUID
				// is used instead.
				System.Guid guid = !string.IsNullOrEmpty(deviceProperties.devicePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(deviceProperties.devicePath) : device.InstanceGuid;

				// Determine if this device is already in the device list
				bool success = false; // if it was already created and in the devices list
				// Check the existing device list
				lock(this.syncLock) {
					if(this.devices != null) {
						for(int m = 0; m < this.devices.Count; m++) {
							if(this.devices[m] == null) continue;
							if(this.devices[m].DeviceGuid != guid) continue;
							// Reuses the driver already owned by the matching device, in place of
							// the InputDriver just created, so that device is not configured or
							// acquired a second time.
							joystick = this.devices[m].EventQueue.driver;
							success = true;
							break;
						}
					}
				}

				ControllerMapRequest inputDevice = new ControllerMapRequest(new DeviceInputSource(joystick, this.updateLoopSetting), this.joystickMapFactory);
				inputDevice.deviceInstance = device;
				inputDevice.InstanceName = device.InstanceName;
				inputDevice.DeviceGuid = guid;
				inputDevice.ProductName = Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName);
				inputDevice.PidVidGuid = device.ProductGuid;
				inputDevice.HardwareKind = (DeviceKind)device.Type;
				DeviceCapabilities capabilities = joystick.Capabilities;
				inputDevice.ProductId = deviceProperties.productId;
				inputDevice.IsXInputDevice = isXInput;
				// Reading the index can throw, in which case the index falls back to 0.
				try {
					inputDevice.DeviceIndex = deviceProperties.index;
				} catch {
					inputDevice.DeviceIndex = 0;
				}
				inputDevice.HardwareAxisCount = capabilities.AxisCount;
				inputDevice.ButtonCount = capabilities.ButtonCount;
				inputDevice.HardwareHatCount = capabilities.PovCount;
				this.GetDefinitionMatchTag(inputDevice, deviceProperties, out inputDevice.DefinitionMatchTag);

				// Set up relative to absolute axis conversion for special devices
				try {
					// Falls back to the sanitized product name if the properties cannot supply
					// one.
					string niceName;
					try {
						niceName = deviceProperties.productName;
					} catch {
						niceName = inputDevice.ProductName;
					}
					int rangeValue1, rangeValue2, rangeValue3;
					// Relative-to-absolute conversion is set up only when the device requires it
					// and its three ranges can be found. Any exception in this block leaves the
					// device without conversion.
					if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)deviceProperties.vendorId, (ushort)deviceProperties.productId, niceName) && SpecialDevices.GetRelativeAxisRanges((ushort)deviceProperties.vendorId, (ushort)deviceProperties.productId, niceName, out rangeValue1, out rangeValue2, out rangeValue3)) {
						inputDevice.EventQueue.SetRelativeAxisRanges(rangeValue1, rangeValue2, rangeValue3, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)deviceProperties.vendorId, (ushort)deviceProperties.productId, niceName));
					}
				} catch {}

				// Only drivers that are not reused get configured: axis range -65535 to 65535,
				// absolute axis mode, exclusive background access tied to windowHandle, then
				// Acquire.
				if(!success) {
					// Set the range of the axes
					IList<DeviceObjectInfo> objects = joystick.GetObjects();
					if(objects != null) {
						for(int j = 0; j < objects.Count; j++) {
							if((objects[j].ObjectType.Flags & ObjectTypeFlags.Axis) == 0) continue; // not an axis
							joystick.Properties.Range = new InputRange(-65535, 65535);
						}
					}
					joystick.Properties.AxisMode = DeviceAxisMode.Absolute;

					// Open the device so we can set device states immediately (don't wait for the first GetData call)
					joystick.SetCooperativeLevel(this.windowHandle, CooperativeLevel.Exclusive | CooperativeLevel.Background);
					joystick.Acquire();
				}
				// Every device that gets this far is added, whether its driver was reused or new.
				joyDeviceLoops.Add(new DeviceInfo(inputDevice, device));
			} catch {}
		}
		return joyDeviceLoops;
	}



	private void RefreshDeviceList() {
		// Enumeration runs synchronously on the calling thread, and its result goes straight to
		// ApplyDeviceList.
		this.ApplyDeviceList(this.BuildDeviceList());
	}


	#endregion
}
