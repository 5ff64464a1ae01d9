/*
 * Exposes DirectInput joysticks as a platform input source. The constructor sets up DirectInput
 * and two cached checks, and `Initialize` creates the record store and the real-time timer before
 * loading devices. Each `Update` runs the connection-state check, then change polling, then slot
 * updates. `UpdateConnectionState` starts the device-count check each time the timer expires.
 * `pendingRefresh` is set when that check reports a change or when a system connect or disconnect
 * event arrives. `syncLock` guards `deviceEntries` wherever enumeration, data reads or teardown
 * touch it.
 */
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.HID;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform
{
	private const DeviceTypeFilter DefaultPollMode = DeviceTypeFilter.Gamepad2;

	private const DeviceEnumFlags DefaultDeviceFlags = DeviceEnumFlags.AttachedOnly;

	private nint windowHandle;

	private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;

	private List<JoystickDevice> deviceEntries;

	private int joystickCount;

	private DeltaRecordStore deviceAssigner;

	private bool pendingRefresh;

	/// <summary>
	/// Set from the `useXInput` constructor argument or the `UseXInput` setter. When true,
	/// `EnumerateDevices` skips devices it identifies as XInput.
	/// </summary>
	private bool usePollingFallback;

	private UpdateLoopSetting updateLoopSetting;

	private Action<int, ControllerDataUpdater> dataUpdateDelegate;

	private PlatformInputManager primaryManager;

	private TimerRealTime realTimeTimer;

	private CachedValue<bool> changeGate;

	private int connectedCount;

	private int deviceCount2;

	private CachedValue<List<DeviceRecord>> deviceInfoList;

	private ConnectionNotifier connectionNotifier;

	/// <summary>
	/// Held by `UpdateControllerData`, `OnDestroy` and the identity lookup in `EnumerateDevices`,
	/// so the entry list is not read while it is being disposed.
	/// </summary>
	private readonly object syncLock = new object();

	private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap;

	private Func<int> getNewJoystickId;

	public bool UseXInput
	{
		set
		{
			usePollingFallback = value;
		}
	}

	public JoystickInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId)
	{
		try
		{
			this.updateLoopSetting = updateLoopSetting;
			usePollingFallback = useXInput;
			this.windowHandle = windowHandle;
			getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
			this.getNewJoystickId = getNewJoystickId;
			// The `primaryInputManager` property returns this same instance.
			primaryManager = this;
			directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
			dataUpdateDelegate = UpdateControllerData;
			connectionNotifier = new ConnectionNotifier();
			// Both cached values are only created here; their work begins later through `Start`
			// and is polled in `UpdateConnectionState`.
			changeGate = new CachedValue<bool>(initialValue: true, HasDeviceCountChanged);
			deviceInfoList = new CachedValue<List<DeviceRecord>>(initialValue: true, GetJoystickInfoList);
			RefreshDevices();
		}
		catch (Exception ex)
		{
			// `OnDestroy` null-checks each field, so it can tear down a partly built instance
			// before the exception is rethrown.
			OnDestroy();
			throw ex;
		}
	}

	[CustomObfuscation(rename = false)]
	public override int deviceCount => joystickCount;

	[CustomObfuscation(rename = false)]
	public override PlatformInputManager primaryInputManager => primaryManager;

	/// <summary>
	/// Each read builds a new wrapper around the same `directInput` object.
	/// </summary>
	[CustomObfuscation(rename = false)]
	public override IInputSource inputSource => new InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);

	[CustomObfuscation(rename = false)]
	public override InputSource inputSourceType => InputSource.DirectInput;

	[CustomObfuscation(rename = false)]
	public override void Initialize()
	{
		// `Update`, `SystemDeviceConnected` and `SystemDeviceDisconnected` call `realTimeTimer`,
		// so this method must run before any of them.
		deviceAssigner = new DeltaRecordStore();
		realTimeTimer = new TimerRealTime(1f);
		realTimeTimer.Start();
		LoadDevices();
	}

	[CustomObfuscation(rename = false)]
	public override void Update(UpdateLoopType updateLoop)
	{
		UpdateConnectionState();
		PollDeviceChanges();
		UpdateSlots();
	}

	[CustomObfuscation(rename = false)]
	public override void OnDestroy()
	{
		if (deviceInfoList != null)
		{
			deviceInfoList.Dispose();
		}
		if (changeGate != null)
		{
			changeGate.Dispose();
		}
		object obj = syncLock;
		lock (obj)
		{
			if (deviceEntries != null)
			{
				for (int i = 0; i < deviceEntries.Count; i++)
				{
					if (deviceEntries[i] != null)
					{
						// Null slots are skipped, and the list itself is left in place after its
						// entries are disposed.
						deviceEntries[i].ResumeSink();
						deviceEntries[i].Dispose5();
					}
				}
			}
		}
	}

	[CustomObfuscation(rename = false)]
	public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
	{
		return dataUpdateDelegate;
	}

	[CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
	{
		object obj = syncLock;
		lock (obj)
		{
			// Only the first `joystickCount` entries are searched. The first matching id fills
			// `data` and returns, and a miss falls through to the error log after the lock is
			// released.
			for (int i = 0; i < joystickCount; i++)
			{
				if (deviceEntries[i].inputManagerId == inputManagerId)
				{
					deviceEntries[i].FillData(data);
					return;
				}
			}
		}
		Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
	}

	[CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected()
	{
		// Restarting the timer pushes back the next scheduled device-count check, and the event
		// fires only when a handler is attached.
		pendingRefresh = true;
		realTimeTimer.Start();
		if (_SystemDeviceConnectedEvent != null)
		{
			_SystemDeviceConnectedEvent();
		}
	}

	[CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected()
	{
		pendingRefresh = true;
		realTimeTimer.Start();
		if (_SystemDeviceDisconnectedEvent != null)
		{
			_SystemDeviceDisconnectedEvent();
		}
	}

	[CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
	{
	}

	[CustomObfuscation(rename = false)]
	public override IUnifiedMouseSource GetUnifiedMouseSource()
	{
		return null;
	}

	[CustomObfuscation(rename = false)]
	public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
	{
		return null;
	}

	private void UpdateConnectionState()
	{
		// While the count check is running, nothing happens until it completes, the timer has
		// stopped and the device list is idle. Then a true result sets `pendingRefresh`, and the
		// timer is restarted either way.
		if (changeGate.IsRunning)
		{
			if (!changeGate.IsComplete())
			{
				return;
			}
			if (realTimeTimer.running)
			{
				return;
			}
			if (deviceInfoList.IsRunning)
			{
				return;
			}
			if (changeGate.Value)
			{
				pendingRefresh = true;
			}
			realTimeTimer.Start();
			return;
		}
		// When idle, a stopped timer is restarted. Once `Update` reports expiry, the count check
		// begins, which leads into the branch above on later frames.
		if (!realTimeTimer.running)
		{
			realTimeTimer.Start();
		}
		else if (realTimeTimer.Update())
		{
			changeGate.Start();
		}
	}

	private List<DeviceRecord> EnumerateDevices()
	{
		List<DeviceRecord> list = new List<DeviceRecord>();
		IList<DirectInputDevice> list2 = GetDirectInputDevices();
		int count = list2.Count;
		for (int i = 0; i < count; i++)
		{
			try
			{
				if (list2[i] == null)
				{
					continue;
				}
				DirectInputDevice device = list2[i];
				Guid guid = device.InstanceGuid;
				ControllerSource controllerSource = new ControllerSource(directInput, guid);
				DeviceCapabilities capabilities = controllerSource.Capabilities;
				bool flag = false;
				// A device detected as XInput is skipped here, so every record added by this
				// method has `IsXInputDevice` false.
				if (usePollingFallback)
				{
					flag = DeviceIdentityHelper.IsXInputDevice(capabilities.DevicePath, StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
					if (flag)
					{
						continue;
					}
				}
				// The identity is a SHA-256-derived GUID of the device path, or the instance GUID
				// when the path is empty. It is compared against `cachedInstanceGuid` of existing
				// entries.
				Guid guid2 = ((!string.IsNullOrEmpty(capabilities.DevicePath)) ? MiscTools.CreateGuidHashSHA256(capabilities.DevicePath) : guid);
				bool flag2 = false;
				object obj = syncLock;
				lock (obj)
				{
					if (deviceEntries != null)
					{
						// On a match, the existing entry's source replaces the newly created one,
						// and `flag2` makes the code below skip reconfiguring and reacquiring it.
						for (int j = 0; j < deviceEntries.Count; j++)
						{
							if (deviceEntries[j] != null && deviceEntries[j].cachedInstanceGuid == guid2)
							{
								controllerSource = deviceEntries[j].ButtonReader.Source;
								flag2 = true;
								break;
							}
						}
					}
				}
				JoystickDevice joystick = new JoystickDevice(new JoystickButtonReader(controllerSource, updateLoopSetting), getHardwareJoystickMap);
				joystick.hardwareIdentity = device;
				joystick.ProductId = capabilities.ProductId;
				joystick.HardwareType = (ButtonCode)device.Type;
				DeviceAxisInfo axisInfo = controllerSource.AxisInfo;
				joystick.InstanceName = device.InstanceName;
				joystick.cachedInstanceGuid = guid2;
				joystick.ProductName = StringTools.SanitizeDeviceString(device.ProductName);
				joystick.PidVidGuid = device.ProductGuid;
				joystick.IsXInputDevice = flag;
				// If reading the priority throws, the priority defaults to 0 instead of dropping
				// the device.
				try
				{
					joystick.Priority = capabilities.Priority;
				}
				catch (Exception)
				{
					joystick.Priority = 0;
				}
				joystick.HardwareAxisCount = axisInfo.AxisCount;
				joystick.ButtonCount = axisInfo.ButtonCount;
				joystick.HardwareHatCount = axisInfo.HatCounts;
				// `ApplyProfile` writes the match tag straight into the joystick through the `out`
				// argument.
				ApplyProfile(joystick, capabilities, out joystick.DefinitionMatchTag);
				try
				{
					string value;
					// The capability product name is preferred, with the sanitized enumeration
					// name as fallback. Any failure in this special-device setup is swallowed so
					// the device is still added.
					try
					{
						value = capabilities.ProductName;
					}
					catch
					{
						value = joystick.ProductName;
					}
					if (SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)capabilities.VendorId, (ushort)capabilities.ProductId, value) && SpecialDevices.GetRelativeAxisRanges((ushort)capabilities.VendorId, (ushort)capabilities.ProductId, value, out var min, out var max, out var origin))
					{
						joystick.ButtonReader.QueueNode(min, max, origin, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)capabilities.VendorId, (ushort)capabilities.ProductId, value));
					}
				}
				catch (Exception)
				{
				}
				if (!flag2)
				{
					IList<IDeviceObject> list3 = controllerSource.GetObjects();
					if (list3 != null)
					{
						for (int l = 0; l < list3.Count; l++)
						{
							// Any object flagged as a relative axis widens the whole source's axis
							// range to -65535..65535. Several such objects just set the same range
							// again.
							if ((list3[l].Info.Flags & ObjectFlags.RelativeAxis) != 0)
							{
								controllerSource.Capabilities.AxisRange = new InputRange(-65535, 65535);
							}
						}
					}
					// Only newly created sources get raw calibration and a background,
					// non-exclusive cooperative level on `windowHandle`, and the level is set
					// before `Acquire`.
					controllerSource.Capabilities.CalibrationMode = AxisCalibrationMode.Raw;
					controllerSource.SetCooperativeLevel(windowHandle, CooperativeFlags.Background | CooperativeFlags.NonExclusive);
					controllerSource.Acquire();
				}
				list.Add(new DeviceRecord(joystick, device));
			}
			catch (Exception)
			{
			}
		}
		return list;
	}

	private void LoadDevices()
	{
		// Enumeration builds the records first; `ProcessDeviceRecords` then consumes the complete
		// list.
		ProcessDeviceRecords(EnumerateDevices());
	}
}
