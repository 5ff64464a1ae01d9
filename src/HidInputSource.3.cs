/*
 * Reads game controllers, mice and keyboards through Raw Input and HID devices, and turns them
 * into joystick sources and into mouse and keyboard events for the unified mouse and keyboard
 * objects. In Standard mode the constructor creates a hidden message window, registers device
 * usages to it and builds the first joystick list. RawInputManager events then route HID values to
 * the joystick with the matching device handle, and route mouse and keyboard data to the unified
 * sources. RefreshJoystickList builds a pending list under syncLock, and FinishFrame swaps it into
 * the live list. Update polls the foreground window and, in the editor, keeps mouse and keyboard
 * registrations aimed at the right window.
 */
using Rewired;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;

internal class HidInputSource : IDisposable, IInputSource
{
	private const float DeviceRefreshDelay = 0.25f;

	/// <summary>
	/// Live joystick list. MergeJoystickLists clears and refills this same instance, so
	/// joysticksReadOnly keeps wrapping the current contents.
	/// </summary>
	private List<IJoystickSource> joysticks;

	/// <summary>
	/// Filled by RefreshJoystickList and drained by FinishFrame, both under syncLock, so a rebuild
	/// never changes the live list in the middle of a frame.
	/// </summary>
	private List<IJoystickSource> pendingJoysticks;

	private ReadOnlyCollection<IJoystickSource> joysticksReadOnly;

	private MouseInputSource unifiedMouse;

	private KeyboardInputSource unifiedKeyboard;

	private ConfigVars configVars;

	private Rewired.Config.UpdateLoopSetting updateLoopSetting;

	private readonly bool isEditor;

	private readonly bool handleJoysticks;

	private readonly bool handleMouse;

	private readonly bool handleKeyboard;

	private readonly bool useCustomDrivers;

	private bool mouseRegistered;

	private bool keyboardRegistered;

	/// <summary>
	/// Set by SystemDeviceConnected and SystemDeviceDisconnected when joysticks are handled, and
	/// cleared at the end of every FinishFrame.
	/// </summary>
	private bool devicesChanged;

	/// <summary>
	/// Last device count seen. CreateJoystickList and HasDeviceCountChanged both overwrite it, so a
	/// change is only reported against the most recent reading.
	/// </summary>
	private int lastDeviceCount;

	private readonly RawInputMode mode;

	/// <summary>
	/// Holds up to 100 raw input registration entries, read by FillRawDeviceBuffer. It is only
	/// allocated when mouse or keyboard handling is on in Standard mode, and it stays null
	/// otherwise.
	/// </summary>
	private DeviceStateBuffer registeredDevices;

	/// <summary>
	/// Window that another owner last registered for mouse input. It is used as a fallback when a
	/// registry scan finds no foreign target.
	/// </summary>
	private IntPtr mouseTargetWindow;

	private IntPtr keyboardTargetWindow;

	private ValueWatcher<IntPtr> foregroundWindowWatcher;

	/// <summary>
	/// Every watcher in this array is polled once per Update. At present it holds only the
	/// foreground window watcher.
	/// </summary>
	private ValueWatcher[] valueWatchers;

	private MessageWindow messageWindow;

	/// <summary>
	/// Message dispatcher taken from WindowHook after initialization. WindowProc forwards every
	/// message of the hidden window to it.
	/// </summary>
	private WindowMessageHandler messageHandler;

	/// <summary>
	/// Shared across all instances, and overwritten by each constructor. It is passed by reference
	/// to the native count query in GetCurrentDeviceCount.
	/// </summary>
	private static DirectInputNative.NativeDeviceState deviceState;

	private DirectInputNative.NativeStateBuilder stateBuilder;

	private NativeBuffer stateBuffer;

	private static Rewired.Internal.GUIText debugLog;

	private static UsagePair[] supportedUsages;

	private bool disposed;

	private static Action<IJoystickSource> disposeJoystickAction;

	public static Rewired.Internal.GUIText DebugLog
	{
		get
		{
			// Returns the cached component. Otherwise it reuses a scene object named
			// DebugScreenLog, or creates one anchored lower left at the origin.
			if (debugLog != null)
			{
				return debugLog;
			}
			UnityEngine.GameObject gameObject = UnityEngine.GameObject.Find("DebugScreenLog");
			if (gameObject != null)
			{
				debugLog = gameObject.GetComponent<Rewired.Internal.GUIText>();
			}
			else
			{
				gameObject = new UnityEngine.GameObject("DebugScreenLog");
				gameObject.transform.position = UnityEngine.Vector3.zero;
				debugLog = gameObject.AddComponent<Rewired.Internal.GUIText>();
				debugLog.anchor = UnityEngine.TextAnchor.LowerLeft;
				debugLog.alignment = UnityEngine.TextAlignment.Left;
			}
			return debugLog;
		}
	}

	/// <summary>
	/// Guards joysticks and pendingJoysticks between RefreshJoystickList, FinishFrame and Dispose3.
	/// </summary>
	private readonly object syncLock = new object();

	/// <summary>
	/// -1 means no editor refresh is pending. InitializeRawInput sets it to 1 in the editor, and
	/// UpdateEditorRegistration counts it down so the registration runs on the second Update call.
	/// </summary>
	private int editorRefreshFrames = -1;

	/// <summary>
	/// A single event object is refilled for every mouse message instead of allocating one per
	/// message. The keyboard event below works the same way.
	/// </summary>
	private readonly MouseInputEvent mouseEvent = new MouseInputEvent();

	private readonly KeyboardInputEvent keyboardEvent = new KeyboardInputEvent();

	public HidInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseInputSource unifiedMouse, KeyboardInputSource unifiedKeyboard)
	{
		// Any failure after this point runs Dispose before the exception leaves, so the hook, the
		// window and the registrations made so far are released.
		try
		{
			this.configVars = configVars;
			updateLoopSetting = configVars.updateLoop;
			// Seeded with the current foreground window. OnForegroundWindowChanged fires only when
			// a later poll reads a different handle.
			foregroundWindowWatcher = new ValueWatcher<IntPtr>(NativeMouseApi.GetForegroundWindow(), NativeMouseApi.GetForegroundWindow, true);
			foregroundWindowWatcher.ChangedEvent += OnForegroundWindowChanged;
			string b;
			valueWatchers = new ValueWatcher[1]
			{
				foregroundWindowWatcher
			};
			this.handleJoysticks = handleJoysticks;
			this.useCustomDrivers = useCustomDrivers;
			this.unifiedMouse = unifiedMouse;
			this.unifiedKeyboard = unifiedKeyboard;
			handleMouse = unifiedMouse != null;
			handleKeyboard = unifiedKeyboard != null;
			isEditor = ReInput.isEditor;
			joysticks = new List<IJoystickSource>();
			joysticksReadOnly = new ReadOnlyCollection<IJoystickSource>(joysticks);
			pendingJoysticks = new List<IJoystickSource>();
			// The size field is filled from the marshalled struct size, as the native count query
			// requires. The flags limit the query to attached, present HID devices.
			deviceState = new DirectInputNative.NativeDeviceState
			{
				Size = (uint)Marshal.SizeOf(typeof(DirectInputNative.NativeDeviceState)),
				IncludeAttached = true,
				IncludeHid = true,
				IncludeAll = false,
				IncludePresentOnly = true,
				UserData = IntPtr.Zero
			};
			stateBuilder = DirectInputNative.NativeStateBuilder.Create();
			stateBuffer = new NativeBuffer((int)stateBuilder.Size);
			stateBuffer.Write(stateBuilder.Size, 0);
			// The message window must exist before InitializeRawInput, because every registration
			// targets its handle.
			if (mode == RawInputMode.Standard)
			{
				CreateMessageWindow(new MessageWindow.WndProcDelegate(WindowProc));
				InitializeRawInput();
			}
			if (handleJoysticks)
			{
				try
				{
					PrepareJoysticks();
					// The first list is merged into the empty live list. This sorts the devices
					// and assigns ids 0..n-1 immediately, without waiting for a FinishFrame.
					MergeJoystickLists(ref joysticks, CreateJoystickList(initialization: true));
				}
				catch (Exception ex)
				{
					// The exception's Data entry under key 1 is checked for a sandbox tag only to
					// add a warning. The exception is always rethrown.
					if (ex.Data != null && ex.Data.Contains(1))
					{
						b = (ex.Data[1] as string);
						if (b == "sandbox")
						{
							Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
						}
					}
					throw;
				}
			}
			// Events are hooked only after the joystick list exists, so the first HID value
			// already finds its joystick.
			SubscribeEvents();
			ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
		}
		catch (Exception ex2)
		{
			Dispose();
			throw ex2;
		}
	}

	public void PrepareJoysticks()
	{
	}

	public void FinishFrame()
	{
		// Swaps in the list built by the last RefreshJoystickList. An empty pending list disposes
		// every live joystick, so this must only run after a refresh has filled it.
		if (handleJoysticks)
		{
			lock (syncLock)
			{
				MergeJoystickLists(ref joysticks, pendingJoysticks);
				pendingJoysticks.Clear();
			}
		}
		if (handleKeyboard)
		{
			// Keyboard registration is reasserted every frame in case another window took it over.
			RegisterKeyboardInput();
		}
		devicesChanged = false;
	}

	public bool RefreshJoystickList()
	{
		lock (syncLock)
		{
			// When the native reader reports HID changes still in flight, it waits 250 ms before
			// enumerating so that devices in the middle of a change are not missed.
			if (HasPendingHidChanges())
			{
				Thread.Sleep(250);
			}
			pendingJoysticks = CreateJoystickList(initialization: false);
		}
		return true;
	}

	public bool HasDeviceCountChanged()
	{
		// Example: lastDeviceCount 3 and a reading of 4 returns true and stores 4, so the next
		// call with 4 returns false. A failed query reads as 0 and so counts as a change.
		int num = GetCurrentDeviceCount();
		if (num == lastDeviceCount)
		{
			return false;
		}
		lastDeviceCount = num;
		return true;
	}

	public bool HasPendingHidChanges()
	{
		try
		{
			// Any native failure is treated as no pending change.
			return NativeStateReader.HasPendingHidChanges();
		}
		catch
		{
		}
		return false;
	}

	public event Action InputDevicesChanged;

	public void SystemDeviceDisconnected()
	{
		if (handleJoysticks)
		{
			devicesChanged = true;
		}
	}

	public void SystemDeviceConnected()
	{
		if (handleJoysticks)
		{
			devicesChanged = true;
		}
	}

	public void Update()
	{
		// Polling the watchers here is what raises OnForegroundWindowChanged.
		for (int i = 0; i < valueWatchers.Length; i++)
		{
			valueWatchers[i].Update();
		}
		if (editorRefreshFrames >= 0)
		{
			UpdateEditorRegistration();
		}
		// Outside the editor only the watchers run, because registration follows foreground
		// changes instead.
		if (!isEditor)
		{
			return;
		}
		// While the editor countdown is active, registration is left to UpdateEditorRegistration.
		// On the call that finishes it the counter is already -1, so UpdateDeviceRegistration also
		// runs in that same call.
		if (editorRefreshFrames >= 0)
		{
			return;
		}
		if (handleKeyboard || handleMouse)
		{
			UpdateDeviceRegistration();
		}
	}

	public void UpdateDevices(UpdateLoopType updateLoop)
	{
		if (!handleJoysticks)
		{
			return;
		}
		// The count is taken once, and null entries are skipped. Every entry must implement
		// IHidReportSink for the cast to succeed.
		int count = joysticks.Count;
		for (int i = 0; i < count; i++)
		{
			IHidReportSink joystick = (IHidReportSink)joysticks[i];
			if (joystick == null)
			{
				continue;
			}
			joystick.Update(updateLoop);
		}
	}

	public void UpdateFinished()
	{
		if (!handleJoysticks)
		{
			return;
		}
		int count = joysticks.Count;
		for (int i = 0; i < count; i++)
		{
			IHidReportSink joystick = (IHidReportSink)joysticks[i];
			if (joystick == null)
			{
				continue;
			}
			joystick.UpdateFinished();
		}
	}

	public IList<T> GetJoysticks<T>() where T : class
	{
		// IList<T> is invariant, so this yields the live read-only view only when T is
		// IJoystickSource. Any other T gives null.
		return joysticksReadOnly as IList<T>;
	}

	private List<IJoystickSource> CreateJoystickList(bool initialization)
	{
		// Shared by the second pass, which matches raw device paths against this HID device list.
		DeviceListHolder holder = new DeviceListHolder();
		if (!handleJoysticks)
		{
			return new List<IJoystickSource>();
		}
		RegisterHidDevices();
		List<IJoystickSource> list = new List<IJoystickSource>();
		lastDeviceCount = GetDeviceCount();
		// First pass: Raw Input devices. Each path it claims goes into usedDevicePaths so the
		// second pass does not open the same device again.
		List<RawInputDeviceInfo> rawDevices = RawInputManager.GetDeviceList(initialization) ?? new List<RawInputDeviceInfo>();
		try
		{
			holder.Devices = NativeStateReader.GetHidDeviceInfoList();
		}
		catch (Exception ex)
		{
			holder.Devices = new List<NativeStateReader.HidDeviceInfo>();
			Logger.LogError("Exception getting HID device list.\n" + ex);
		}
		List<string> usedDevicePaths = new List<string>();
		int joystickId = 0;
		for (int i = 0; i < rawDevices.Count; i++)
		{
			IJoystickSource joystick = null;
			try
			{
				RawInputDeviceInfo device = rawDevices[i];
				// Only HID-type entries that really are RawHidDeviceInfo are used, and mice and
				// keyboards are skipped. A failing device is logged and skipped without ending the
				// loop.
				if (rawDevices[i] == null || device.DeviceType != SettingKeys.Hid)
				{
					continue;
				}
				RawHidDeviceInfo hidInfo = device as RawHidDeviceInfo;
				if (hidInfo == null)
				{
					continue;
				}
				joystick = CreateRawInputJoystick(device.DeviceHandle, hidInfo, holder.Devices, usedDevicePaths, joystickId);
				if (joystick == null)
				{
					continue;
				}
				list.Add(joystick);
				// Ids count only successfully created joysticks. Example: devices A, B and C with
				// B rejected give A=0 and C=1.
				joystickId++;
			}
			catch (Exception ex2)
			{
				Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex2.Message);
			}
		}
		// With XInput enabled, the HID-only second pass is skipped entirely.
		if (configVars.useXInput)
		{
			return list;
		}
		// Second pass: HID devices whose path was not claimed by the first pass. The matcher's
		// Index tracks the loop, so the single cached delegate always compares against the current
		// device.
		Predicate<string> match = null;
		ProductNameMatcher matcher = new ProductNameMatcher();
		matcher.Holder = holder;
		for (matcher.Index = 0; matcher.Index < holder.Devices.Count; matcher.Index++)
		{
			IJoystickSource joystick2 = null;
			try
			{
				List<string> paths = usedDevicePaths;
				if (match == null)
				{
					match = matcher.MatchesProductName;
				}
				if (!string.IsNullOrEmpty(paths.Find(match)))
				{
					continue;
				}
				joystick2 = CreateHidJoystick(holder.Devices[matcher.Index], joystickId);
				if (joystick2 == null)
				{
					continue;
				}
				list.Add(joystick2);
				joystickId++;
			}
			catch (Exception ex3)
			{
				Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex3.Message);
			}
		}
		return list;
	}

	private static void MergeJoystickLists(ref List<IJoystickSource> currentList, List<IJoystickSource> newList)
	{
		// Null inputs are treated as empty lists.
		if (currentList == null)
		{
			currentList = new List<IJoystickSource>();
		}
		if (newList == null)
		{
			newList = new List<IJoystickSource>();
		}
		// An empty new list means no devices, so every current joystick is disposed and the list
		// emptied in place.
		if (newList.Count == 0)
		{
			List<IJoystickSource> oldList = currentList;
			if (disposeJoystickAction == null)
			{
				disposeJoystickAction = DisposeJoystick;
			}
			oldList.ForEach(disposeJoystickAction);
			currentList.Clear();
			return;
		}
		int newCount = newList.Count;
		int currentCount = currentList.Count;
		IJoystickSource[] newDevices = newList.ToArray();
		if (newDevices.Length > 0)
		{
			// Sorted by bus, then port (see CompareJoysticks), so joystick ids follow physical
			// location rather than enumeration order.
			Array.Sort(newDevices, CompareJoysticks);
		}
		for (int i = 0; i < currentCount; i++)
		{
			JoystickMatcher matcher = new JoystickMatcher();
			matcher.Joystick = currentList[i];
			if (matcher.Joystick == null)
			{
				continue;
			}
			// Joysticks whose InstanceId is absent from the new list are disposed. Instances
			// reused by CreateJoystickInstance appear in both lists and survive.
			if (Array.Find(newDevices, matcher.MatchesInstance) == null)
			{
				matcher.Joystick.Dispose();
			}
		}
		currentList.Clear();
		for (int j = 0; j < newCount; j++)
		{
			if (newDevices[j] == null)
			{
				continue;
			}
			// The id is the sorted index. Example: A(bus 1, port 2) and B(bus 1, port 3) become
			// ids 0 and 1. A null slot leaves a gap in the ids.
			newDevices[j].SetJoystickId(j);
			currentList.Add(newDevices[j]);
		}
	}

	private List<RawInputDeviceInfo> GetHidDeviceInfos()
	{
		List<RawInputDeviceInfo> list = new List<RawInputDeviceInfo>();
		try
		{
			// A device that fails to convert is skipped, and an enumeration failure returns
			// whatever was gathered so far. Entries carry a zero handle.
			foreach (HidDevice item in NativeStateReader.GetHidDevices())
			{
				try
				{
					list.Add(new RawHidDeviceInfo
					{
						DevicePath = DeviceIdConverter.NormalizeDevicePath(item.DevicePath),
						DeviceType = SettingKeys.Hid,
						DeviceHandle = IntPtr.Zero,
						ProductId = item.Attributes.ProductId,
						VendorId = item.Attributes.VendorId,
						VersionNumber = item.Attributes.VersionNumber,
						UsagePage = (HidUsagePage)item.Capabilities.UsagePage,
						Usage = (HidUsage)item.Capabilities.Usage
					});
				}
				catch
				{
				}
			}
		}
		catch
		{
		}
		return list;
	}

	private IJoystickSource CreateRawInputJoystick(IntPtr deviceHandle, RawHidDeviceInfo rawInfo, IList<NativeStateReader.HidDeviceInfo> hidDevices, List<string> usedDevicePaths, int joystickId)
	{
		ushort usagePage = (ushort)rawInfo.UsagePage;
		ushort usage = (ushort)rawInfo.Usage;
		string devicePath = rawInfo.DevicePath;
		// Only the page and usage pairs in supportedUsages are accepted.
		if (!IsSupportedUsage(usagePage, usage))
		{
			return null;
		}
		string text = DeviceIdConverter.NormalizeDevicePath(devicePath);
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		// The path is claimed before the lookup. It stays claimed if the device cannot be found or
		// the joystick is rejected later, so the HID pass will not retry it.
		usedDevicePaths.Add(text);
		HidDevice device = NativeStateReader.FindDevice(hidDevices, text, StringComparison.OrdinalIgnoreCase);
		if (device == null)
		{
			return null;
		}
		string productName = device.ReadProductName();
		string manufacturer = device.Manufacturer;
		Guid productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
		// HID-only devices give back their claim (the path added last) and are left for the HID
		// pass to create.
		if (HidDeviceFilter.IsHidOnlyDevice(productGuid, productName, manufacturer))
		{
			usedDevicePaths.RemoveAt(usedDevicePaths.Count - 1);
			return null;
		}
		return CreateJoystick(JoystickSourceType.RawInput, device, deviceHandle, usagePage, usage, joystickId);
	}

	private IJoystickSource CreateHidJoystick(NativeStateReader.HidDeviceInfo deviceInfo, int joystickId)
	{
		HidDevice device = NativeStateReader.OpenDevice(deviceInfo);
		if (device == null)
		{
			return null;
		}
		ushort usagePage = (ushort)device.Capabilities.UsagePage;
		ushort usage = (ushort)device.Capabilities.Usage;
		if (!IsSupportedUsage(usagePage, usage))
		{
			return null;
		}
		// The reverse of the Raw Input path: this pass accepts only devices the filter marks as
		// HID-only.
		if (!HidDeviceFilter.IsHidOnlyDevice(MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.Manufacturer))
		{
			return null;
		}
		return CreateJoystick(JoystickSourceType.Hid, device, IntPtr.Zero, usagePage, usage, joystickId);
	}

	private IJoystickSource CreateJoystick(JoystickSourceType sourceType, HidDevice device, IntPtr deviceHandle, ushort usagePage, ushort usage, int joystickId)
	{
		// Example: usage page 12 always needs a custom driver, and page 1 needs one unless the
		// usage counts as a game controller usage.
		bool requiresCustomDriver = usagePage != 1 || !HidUsageHelper.GenericDesktop.IsGameControllerUsage(usage);
		string text = device.ReadProductName();
		string manufacturer = device.Manufacturer;
		Guid productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
		// With XInput on, devices matched by NameMatcher are not created here.
		if (configVars.useXInput)
		{
			bool flag = NameMatcher.MatchesDeviceName(device.DevicePath, text, manufacturer, productGuid);
			if (flag)
			{
				return null;
			}
		}
		IJoystickSource joystick = CreateJoystickInstance(sourceType, deviceHandle, joystickId, device, joysticks, requiresCustomDriver);
		// A joystick without input elements is disposed and null is returned, so only usable
		// devices reach the list.
		if (joystick != null && joystick.HasInputElements)
		{
			return joystick;
		}
		if (joystick != null && !joystick.HasInputElements)
		{
			joystick.Dispose();
		}
		return null;
	}

	private bool IsSupportedUsage(ushort usagePage, ushort usage)
	{
		// Linear scan, and both values must match the same entry. Example: page 1 with usage 5 is
		// accepted, page 1 with usage 6 is not.
		for (int i = 0; i < supportedUsages.Length; i++)
		{
			if (supportedUsages[i].UsagePage == usagePage && supportedUsages[i].Usage == usage)
			{
				return true;
			}
		}
		return false;
	}

	private int GetDeviceCount()
	{
		try
		{
			return NativeStateReader.GetDeviceCount();
		}
		catch
		{
		}
		return 0;
	}

	private int GetCurrentDeviceCount()
	{
		try
		{
			// Uses the shared deviceState and stateBuffer. Any failure reads as zero devices.
			return NativeStateReader.GetDeviceCount(ref deviceState, stateBuffer);
		}
		catch (Exception)
		{
			return 0;
		}
	}

	private IJoystickSource CreateJoystickInstance(JoystickSourceType sourceType, IntPtr deviceHandle, int joystickId, HidDevice device, List<IJoystickSource> currentList, bool requiresCustomDriver)
	{
		// Devices that need a custom driver are dropped outright when custom drivers are off.
		if (requiresCustomDriver && !useCustomDrivers)
		{
			return null;
		}
		try
		{
			if (useCustomDrivers)
			{
				// An existing driver-backed joystick for the same device Identifier is reused with
				// its new id, so its state survives a list rebuild.
				if (currentList != null)
				{
					for (int i = 0; i < currentList.Count; i++)
					{
						HidJoystick hidJoystick = currentList[i] as HidJoystick;
						if (hidJoystick == null || hidJoystick.Driver == null || device.Identifier != hidJoystick.Device.Identifier)
						{
							continue;
						}
						hidJoystick.SetJoystickId(joystickId);
						return hidJoystick;
					}
				}
				int num = HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
				if (num >= 0)
				{
					HidOutputReportHandler hidOutputReportHandler = new HidOutputReportHandler(device.WriteReport);
					// The connection type comes from device.IsBluetooth. Report lengths come from
					// the device capabilities, and writes go through both the device and the
					// output report handler.
					HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(num, new HIDDeviceDriver.InitArgs(updateLoopSetting, device.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.USB, 65535, -65535, -1, 4500, (int)device.Capabilities.InputReportByteLength, (int)device.Capabilities.OutputReportByteLength, device.WriteReport, hidOutputReportHandler.WriteReport));
					if (driver != null)
					{
						HidJoystick hidJoystick2 = new HidJoystick(joystickId, sourceType, deviceHandle, device, driver, hidOutputReportHandler);
						return hidJoystick2;
					}
				}
				// A device that needs a custom driver but has no matching driver id, or whose
				// driver came back null, gets no joystick.
				if (requiresCustomDriver)
				{
					return null;
				}
			}
		}
		catch
		{
			// After an exception the generic path below still runs, even for devices that need a
			// custom driver.
			Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
		}
		try
		{
			if (currentList != null)
			{
				for (int j = 0; j < currentList.Count; j++)
				{
					// Reuses an existing generic joystick with the same device Identifier,
					// otherwise builds a new one. A failure here returns null.
					HidJoystick2 existing = currentList[j] as HidJoystick2;
					if (existing == null || device.Identifier != existing.Device.Identifier)
					{
						continue;
					}
					existing.SetJoystickId(joystickId);
					return existing;
				}
			}
			HidJoystick2 hidJoystick3 = new HidJoystick2(joystickId, sourceType, deviceHandle, device);
			return hidJoystick3;
		}
		catch
		{
		}
		return null;
	}

	private IJoystickSource FindJoystick(JoystickSourceType sourceType, IntPtr deviceHandle)
	{
		if (joysticks == null)
		{
			return null;
		}
		// Linear match on source type and native handle, used by the Raw Input value callbacks.
		for (int i = 0; i < joysticks.Count; i++)
		{
			IJoystickSource joystick = joysticks[i];
			if (joystick.JoystickSourceType != sourceType)
			{
				continue;
			}
			if (joystick.JoystickSourceHandle == deviceHandle)
			{
				return joystick;
			}
		}
		return null;
	}

	private static int CompareJoysticks(IJoystickSource first, IJoystickSource second)
	{
		// If neither side has location info, this returns 0. Such devices are only grouped
		// at the end, and their relative order is not fixed.
		if (!((IHidReportSink)first).Device.HasLocationInfo)
		{
			return ((IHidReportSink)second).Device.HasLocationInfo ? 1 : 0;
		}
		if (!((IHidReportSink)second).Device.HasLocationInfo)
		{
			return -1;
		}
		// Bus is compared first and port breaks ties. Example: bus 1 port 3 against bus 1 port 2
		// returns 1, so the port 2 device sorts first.
		int firstBus = ((IHidReportSink)first).Device.LocationBus;
		int secondBus = ((IHidReportSink)second).Device.LocationBus;
		if (firstBus < secondBus)
		{
			return -1;
		}
		if (firstBus > secondBus)
		{
			return 1;
		}
		int firstPort = ((IHidReportSink)first).Device.LocationPort;
		int secondPort = ((IHidReportSink)second).Device.LocationPort;
		if (firstPort < secondPort)
		{
			return -1;
		}
		if (firstPort > secondPort)
		{
			return 1;
		}
		return 0;
	}

	private void RegisterHidDevices()
	{
		MouseRegistrar registrar = new MouseRegistrar
		{
			Owner = this
		};
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		// MouseRegistrar registers its four game controller usages to the hidden window. A failure
		// is only logged.
		registrar.Failed = false;
		InvokeAction(registrar.RegisterMouse, true);
		if (registrar.Failed)
		{
			Logger.LogError("Failed to register HID devices.", true);
		}
	}

	private void UnregisterHidDevices()
	{
		HidUnregistrar unregistrar = new HidUnregistrar();
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		unregistrar.Failed = false;
		InvokeAction(unregistrar.UnregisterHidDevices, true);
		if (unregistrar.Failed)
		{
			Logger.LogError("Failed to unregister HID devices.", true);
		}
	}

	private void UpdateDeviceRegistration()
	{
		// When no allowed editor window has focus, mouse and keyboard are released and their
		// states reset.
		if (!ReInput.isAllowedEditorWindowFocused)
		{
			if (mouseRegistered)
			{
				DisableMouse();
			}
			if (keyboardRegistered)
			{
				DisableKeyboard();
			}
			return;
		}
		if (mode != RawInputMode.Standard)
		{
			if (handleMouse && !mouseRegistered)
			{
				RegisterMouseInput();
			}
			if (handleKeyboard && !keyboardRegistered)
			{
				RegisterKeyboardInput();
			}
			return;
		}
		uint count;
		// Reads the current raw input registrations so that registrations held by other windows
		// can be detected.
		FillRawDeviceBuffer(registeredDevices, out count);
		if (handleMouse)
		{
			IntPtr mouseTarget;
			bool mouseTargetMissing = !FindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
			// Registers when not yet registered, or when another window now holds a mouse
			// registration. A zero target falls back to the window remembered earlier.
			if (!mouseRegistered || !mouseTargetMissing)
			{
				if (mouseTarget == IntPtr.Zero)
				{
					mouseTarget = mouseTargetWindow;
				}
				RegisterMouse(mouseTarget);
			}
		}
		if (handleKeyboard)
		{
			IntPtr keyboardTarget;
			bool keyboardTargetMissing = !FindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
			if (!keyboardRegistered || !keyboardTargetMissing)
			{
				if (keyboardTarget == IntPtr.Zero)
				{
					keyboardTarget = keyboardTargetWindow;
				}
				RegisterKeyboard(keyboardTarget);
			}
		}
	}

	private void CheckMouseRegistration()
	{
		if (mode != RawInputMode.Standard)
		{
			if (handleMouse && !mouseRegistered)
			{
				RegisterMouseInput();
			}
			return;
		}
		uint count;
		FillRawDeviceBuffer(registeredDevices, out count);
		IntPtr target;
		// Acts only when another window holds the mouse registration. The state is reset first so
		// held buttons are not carried into the new registration.
		if (!handleMouse || !FindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out target))
		{
			return;
		}
		if (mouseRegistered)
		{
			mouseRegistered = false;
			unifiedMouse.ResetStates(false);
		}
		RegisterMouseForForeground();
	}

	private void DisableMouse()
	{
		if (mode == RawInputMode.Standard)
		{
			// The hook is disabled before registration changes so it stops receiving mouse
			// messages.
			WindowHook.SetEnabled(false);
			UnregisterMouseInput();
		}
		mouseRegistered = false;
		unifiedMouse.ResetStates(false);
	}

	private void UnregisterMouseInput()
	{
		if (!handleMouse)
		{
			return;
		}
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		IntPtr target;
		// In the editor the remembered target window is refreshed from the current registrations.
		// Otherwise the foreground window is used.
		if (isEditor)
		{
			uint count;
			FillRawDeviceBuffer(registeredDevices, out count);
			IntPtr foundTarget;
			if (FindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out foundTarget))
			{
				mouseTargetWindow = foundTarget;
			}
			target = mouseTargetWindow;
		}
		else
		{
			target = NativeMouseApi.GetForegroundWindow();
		}
		if (target != IntPtr.Zero)
		{
			bool failed = false;
			try
			{
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, target);
			}
			catch
			{
				failed = true;
			}
			if (failed)
			{
				Logger.LogError("Failed to unregister mouse.", true);
			}
			return;
		}
		// The MouseUnregistrar path runs only when no target window was found and the mouse is
		// currently registered.
		if (!mouseRegistered)
		{
			return;
		}
		MouseUnregistrar unregistrar = new MouseUnregistrar();
		unregistrar.Failed = false;
		InvokeAction(unregistrar.UnregisterMouse, true);
		if (unregistrar.Failed)
		{
			Logger.LogError("Failed to unregister mouse.", true);
		}
	}

	private void RegisterMouse(IntPtr target)
	{
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		// Always registers mouse input to the hidden window. Only a real foreign window is
		// remembered and hooked.
		RegisterMouseInput();
		if (target == IntPtr.Zero || target == messageWindow.WindowHandle)
		{
			return;
		}
		mouseTargetWindow = target;
		WindowHook.Attach(mouseTargetWindow, true);
	}

	private void RegisterMouseForForeground()
	{
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		RegisterMouseInput();
		// Hooks whichever window the watcher last saw in the foreground.
		WindowHook.Attach(foregroundWindowWatcher.value, true);
	}

	private void RegisterMouseInput()
	{
		if (mode == RawInputMode.Standard)
		{
			// The registration runs through a helper object because InvokeAction takes a plain
			// Action and needs the Failed flag back. On failure the state is reset and the mouse
			// marked unregistered.
			MouseRegistrationTask task = new MouseRegistrationTask
			{
				Owner = this,
				Failed = false
			};
			InvokeAction(task.RegisterMouseHandle, true);
			if (task.Failed)
			{
				Logger.LogError("Failed to register mouse.", true);
				mouseRegistered = false;
				unifiedMouse.ResetStates(false);
				return;
			}
		}
		// States are reset to registered only on the transition, so repeated calls keep current
		// input.
		if (!mouseRegistered)
		{
			mouseRegistered = true;
			unifiedMouse.ResetStates(true);
		}
	}

	public static bool FillRawDeviceBuffer(DeviceStateBuffer target, out uint count)
	{
		// count is 0 when target is null. Otherwise it is whatever the native query returns for at
		// most MaxDevices entries.
		count = 0u;
		if (target == null)
		{
			return false;
		}
		uint num = (uint)target.MaxDevices;
		count = NativeMouseApi.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)target, ref num, (uint)target.StructSize);
		return count != 0;
	}

	private bool FindRegisteredTarget(ControllerType type, DeviceStateBuffer buffer, uint count, out IntPtr target)
	{
		target = IntPtr.Zero;
		if (buffer == null)
		{
			return false;
		}
		// Entries are read at i * StructSize. Entries with no target, or targeting this object's
		// own message window, are skipped, so a match always names a foreign window.
		for (int i = 0; i < count; i++)
		{
			IntPtr pointer = buffer.GetPointer(i * buffer.StructSize);
			RawInputDeviceEntry entry = RawInputDeviceEntry.FromPointer(pointer);
			if (entry.Target == IntPtr.Zero || entry.Target == messageWindow.WindowHandle)
			{
				continue;
			}
			switch (type)
			{
				case ControllerType.Keyboard:
					// Page 1 usage 6 is checked for keyboards and page 1 usage 2 for mice. The
					// first matching entry wins.
					if (entry.UsagePage == 1 && entry.Usage == 6)
					{
						target = entry.Target;
						return true;
					}
					break;
				case ControllerType.Mouse:
					if (entry.UsagePage == 1 && entry.Usage == 2)
					{
						target = entry.Target;
						return true;
					}
					break;
			}
		}
		return false;
	}

	private IntPtr FindMouseTargetDebug()
	{
		DeviceStateBuffer buffer = null;
		try
		{
			// Uses its own temporary 100-entry buffer, which the finally block disposes whether or
			// not the scan succeeds.
			buffer = new DeviceStateBuffer(RawInputDeviceEntry.Size, 100);
			uint maxDevices = (uint)buffer.MaxDevices;
			uint count = NativeMouseApi.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref maxDevices, (uint)buffer.StructSize);
			if (count == 0)
			{
				return IntPtr.Zero;
			}
			for (int i = 0; i < count; i++)
			{
				IntPtr pointer = buffer.GetPointer(i * buffer.StructSize);
				RawInputDeviceEntry entry = RawInputDeviceEntry.FromPointer(pointer);
				Logger.Log("RI DEVICE " + i);
				Logger.Log("usage = " + entry.Usage);
				Logger.Log("usagePage = " + entry.UsagePage);
				Logger.Log("flags = " + entry.Flags);
				Logger.Log("target = " + entry.Target);
				// Logs every entry up to the first mouse registration that targets a foreign
				// window, and returns that target.
				if (entry.UsagePage == 1 && entry.Usage == 2 && entry.Target != IntPtr.Zero && entry.Target != messageWindow.WindowHandle)
				{
					return entry.Target;
				}
			}
			return IntPtr.Zero;
		}
		catch
		{
			return IntPtr.Zero;
		}
		finally
		{
			if (buffer != null)
			{
				buffer.Dispose();
			}
		}
	}

	private void RegisterKeyboard(IntPtr handle)
	{
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		RegisterKeyboardInput();
		// Only a real foreign window is remembered as the keyboard target.
		if (handle == IntPtr.Zero || handle == messageWindow.WindowHandle)
		{
			return;
		}
		keyboardTargetWindow = handle;
	}

	private void ReregisterKeyboard()
	{
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		RegisterKeyboardInput();
	}

	private void RegisterKeyboardInput()
	{
		if (mode == RawInputMode.Standard)
		{
			// Mirrors RegisterMouseInput. A failure resets keyboard state and clears the flag, and
			// success resets state only on the transition to registered.
			KeyboardRegistrar registrar = new KeyboardRegistrar();
			registrar.Owner = this;
			registrar.Failed = false;
			InvokeAction(registrar.RegisterKeyboardDevice, true);
			if (registrar.Failed)
			{
				Logger.LogError("Failed to register keyboard.", true);
				keyboardRegistered = false;
				unifiedKeyboard.ResetStates(false);
				return;
			}
		}
		if (!keyboardRegistered)
		{
			keyboardRegistered = true;
			unifiedKeyboard.ResetStates(true);
		}
	}

	private void DisableKeyboard()
	{
		if (mode == RawInputMode.Standard)
		{
			UnregisterKeyboardInput();
		}
		keyboardRegistered = false;
		unifiedKeyboard.ResetStates(false);
	}

	private void UnregisterKeyboardInput()
	{
		if (!handleKeyboard)
		{
			return;
		}
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		IntPtr target;
		// The target window is chosen the same way as for the mouse: registry scan in the editor,
		// foreground window otherwise.
		if (isEditor)
		{
			uint count;
			FillRawDeviceBuffer(registeredDevices, out count);
			IntPtr foundTarget;
			if (FindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out foundTarget))
			{
				keyboardTargetWindow = foundTarget;
			}
			target = keyboardTargetWindow;
		}
		else
		{
			target = NativeMouseApi.GetForegroundWindow();
		}
		if (target != IntPtr.Zero)
		{
			bool flag = false;
			try
			{
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, target);
			}
			catch
			{
				flag = true;
			}
			if (flag)
			{
				Logger.LogError("Failed to unregister keyboard.", true);
			}
			return;
		}
		// The KeyboardUnregistrar path runs only when no target window was found and the keyboard
		// is registered.
		if (keyboardRegistered)
		{
			KeyboardUnregistrar unregistrar = new KeyboardUnregistrar();
			unregistrar.Failed = false;
			InvokeAction(unregistrar.UnregisterKeyboardDevice, true);
			if (unregistrar.Failed)
			{
				Logger.LogError("Failed to unregister keyboard.", true);
			}
		}
	}

	private void UnregisterAll()
	{
		// In non-Standard mode there are no native registrations, so only the mouse state is
		// reset.
		if (mode != RawInputMode.Standard)
		{
			if (handleMouse)
			{
				DisableMouse();
			}
			return;
		}
		// Releases the mouse, then the HID usages, then the keyboard.
		if (handleMouse)
		{
			DisableMouse();
		}
		UnregisterHidDevices();
		if (handleKeyboard)
		{
			DisableKeyboard();
		}
	}

	private void SubscribeEvents()
	{
		// The handle flags are readonly, so UnsubscribeEvents removes exactly the handlers added
		// here.
		if (handleJoysticks)
		{
			RawInputManager.HidValueReceived += OnHidValue;
		}
		if (handleMouse)
		{
			RawInputManager.MouseDataReceived += OnMouseData;
		}
		if (handleKeyboard)
		{
			RawInputManager.KeyboardDataReceived += OnKeyboardData;
		}
	}

	private void UnsubscribeEvents()
	{
		if (handleJoysticks)
		{
			RawInputManager.HidValueReceived -= OnHidValue;
		}
		if (handleMouse)
		{
			RawInputManager.MouseDataReceived -= OnMouseData;
		}
		if (handleKeyboard)
		{
			RawInputManager.KeyboardDataReceived -= OnKeyboardData;
		}
	}

	private void CreateMessageWindow(MessageWindow.WndProcDelegate inputCallback)
	{
		MessageWindowSetup setup = new MessageWindowSetup();
		setup.inputCallback = inputCallback;
		setup.Owner = this;
		setup.Failed = false;
		InvokeAction(setup.CreateWindow, true);
		// Failure here throws, which makes the constructor dispose and rethrow.
		if (setup.Failed)
		{
			throw new Exception("Error creating message window.");
		}
	}

	private static MessageWindow NewMessageWindow(MessageWindow.WndProcDelegate inputCallback)
	{
		MessageWindow window = new MessageWindow("RewiredMesssageWindow", true, inputCallback);
		// A window with a zero handle is disposed at once, and null is returned.
		if (window.WindowHandle == IntPtr.Zero)
		{
			window.Dispose();
			return null;
		}
		return window;
	}

	private void InitializeRawInput()
	{
		if (mode != RawInputMode.Standard)
		{
			return;
		}
		// The hook is initialized before any registration, because RegisterMouse attaches it.
		WindowHook.Initialize();
		if (handleJoysticks)
		{
			RegisterHidDevices();
		}
		if (handleMouse || handleKeyboard)
		{
			registeredDevices = new DeviceStateBuffer(RawInputDeviceEntry.Size, 100);
			// In the editor, mouse and keyboard registration is deferred by the countdown. Outside
			// it, both are registered to the foreground window now.
			if (isEditor)
			{
				editorRefreshFrames = 1;
			}
			else
			{
				if (handleMouse)
				{
					RegisterMouseForForeground();
				}
				if (handleKeyboard)
				{
					ReregisterKeyboard();
				}
			}
		}
		messageHandler = WindowHook.GetMessageHandler();
	}

	private void UpdateEditorRegistration()
	{
		if (!isEditor || mode != RawInputMode.Standard)
		{
			return;
		}
		// Example: starting at 1, the first call drops it to 0 and returns, and the second call
		// registers and sets -1.
		if (editorRefreshFrames > 0)
		{
			editorRefreshFrames--;
			return;
		}
		uint count;
		FillRawDeviceBuffer(registeredDevices, out count);
		if (handleMouse)
		{
			IntPtr mouseTarget;
			// The result is ignored. With no foreign target, RegisterMouse just registers to the
			// hidden window.
			FindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
			RegisterMouse(mouseTarget);
		}
		if (handleKeyboard)
		{
			IntPtr keyboardTarget;
			FindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
			RegisterKeyboard(keyboardTarget);
		}
		editorRefreshFrames = -1;
	}

	private void OnFullScreenChanged(bool isFullScreen)
	{
		if (handleMouse)
		{
			RegisterMouseForForeground();
		}
		if (handleKeyboard)
		{
			RegisterKeyboardInput();
		}
	}

	private void OnForegroundWindowChanged(IntPtr window)
	{
		// The editor handles focus through UpdateDeviceRegistration instead.
		if (isEditor)
		{
			return;
		}
		if (handleMouse)
		{
			RegisterMouseForForeground();
		}
		if (handleKeyboard)
		{
			ReregisterKeyboard();
		}
	}

	private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
	{
		// Once disposed, messages are ignored. Every message returns zero.
		if (disposed)
		{
			return IntPtr.Zero;
		}
		if (messageHandler != null)
		{
			messageHandler(hWnd, msg, wParam, lParam);
		}
		return IntPtr.Zero;
	}

	private void InvokeAction(Action action, bool force)
	{
		// Runs the action at once on the calling thread.
		if (action != null)
		{
			action();
		}
	}

	private void OnHidValue(HidInputValue value)
	{
		try
		{
			// Values are routed by device handle only to Raw Input joysticks, with a zero
			// timestamp. Errors are swallowed so they do not escape into the event source.
			IJoystickSource joystick = FindJoystick(JoystickSourceType.RawInput, value.DeviceHandle);
			if (joystick != null)
			{
				joystick.UpdateValue(value.NativeValueHandle, value.ItemValue, value.ReportOffset, value.ReportSize, 0f);
			}
		}
		catch
		{
		}
	}

	private void OnHidValueState(HidValueState state)
	{
		try
		{
			// Same routing as OnHidValue, but it passes the state's own timestamp through.
			IJoystickSource joystick = FindJoystick(JoystickSourceType.RawInput, state.DeviceHandle);
			if (joystick != null)
			{
				joystick.UpdateValue(state.NativeValueHandle, state.ItemValue, state.ReportOffset, state.ReportSize, state.Timestamp);
			}
		}
		catch
		{
		}
	}

	private void OnMouseData(RawMouseData data)
	{
		mouseEvent.ReadFrom(ref data);
		ForwardMouseEvent(mouseEvent);
	}

	private void ForwardMouseEvent(MouseInputEvent inputEvent)
	{
		try
		{
			// Exceptions from the unified mouse are swallowed so one bad event does not break the
			// input callback.
			unifiedMouse.PushInputEvent(inputEvent);
		}
		catch (Exception)
		{
		}
	}

	private void OnKeyboardData(RawKeyboardData data)
	{
		keyboardEvent.ReadFrom(ref data);
		ForwardKeyboardEvent(keyboardEvent);
	}

	private void ForwardKeyboardEvent(KeyboardInputEvent inputEvent)
	{
		try
		{
			unifiedKeyboard.PushInputEvent(inputEvent);
		}
		catch
		{
		}
	}

	public void Dispose()
	{
		Dispose3(true);
		GC.SuppressFinalize(this);
	}

	~HidInputSource()
	{
		Dispose3(false);
	}

	protected virtual void Dispose3(bool disposing)
	{
		// Repeated calls do nothing. The flag is set only at the end.
		if (disposed)
		{
			return;
		}
		UnsubscribeEvents();
		ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
		lock (syncLock)
		{
			// Joysticks are unacquired and disposed only on an explicit Dispose. The finalizer
			// path skips them but still releases registrations, the window, the unified sources
			// and the hook.
			if (disposing && joysticks != null)
			{
				for (int i = 0; i < joysticks.Count; i++)
				{
					if (joysticks[i] == null)
					{
						continue;
					}
					((IHidReportSink)joysticks[i]).Unacquire();
					joysticks[i].Dispose();
				}
			}
			UnregisterAll();
			if (messageWindow != null)
			{
				messageWindow.Dispose();
				messageWindow = null;
			}
			if (handleMouse && unifiedMouse != null)
			{
				unifiedMouse.Dispose();
			}
			if (handleKeyboard && unifiedKeyboard != null)
			{
				unifiedKeyboard.Dispose();
			}
			WindowHook.Shutdown();
		}
		// Released outside the lock, after UnregisterAll has finished reading it.
		if (registeredDevices != null)
		{
			registeredDevices.Dispose();
		}
		disposed = true;
	}

	private static void DisposeJoystick(IJoystickSource joystick)
	{
		joystick.Dispose();
	}

	static HidInputSource()
	{
		// Page and usage pairs accepted by IsSupportedUsage: three on page 1 and one on page 12.
		UsagePair[] usages = new UsagePair[4];
		usages[0] = new UsagePair(1, 4);
		usages[1] = new UsagePair(1, 5);
		usages[2] = new UsagePair(1, 8);
		usages[3] = new UsagePair(12, 1);
		supportedUsages = usages;
	}

	private class UsagePair
	{
		public ushort UsagePage;

		public ushort Usage;

		public UsagePair(ushort usagePage, ushort usage)
		{
			UsagePage = usagePage;
			Usage = usage;
		}
	}

	private sealed class DeviceListHolder
	{
		public IList<NativeStateReader.HidDeviceInfo> Devices;
	}

	private sealed class ProductNameMatcher
	{
		public DeviceListHolder Holder;

		public int Index;

		/// <summary>
		/// Compares a claimed path against the current device's path, ignoring case.
		/// </summary>
		public bool MatchesProductName(string devicePath)
		{
			return devicePath.Equals(Holder.Devices[Index].DevicePath, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class JoystickMatcher
	{
		public IJoystickSource Joystick;

		public bool MatchesInstance(IJoystickSource candidate)
		{
			// Joysticks are matched by InstanceId. Both sides must implement IHidReportSink.
			return ((IHidReportSink)candidate).InstanceId == ((IHidReportSink)Joystick).InstanceId;
		}
	}

	private sealed class MouseRegistrar
	{
		public bool Failed;

		public HidInputSource Owner;

		public void RegisterMouse()
		{
			try
			{
				// Registers four usages to the hidden window as input sinks. A failure in any of
				// them sets Failed, and the registrations made before it stay in place.
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, RawInputDeviceFlags.InputSink, Owner.messageWindow.WindowHandle);
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.GamePad, RawInputDeviceFlags.InputSink, Owner.messageWindow.WindowHandle);
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, RawInputDeviceFlags.InputSink, Owner.messageWindow.WindowHandle);
				RawInputManager.RegisterDevice(HidUsagePage.Consumer, HidUsage.Pointer, RawInputDeviceFlags.InputSink, Owner.messageWindow.WindowHandle);
			}
			catch
			{
				Failed = true;
			}
		}
	}

	private sealed class HidUnregistrar
	{
		public bool Failed;

		public void UnregisterHidDevices()
		{
			try
			{
				// Removes the same four usages that MouseRegistrar registers.
				RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
				RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.GamePad);
				RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
				RawInputManager.UnregisterDevice(HidUsagePage.Consumer, HidUsage.Pointer);
			}
			catch
			{
				Failed = true;
			}
		}
	}

	private sealed class MouseUnregistrar
	{
		public bool Failed;

		public void UnregisterMouse()
		{
			try
			{
				RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
			}
			catch
			{
				Failed = true;
			}
		}
	}

	private sealed class MouseRegistrationTask
	{
		public bool Failed;

		public HidInputSource Owner;

		public void RegisterMouseHandle()
		{
			try
			{
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, Owner.messageWindow.WindowHandle);
			}
			catch
			{
				Failed = true;
			}
		}
	}

	private sealed class KeyboardRegistrar
	{
		public bool Failed;

		public HidInputSource Owner;

		public void RegisterKeyboardDevice()
		{
			try
			{
				RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, Owner.messageWindow.WindowHandle);
			}
			catch
			{
				Failed = true;
			}
		}
	}

	private sealed class KeyboardUnregistrar
	{
		public bool Failed;

		public void UnregisterKeyboardDevice()
		{
			try
			{
				RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
			}
			catch
			{
				Failed = true;
			}
		}
	}

	private sealed class MessageWindowSetup
	{
		public bool Failed;

		public HidInputSource Owner;

		public MessageWindow.WndProcDelegate inputCallback;

		public void CreateWindow()
		{
			try
			{
				// A null window is turned into a thrown exception so the catch below sets Failed.
				Owner.messageWindow = NewMessageWindow(inputCallback);
				if (Owner.messageWindow == null)
				{
					throw new Exception();
				}
			}
			catch
			{
				Failed = true;
			}
		}
	}
}
