internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
	// Private Static Fields
	private const DeviceClass defaultDeviceClass = DeviceClass.Joystick;
	private const DeviceFilter defaultDeviceFilter = DeviceFilter.Attached;

	// Private Fields
	private nint windowHandle;
	private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
	/// <summary>
	/// UpdateControllerData indexes this list only up to controllerCount, so controllerCount must
	/// never exceed the number of entries it holds.
	/// </summary>
	private System.Collections.Generic.List<ControllerEntry> controllers;
	private int controllerCount;
	private ControllerMapRegistry deviceState;
	private bool devicesChanged;
	/// <summary>
	/// Set from the useXInput constructor argument and the UseXInput setter; while true,
	/// DiscoverJoysticks leaves out every device that JoystickNameMatcher.IsXInputDevice reports as
	/// XInput.
	/// </summary>
	private bool isUpdatePending;
	private Rewired.Config.UpdateLoopSetting updateLoopSetting;
	private System.Action<int, Rewired.ControllerDataUpdater> inputDataUpdateDelegate;
	private Rewired.PlatformInputManager primaryManager;
	private Rewired.Utils.Classes.Utility.TimerRealTime realTimer;
	/// <summary>
	/// Wraps CheckDevicesChanged; UpdatePollTimer starts it each time realTimer's period elapses
	/// and reads its value once it is done.
	/// </summary>
	private DeferredValue<bool> deviceScanFlag;
	private int joystickCount;
	private int deviceCount2;
	private DeferredValue<System.Collections.Generic.List<ConnectedJoystick>> deviceCache;
	private DeviceStateTracker hotplugPoller;
	/// <summary>
	/// Guards the controllers list, which DiscoverJoysticks, UpdateControllerData and OnDestroy all
	/// read under this lock.
	/// </summary>
	private readonly object lockObject;
	private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getJoystickMap;
	private System.Func<int> getNewJoystickId;
	public bool UseXInput { set { isUpdatePending = value; } }

	// Constructors
	public JoystickInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId)
	{
		// Created before the try block so that OnDestroy, called from the catch, can lock on it
		// even when construction fails early.
		lockObject = new object();
		try
		{
			this.updateLoopSetting = updateLoopSetting;
			isUpdatePending = useXInput;
			this.windowHandle = windowHandle;
			getJoystickMap = getHardwareJoystickMap_InputManager;
			this.getNewJoystickId = getNewJoystickId;
			// This manager is its own primary manager, and primaryInputManager returns it.
			primaryManager = this;

			// Create DirectInput:
			directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();

			// Cached once so that GetInputDataUpdateDelegate hands out the same delegate instance
			// on every call.
			inputDataUpdateDelegate = UpdateControllerData;
			hotplugPoller = new DeviceStateTracker();

			deviceScanFlag = new DeferredValue<bool>(true, CheckDevicesChanged);
			deviceCache = new DeferredValue<System.Collections.Generic.List<ConnectedJoystick>>(true, GetConnectedJoysticks);

			RefreshDevices();
		}
		catch(System.Exception ex)
		{
			// Releases whatever was built before the failure; OnDestroy null-checks deviceCache,
			// deviceScanFlag and controllers, so fields that were never assigned are skipped.
			OnDestroy();
			throw ex;
		}
	}

	// Properties
	[Rewired.CustomObfuscation(rename = false)]
	public override int deviceCount { get { return controllerCount; } }

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.PlatformInputManager primaryInputManager { get { return primaryManager; } }

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IInputSource inputSource
	{
		get
		{
			// A new wrapper around the same DirectInput object is created on each read.
			return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.InputSource inputSourceType { get { return Rewired.InputSource.DirectInput; } }

	// Methods

	[Rewired.CustomObfuscation(rename = false)]
	public override void Initialize()
	{
		deviceState = new ControllerMapRegistry();
		// Initialize must run before Update, SystemDeviceConnected or SystemDeviceDisconnected,
		// because they call into realTimer with no null check.
		realTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0f);
		realTimer.Start();
		RebuildJoysticks();
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void Update(Rewired.UpdateLoopType updateLoop)
	{
		// UpdatePollTimer can set devicesChanged during this call, so it runs ahead of PollDevices
		// and UpdateControllers.
		UpdatePollTimer();
		PollDevices();
		UpdateControllers();
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void OnDestroy()
	{
		if(deviceCache != null) deviceCache.ReleaseResources();
		if(deviceScanFlag != null) deviceScanFlag.ReleaseResources();

		if(controllers != null)
		{
			lock(lockObject)
			{
				// Null slots are skipped. Each remaining controller is stopped and then released
				// while the lock is held, so lookups in UpdateControllerData never see a
				// half-released entry.
				for(int i = 0; i < controllers.Count; i++)
				{
					if(controllers[i] == null) continue;

					controllers[i].StopSource();
					controllers[i].ReleaseResources();
				}
			}
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate()
	{
		return inputDataUpdateDelegate;
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data)
	{
		lock(lockObject)
		{
			// Linear search by inputManagerId, where the first match fills data and returns. For
			// example, with ids 3 and 7 present, a request for 9 falls through and logs "Invalid
			// joystick Id 9!".
			for(int i = 0; i < controllerCount; i++)
			{
				if(controllers[i].inputManagerId != inputManagerId) continue;
				controllers[i].FillData(data);
				return;
			}
		}
		Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected()
	{
		// Marks the device set as changed and restarts realTimer, so the periodic check waits a
		// full period again after a system notification.
		devicesChanged = true;
		realTimer.Start();
		if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected()
	{
		devicesChanged = true;
		realTimer.Start();
		if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
	{
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
		// This manager supplies no unified mouse or keyboard source, so callers always receive
		// null here.
		return null;
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
		return null;
	}

	private void UpdatePollTimer()
	{
		// While a check is running, its result is consumed only once the check has finished,
		// realTimer has stopped and deviceCache is idle. A true result sets devicesChanged, and
		// the timer then restarts for the next period.
		if(deviceScanFlag.isRunning)
		{
			if(!deviceScanFlag.IsDone()) return; // wait until the check has finished
			if(realTimer.running) return;
			if(deviceCache.isRunning) return;
			if(deviceScanFlag.value) devicesChanged = true;
			realTimer.Start();
			return;
		}

		// When no check is running and the timer is idle, the timer is restarted rather than a
		// scan being started right away.
		if(!realTimer.running)
		{
			realTimer.Start();
			return;
		}

		// Check for changes in device collection once the period has passed
		if(realTimer.Update()) deviceScanFlag.Run();
	}

	private System.Collections.Generic.List<ConnectedJoystick> DiscoverJoysticks()
	{
		var result = new System.Collections.Generic.List<ConnectedJoystick>();
		var devices = GetDeviceList();
		int count = devices.Count;
		for(int i = 0; i < count; i++)
		{
			// Any exception while handling one device is swallowed by the outer catch, so that
			// device is left out and the scan moves on to the next.
			if(devices[i] == null) continue;

			try
			{
				var deviceInstance = devices[i];
				var instanceGuid = deviceInstance.instanceGuid;

				var device = new DeviceHandle(directInput, instanceGuid);
				var descriptor = device.descriptor;

				bool isXInputDevice = false;
				if(isUpdatePending)
				{
					// The sanitized product name and an empty string are passed to the matcher
					// alongside the device path and product GUID.
					isXInputDevice = JoystickNameMatcher.IsXInputDevice(descriptor.devicePath, Rewired.Utils.StringTools.SanitizeDeviceString(deviceInstance.productName), string.Empty, deviceInstance.productGuid);
					if(isXInputDevice) continue; // skip this device
				}

				var deviceGuid = !string.IsNullOrEmpty(descriptor.devicePath) // use device path if available, else use instance guid
					? Rewired.Utils.MiscTools.CreateGuidHashSHA256(descriptor.devicePath)
					: deviceInstance.instanceGuid;

				bool isExistingDevice = false;

				lock(lockObject)
				{
					if(controllers != null)
					{
						for(int j = 0; j < controllers.Count; j++)
						{
							if(controllers[j] == null) continue;
							// A match means this device is already in use. The fresh handle is
							// disposed and the existing controller's source is used instead, which
							// keeps the running handle and skips setup further down.
							if(controllers[j].instanceGuidValue != deviceGuid) continue;

							// The cast goes through object so the IDisposable test compiles
							// whatever DeviceHandle's static type allows.
							var disposableDevice = (object)device as System.IDisposable;
							if(disposableDevice != null) disposableDevice.Dispose();
							device = controllers[j].Owner.InputSource; // reuse the device already in use
							descriptor = device.descriptor;
							isExistingDevice = true;
							break;
						}
					}
				}

				// An entry is built for every device, new or reused, and RebuildControllers
				// receives the full list.
				var entry = new ControllerEntry(new HardwareJoystickSource(device, updateLoopSetting), getJoystickMap);

				entry.connectionStatus = deviceInstance;
				entry.platformName = deviceInstance.instanceName;
				entry.instanceGuidValue = deviceGuid;
				entry.fallbackName = Rewired.Utils.StringTools.SanitizeDeviceString(deviceInstance.productName);
				entry.hashSeedGuid = deviceInstance.productGuid;
				// deviceType is cast straight to ControllerKind with no range check.
				entry.mapData = (ControllerKind)deviceInstance.deviceType;

				var axisInfo = device.axisInfo;

				entry.rawIndex = descriptor.productId;
				entry.isVirtual = isXInputDevice;
				// Reading the sequence number may throw; it then falls back to 0.
				try {
					entry.sequenceNumber = descriptor.sequenceNumber;
				} catch {
					entry.sequenceNumber = 0;
				}
				// baseAxisIndex takes the device's axis count.
				entry.baseAxisIndex = axisInfo.axisCount;
				entry.RawButtonCount = axisInfo.buttonCount;
				entry.HatCount = axisInfo.hatCount;

				LoadControllerInfo(entry, descriptor, out entry.productName);

				// Check for a relative-axis to absolute-axis conversion
				try
				{
					string completeType;
					try {
						// The name from the device is preferred, with the sanitized product name
						// used if reading it throws.
						completeType = descriptor.productName; // try getting product name from device if available
					} catch { completeType = entry.fallbackName; }

					int minX, minY, range;
					// Conversion is enabled only when the device both requires it and has known
					// ranges. Any exception in this block is ignored, so the device is still added
					// without conversion.
					if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)descriptor.vendorId, (ushort)descriptor.productId, completeType) &&
						Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)descriptor.vendorId, (ushort)descriptor.productId, completeType, out minX, out minY, out range))
					{
						// Yes; apply it
						entry.Owner.EnableRelativeToAbsoluteConversion(minX, minY, range, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)descriptor.vendorId, (ushort)descriptor.productId, completeType));
					}
				}
				catch { }

				// Only newly opened handles are configured and started; a reused handle is left as
				// it is.
				if(!isExistingDevice)
				{
					var elements = device.GetElements();
					if(elements != null)
					{
						for(int j = 0; j < elements.Count; j++)
						{
							// For each element flagged Absolute, the axis range is set to
							// -65535..65535. The value is the same each time, so several such
							// elements give the same result as one.
							if((elements[j].objectInfo.Flags & ElementFlags.Absolute) == 0) continue;
							device.descriptor.axisRange = new AxisRange2(-65535, 65535);
						}
					}
					device.descriptor.axisCalibration = AxisCalibration.Default;
					// Requests background, non-exclusive access tied to windowHandle before the
					// device is started.
					device.SetCooperativeLevel(windowHandle, DeviceEventFlags.Background | DeviceEventFlags.NonExclusive);
					device.StartSource();
				}

				result.Add(new ConnectedJoystick(entry, deviceInstance));
			}
			catch { } // skip this device
		}

		return result;
	}

	private void RebuildJoysticks()
	{
		// The full discovery result, including reused controllers, is handed to
		// RebuildControllers.
		RebuildControllers(DiscoverJoysticks());
	}
}
