internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IHidInputHost
{
	private const SourceKind defaultSourceKind = SourceKind.Default;

	private const PollMode defaultPollMode = PollMode.Standard;

	/// <summary>
	/// Window handle passed to SetCooperativeLevel for each device that BuildJoystickList opens for
	/// the first time.
	/// </summary>
	private nint windowHandle;

	private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;

	/// <summary>
	/// Guarded by syncLock. BuildJoystickList searches it by instanceGuidValue to reuse a device
	/// that is already open instead of opening it twice.
	/// </summary>
	private System.Collections.Generic.List<HardwareJoystickHandler> joysticks;

	/// <summary>
	/// Reported by deviceCount, and the upper bound UpdateControllerData uses when scanning
	/// joysticks.
	/// </summary>
	private int joystickCount;

	private DeviceState eventRaiser;

	/// <summary>
	/// Set by SystemDeviceConnected, by SystemDeviceDisconnected, and by UpdateDeviceTimers when
	/// the count check reports true.
	/// </summary>
	private bool devicesChanged;

	/// <summary>
	/// Set from useXInput and XInputEnabled. While true, BuildJoystickList skips every device
	/// matched as XInput.
	/// </summary>
	private bool suspended;

	private Rewired.Config.UpdateLoopSetting updateLoopSetting;

	private System.Action<int, Rewired.ControllerDataUpdater> inputDataUpdateDelegate;

	private Rewired.PlatformInputManager primaryManager;

	/// <summary>
	/// Created in Initialize with a one-second interval. When it elapses, UpdateDeviceTimers begins
	/// joystickCountChanged.
	/// </summary>
	private Rewired.Utils.Classes.Utility.TimerRealTime pollTimer;

	/// <summary>
	/// Runs DetectDeviceChanges. UpdateDeviceTimers copies a true result into devicesChanged.
	/// </summary>
	private ChangeTracker<bool> joystickCountChanged;

	private int connectedCount;

	private int directInputDeviceCount;

	private ChangeTracker<System.Collections.Generic.List<JoystickDevice>> pendingDeviceLists;

	private DeviceDetector deviceDetector;

	/// <summary>
	/// Serializes access to joysticks between UpdateControllerData, OnDestroy and the duplicate
	/// search in BuildJoystickList.
	/// </summary>
	private readonly object syncLock = new object();

	private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;

	private System.Func<int> nextRewiredIdProvider;

	public bool XInputEnabled
	{
		set
		{
			suspended = value;
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override int deviceCount
	{
		get
		{
			return joystickCount;
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.PlatformInputManager primaryInputManager
	{
		get
		{
			return primaryManager;
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IInputSource inputSource
	{
		get
		{
			// A new wrapper around the same DirectInput instance is built on every read.
			return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.InputSource inputSourceType
	{
		get
		{
			return Rewired.InputSource.Joystick;
		}
	}

	/// <summary>
	/// If any step fails, OnDestroy disposes whatever was already created, and the exception is
	/// rethrown.
	/// </summary>
	public DirectInputJoystickManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId)
	{
		try
		{
			this.updateLoopSetting = updateLoopSetting;
			suspended = useXInput;
			this.windowHandle = windowHandle;
			getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
			nextRewiredIdProvider = getNewJoystickId;
			primaryManager = this;
			directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
			inputDataUpdateDelegate = UpdateControllerData;
			deviceDetector = new DeviceDetector();
			joystickCountChanged = new ChangeTracker<bool>(true, DetectDeviceChanges);
			pendingDeviceLists = new ChangeTracker<System.Collections.Generic.List<JoystickDevice>>(true, GetJoystickDevices);
			InitializeInternal();
		}
		catch (System.Exception ex)
		{
			// OnDestroy null-checks each field, so it can run on a partly built object.
			OnDestroy();
			throw ex;
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void Initialize()
	{
		// pollTimer is assigned only here, so Initialize must run before Update,
		// SystemDeviceConnected or SystemDeviceDisconnected use it. The first device list is then
		// built and applied synchronously.
		eventRaiser = new DeviceState();
		pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1f);
		pollTimer.Start();
		LoadJoysticks();
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void Update(Rewired.UpdateLoopType updateLoop)
	{
		// Order matters: the timer step may start a count check or flag a change, the change step
		// acts on that flag, and the joysticks are then updated against the current list.
		UpdateDeviceTimers();
		ProcessDeviceChanges();
		UpdateJoysticks();
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void OnDestroy()
	{
		if (pendingDeviceLists != null)
		{
			pendingDeviceLists.Dispose();
		}
		if (joystickCountChanged != null)
		{
			joystickCountChanged.Dispose();
		}
		// With no list there is nothing to release under the lock.
		if (joysticks == null)
		{
			return;
		}
		object lockObj = syncLock;
		System.Threading.Monitor.Enter(lockObj);
		try
		{
			for (int i = 0; i < joysticks.Count; i++)
			{
				if (joysticks[i] != null)
				{
					joysticks[i].ResumeBridge();
					joysticks[i].Dispose3();
				}
			}
		}
		finally
		{
			System.Threading.Monitor.Exit(lockObj);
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
		object lockObj = syncLock;
		System.Threading.Monitor.Enter(lockObj);
		try
		{
			// The scan stops at joystickCount, not joysticks.Count.
			for (int i = 0; i < joystickCount; i++)
			{
				if (joysticks[i].inputManagerId == inputManagerId)
				{
					joysticks[i].FillData(data);
					return;
				}
			}
		}
		finally
		{
			System.Threading.Monitor.Exit(lockObj);
		}
		// Reached only when no joystick matched, because the return inside the loop leaves before
		// this line once finally has released the lock.
		Rewired.Logger.LogError((object)("Invalid joystick Id " + inputManagerId + "!"));
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected()
	{
		// Flags the change and restarts the timer, so the next count check is one full interval
		// away.
		devicesChanged = true;
		pollTimer.Start();
		if (_SystemDeviceConnectedEvent != null)
		{
			_SystemDeviceConnectedEvent();
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected()
	{
		devicesChanged = true;
		pollTimer.Start();
		if (_SystemDeviceDisconnectedEvent != null)
		{
			_SystemDeviceDisconnectedEvent();
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
	{
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource()
	{
		return null;
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource()
	{
		return null;
	}

	/// <summary>
	/// While no count check is running, a stopped timer is started, and an elapsed timer begins a
	/// check. While a check runs, nothing happens until it completes, the timer has stopped, and
	/// pendingDeviceLists is idle. Then a true result flags devicesChanged and the timer restarts.
	/// </summary>
	private void UpdateDeviceTimers()
	{
		if (joystickCountChanged.IsActive)
		{
			if (!joystickCountChanged.IsComplete())
			{
				return;
			}
			if (pollTimer.running)
			{
				return;
			}
			if (pendingDeviceLists.IsActive)
			{
				return;
			}
			if (joystickCountChanged.Result)
			{
				devicesChanged = true;
			}
			pollTimer.Start();
		}
		else if (!pollTimer.running)
		{
			pollTimer.Start();
		}
		else if (pollTimer.Update())
		{
			joystickCountChanged.Begin();
		}
	}

	/// <summary>
	/// Builds one handler per usable attached device. Any exception for a single device drops only
	/// that device from the result.
	/// </summary>
	private System.Collections.Generic.List<JoystickDevice> BuildJoystickList()
	{
		System.Collections.Generic.List<JoystickDevice> result = new System.Collections.Generic.List<JoystickDevice>();
		System.Collections.Generic.IList<IDirectInputDevice> devices = GetAttachedDevices();
		int count = devices.Count;
		for (int i = 0; i < count; i++)
		{
			if (devices[i] == null)
			{
				continue;
			}
			try
			{
				IDirectInputDevice device = devices[i];
				System.Guid instanceGuid = device.InstanceGuid;
				HardwareJoystickSource source = new HardwareJoystickSource(directInput, instanceGuid);
				DeviceMappingInfo properties = source.Properties;
				bool isXInput = false;
				// Only while the flag is set are devices tested for XInput and skipped. Otherwise
				// every device is kept.
				if (suspended)
				{
					isXInput = StringMatcher.IsXInputDevice(properties.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
					if (isXInput)
					{
						continue;
					}
				}
				// The identity comes from a SHA-256 hash of the interface path when one exists, so
				// the same path always gives the same id. A device with an empty path uses its
				// InstanceGuid instead.
				System.Guid guidId = ((!string.IsNullOrEmpty(properties.InterfacePath)) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(properties.InterfacePath) : device.InstanceGuid);
				bool alreadyOpen = false;
				object lockObj = syncLock;
				System.Threading.Monitor.Enter(lockObj);
				try
				{
					if (joysticks != null)
					{
						for (int j = 0; j < joysticks.Count; j++)
						{
							if (joysticks[j] != null && joysticks[j].instanceGuidValue == guidId)
							{
								// A match means the device is already held. The newly created
								// source is disposed, and the existing source and its properties
								// are shared. alreadyOpen then skips reconfiguring and reacquiring
								// the device.
								source.Dispose();
								source = joysticks[j].MapData.Source;
								properties = source.Properties;
								alreadyOpen = true;
								break;
							}
						}
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(lockObj);
				}
				HardwareJoystickHandler joystick = new HardwareJoystickHandler(new ControllerReportStream(source, updateLoopSetting), getHardwareJoystickMap);
				joystick.hardwareInfo = device;
				joystick.deviceName = device.InstanceName;
				joystick.instanceGuidValue = guidId;
				joystick.fallbackName = Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName);
				joystick.identityGuid = device.ProductGuid;
				joystick.joystickData = (ControllerKind)device.DeviceType;
				DeviceDetails capabilities = source.Capabilities;
				joystick.hardwareFlags = properties.ProductId;
				joystick.isMapped = isXInput;
				try
				{
					// If this property read throws, the version falls back to 0 and the device is
					// still added.
					joystick.productVersion = properties.ProductVersion;
				}
				catch (System.Exception)
				{
					joystick.productVersion = 0;
				}
				joystick.rawAxisCount = capabilities.AxisCount;
				joystick.ButtonCount = capabilities.ButtonCount;
				joystick.HatCount = capabilities.PovCount;
				ResolveSourceName(joystick, properties, out joystick.sourceName);
				try
				{
					string productName;
					try
					{
						// If the product name cannot be read, the sanitized ProductName is used
						// for the special-device lookup instead.
						productName = properties.ProductName;
					}
					catch
					{
						productName = joystick.fallbackName;
					}
					// Devices listed as needing relative-to-absolute conversion get a sample loop
					// with their three ranges and event timeout. Failures here are ignored, so the
					// device is still added without conversion.
					if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, productName) && Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, productName, out var range0, out var range1, out var range2))
					{
						joystick.MapData.InitializeSampleLoop(range0, range1, range2, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, productName));
					}
				}
				catch (System.Exception)
				{
				}
				if (!alreadyOpen)
				{
					System.Collections.Generic.IList<IObjectInfo> objects = source.GetObjects();
					if (objects != null)
					{
						for (int k = 0; k < objects.Count; k++)
						{
							// If any object reports relative data, the device-wide range becomes
							// -65535..65535.
							if ((objects[k].ObjectId.Flags & ObjectFlags.Relative) != 0)
							{
								source.Properties.Range = new AxisRange(-65535, 65535);
							}
						}
					}
					source.Properties.AutoCenter = ToggleState.Off;
					// Background plus NonExclusive lets the device be read while the window is not
					// in the foreground, and without taking it away from other applications.
					source.SetCooperativeLevel(windowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
					source.Acquire();
				}
				// Pairs the handler with the DirectInput device record it was built from.
				result.Add(new JoystickDevice(joystick, device));
			}
			catch (System.Exception)
			{
			}
		}
		return result;
	}

	private void LoadJoysticks()
	{
		// Unlike the timed path through the trackers, this builds and applies the list on the
		// calling thread.
		ApplyJoystickList(BuildJoystickList());
	}
}
