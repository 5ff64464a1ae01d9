internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickSource
	{
		private const DeviceClass DefaultUpdateMode = DeviceClass.GameControl;

		private const DeviceEnumFlags DefaultPollMode = DeviceEnumFlags.AttachedOnly;

		private nint windowHandle;

		private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;

		private System.Collections.Generic.List<DirectInputJoystickManager.DeviceInfo> devices;

		private int joystickCount;

		private DirectInputJoystickManager.DeviceRegistry idAssigner;

		private bool deviceChangePending;

		private bool updatesEnabled;

		private Rewired.Config.UpdateLoopSetting updateLoopSetting;

		private System.Action<int, Rewired.ControllerDataUpdater> controllerDataUpdateDelegate;

		private Rewired.PlatformInputManager primaryManager;

		private Rewired.Utils.Classes.Utility.TimerRealTime pollTimer;

		private ChangeQueue<bool> pollGate;

		private int knownJoystickCount;

		private int connectionCounter;

		private ChangeQueue<System.Collections.Generic.List<DirectInputJoystickManager.DetectedDevice>> deviceListCache;

		private DirectInputJoystickManager.DeviceChangeDetector changeNotifier;

		private readonly object syncLock;

		private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getJoystickMap;

		private System.Func<int> newJoystickIdProvider;

		#region Properties

		public bool UseXInput
		{
			set
			{
				updatesEnabled = value;
			}
		}

		#endregion Properties

		#region Constructors

		/// <summary>
		/// Fields are assigned before any device work, so OnDestroy can release whatever was
		/// created if a later step throws, after which the exception is rethrown; syncLock is
		/// created outside the try so that cleanup can always take the lock.
		/// </summary>
		public DirectInputJoystickManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId)
		{
			syncLock = new object();
		
			try
			{
				this.updateLoopSetting = updateLoopSetting;
				updatesEnabled = useXInput;
				this.windowHandle = windowHandle;
				getJoystickMap = getHardwareJoystickMap_InputManager;
				newJoystickIdProvider = getNewJoystickId;
				primaryManager = this;
				directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
				controllerDataUpdateDelegate = UpdateControllerData;
				changeNotifier = new DirectInputJoystickManager.DeviceChangeDetector();
				// pollGate is built around HasDeviceCountChanged and deviceListCache around
				// GetJoystickRecords; UpdatePollTimer uses both to decide when a device change
				// needs handling.
				pollGate = new ChangeQueue<bool>(true, HasDeviceCountChanged);
				deviceListCache = new ChangeQueue<System.Collections.Generic.List<DirectInputJoystickManager.DetectedDevice>>(true, GetJoystickRecords);
				// Enumeration starts here, while Initialize later creates the registry, the poll
				// timer and the first device list.
				EnumerateDevices();
			}
			catch (System.Exception exceptionThrown)
			{
				OnDestroy();
				throw exceptionThrown;
			}
		}

		#endregion Constructors

		#region Other Properties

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
				// A new wrapper is created on each read, so callers should not expect the same
				// instance twice.
				return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override Rewired.InputSource inputSourceType
		{
			get
			{
				return Rewired.InputSource.Windows_DirectInput;
			}
		}

		#endregion Other Properties

		#region Methods

		#region Runtime Code

		[Rewired.CustomObfuscation(rename = false)]
		public override void Initialize()
		{
			idAssigner = new DeviceRegistry();
			// The timer's interval of 1.0 sets how often UpdatePollTimer starts a device check.
			pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0);
			pollTimer.Start();
			RefreshDevices();
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override void Update(Rewired.UpdateLoopType updateLoop)
		{
			// The poll state advances first, so PollDeviceChanges sees any deviceChangePending
			// flag set on this frame before UpdateJoysticks runs.
			UpdatePollTimer();
			PollDeviceChanges();
			UpdateJoysticks();
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override void OnDestroy()
		{
			// Every member is null-checked because this also runs from a constructor that failed
			// partway.
			if (deviceListCache != null)
			{
				deviceListCache.Dispose();
			}
			if (pollGate != null)
			{
				pollGate.Dispose();
			}
			if (devices != null)
			{
				// Each device has PollSource called before Dispose3, under the same lock that
				// BuildDeviceList and UpdateControllerData use for the devices list.
				lock (syncLock)
				{
					for (int i = 0; i < devices.Count; i++)
					{
						if (devices[i] != null)
						{
							devices[i].PollSource();
							devices[i].Dispose3();
						}
					}
				}
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate()
		{
			return controllerDataUpdateDelegate;
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data)
		{
			lock (syncLock)
			{
				// This is a linear search over the first joystickCount entries; the first one
				// whose inputManagerId matches fills data. If none match, the loop ends and an
				// error is logged.
				for (int i = 0; i < joystickCount; i++)
				{
					if (devices[i].inputManagerId == inputManagerId)
					{
						devices[i].FillData(data);
						return;
					}
				}
			}
			Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override void SystemDeviceConnected()
		{
			// A connect or disconnect only marks the change and restarts the timer; the device
			// list is rebuilt later from Update.
			deviceChangePending = true;
			pollTimer.Start();
			if (_SystemDeviceConnectedEvent != null)
			{
				_SystemDeviceConnectedEvent();
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public override void SystemDeviceDisconnected()
		{
			deviceChangePending = true;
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

		private void UpdatePollTimer()
		{
			// While a check is running, nothing happens until TryComplete succeeds. The check's
			// result is then acted on only once the timer has stopped and deviceListCache is idle.
			// A true result marks a pending device change, and the timer is restarted in either
			// case.
			if (pollGate.IsBusy)
			{
				if (!pollGate.TryComplete())
				{
					return;
				}
				if (pollTimer.running)
				{
					return;
				}
				if (deviceListCache.IsBusy)
				{
					return;
				}
				if (pollGate.Result)
				{
					deviceChangePending = true;
				}
				pollTimer.Start();
				return;
			}
			// When no check is running, a stopped timer is just restarted. A new check starts only
			// on the frame when pollTimer.Update reports that the interval has passed.
			if (!pollTimer.running)
			{
				pollTimer.Start();
				return;
			}
			if (!pollTimer.Update())
			{
				return;
			}
			pollGate.Start();
		}

		private System.Collections.Generic.List<DirectInputJoystickManager.DetectedDevice> BuildDeviceList()
		{
			System.Collections.Generic.List<DirectInputJoystickManager.DetectedDevice> list = new System.Collections.Generic.List<DirectInputJoystickManager.DetectedDevice>();
			System.Collections.Generic.IList<DeviceInstance> collection = GetDirectInputDevices();
			int count = collection.Count;
			for (int i = 0; i < count; i++)
			{
				// Any exception for one device drops only that device, so the list holds every
				// instance that could be set up.
				if (collection[i] == null)
				{
					continue;
				}

				try
				{
					DeviceInstance deviceInstance = collection[i];
					System.Guid systemGuid = deviceInstance.InstanceGuid;
					FaRPTbLveeXpMsfGoJSnNIXaklM m = new FaRPTbLveeXpMsfGoJSnNIXaklM(directInput, systemGuid);
					DeviceCapabilities2 capabilities = m.Properties;
					bool flag = false;
					// With updatesEnabled set (UseXInput), devices that DeviceNameMatcher reports
					// as XInput devices are left out of the list.
					if (updatesEnabled)
					{
						flag = DeviceNameMatcher.IsXInputDevice(capabilities.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(deviceInstance.ProductName), string.Empty, deviceInstance.ProductGuid);
						if (flag)
						{
							continue;
						}
					}
					// The id is a SHA-256 hash of the interface path, so one path always yields
					// the same id; when the path is empty, the system InstanceGuid is used.
					System.Guid deviceGuid = !string.IsNullOrEmpty(capabilities.InterfacePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(capabilities.InterfacePath) : systemGuid;
					bool flag2 = false;
					lock (syncLock)
					{
						if (devices != null)
						{
							// If a tracked device already has this id, its existing handle
							// replaces m, and flag2 makes the device setup at the end of this
							// method be skipped.
							for (int j = 0; j < devices.Count; j++)
							{
								if (devices[j] == null || devices[j].deviceInstanceId != deviceGuid)
								{
									continue;
								}
								m = devices[j].PlatformData.inputSource2;
								flag2 = true;
								break;
							}
						}
					}
					DirectInputJoystickManager.DeviceInfo deviceInfo = new DirectInputJoystickManager.DeviceInfo(new DirectInputJoystickManager.DeviceDataSource(m, updateLoopSetting), getJoystickMap);
					deviceInfo.hardwareIdentity = deviceInstance;
					deviceInfo.productName = deviceInstance.InstanceName;
					deviceInfo.deviceInstanceId = deviceGuid;
					deviceInfo.defaultName = Rewired.Utils.StringTools.SanitizeDeviceString(deviceInstance.ProductName);
					deviceInfo.productGuid = deviceInstance.ProductGuid;
					deviceInfo.joystickLayout = (ControllerCategory)deviceInstance.DeviceType;
					DeviceSettings settings = m.Capabilities;
					deviceInfo.hardwareIndex = capabilities.ProductId;
					deviceInfo.isVirtual = flag;
					try
					{
						// A ProductVersion that throws leaves rawSlot at 0 instead of dropping the
						// device.
						deviceInfo.rawSlot = capabilities.ProductVersion;
					}
					catch (System.Exception)
					{
						deviceInfo.rawSlot = 0;
					}
					deviceInfo.hardwareAxisCount = settings.AxisCount;
					deviceInfo.ButtonCount = settings.ButtonCount;
					deviceInfo.HatCount = settings.PovCount;
					LoadJoystickProfile(deviceInfo, capabilities, out deviceInfo.serialNumber);
					try
					{
						string deviceName;
						try
						{
							// If ProductName throws, the sanitized product name from the
							// enumeration is used instead for the special-device lookups below.
							deviceName = capabilities.ProductName;
						}
						catch
						{
							deviceName = deviceInfo.defaultName;
						}
						// For devices listed as needing conversion, the three relative axis ranges
						// and a timeout are queued on the platform data; any failure here is
						// ignored, and the device is still added.
						if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)capabilities.VendorId, (ushort)capabilities.ProductId, deviceName))
						{
							int xRange;
							int yRange;
							int zRange;
							if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)capabilities.VendorId, (ushort)capabilities.ProductId, deviceName, out xRange, out yRange, out zRange))
							{
								deviceInfo.PlatformData.EnqueueEvent(xRange, yRange, zRange, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)capabilities.VendorId, (ushort)capabilities.ProductId, deviceName));
							}
						}
					}
					catch (System.Exception)
					{
					}
					// Only a newly opened handle gets its axis ranges, auto-center setting and
					// cooperative level set on windowHandle, and is then acquired; a reused handle
					// keeps its earlier setup.
					if (!flag2)
					{
						System.Collections.Generic.IList<DeviceObjectInfo> dataInfo = m.GetObjects();
						if (dataInfo != null)
						{
							for (int k = 0; k < dataInfo.Count; k++)
							{
								// For each object whose flags include this bit, the device-wide
								// range is set to -65535..65535.
								if ((dataInfo[k].ObjectId.Flags & ObjectFlags.tSWYzWQaOPmTSoevgxDsSWXekV) != 0)
								{
									m.Properties.Range = new AxisRange2(-65535, 65535);
								}
							}
						}
						m.Properties.AutoCenter = DeviceClass2.cdpraukupWolQZMdvHfkhaCzFBNh;
						m.SetCooperativeLevel(windowHandle, ModifierFlags.Control | ModifierFlags.Super);
						m.Acquire();
					}
					list.Add(new DirectInputJoystickManager.DetectedDevice(deviceInfo, deviceInstance));
				}
				catch (System.Exception)
				{
				}
			}
			return list;
		}

		private void RefreshDevices()
		{
			// The freshly built list goes straight to RefreshJoysticks, which compares it with the
			// tracked devices.
			RefreshJoysticks(BuildDeviceList());
		}

		#endregion Runtime Code

		#endregion Methods
	}
