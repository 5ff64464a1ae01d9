/*
 * Feeds joystick, mouse and keyboard input from Windows Raw Input into Rewired's unified sources,
 * with a hidden message window as the registration target. The constructor creates that window,
 * registers the device usages and builds the first joystick list. Later device changes take two
 * steps: RefreshDeviceList builds a pending list, and ApplyPendingChanges merges it into the live
 * list under the shared dispose lock. Each Update polls the active-window watcher and checks which
 * window holds the mouse and keyboard registrations, claiming or returning them as focus moves,
 * with a separate path for the editor. The nested HidDevice wraps a raw-input handle to expose HID
 * capabilities and attributes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal partial class RawInputJoystickSource : IDisposable, IInputSource {

    private const float LifecycleFunctionCooldown = 0.25f;
    /// <summary>
    /// Minimum time in seconds between two UpdateRegistration passes, measured against
    /// ReInput.realTime. For example, after a pass at 10.0 the next one runs at 11.0 or later.
    /// </summary>
    private const float WmDeviceChangedFunctionCooldown = 1.0f;

    /// <summary>
    /// One HID usage page and usage pair that IsSupportedUsage accepts. A device must match both
    /// numbers exactly.
    /// </summary>
    private class RawInputUsageFilter {
        public ushort UsagePage;
        public ushort Usage;
        public RawInputUsageFilter(ushort usagePage, ushort usage) {
            this.UsagePage = usagePage;
            this.Usage = usage;
        }
    }

    /// <summary>
    /// Whitelist checked by IsSupportedUsage for raw-input devices and for HID-list candidates. Any
    /// page and usage pair not listed here is ignored before a joystick object is built.
    /// </summary>
    private static readonly RawInputUsageFilter[] supportedUsages = new RawInputUsageFilter[] {
        new RawInputUsageFilter(1, 4), // joystick
        new RawInputUsageFilter(1, 5), // gamepad
        new RawInputUsageFilter(1, 8), // multi-axis controller
        new RawInputUsageFilter(12, 1),
    };

    /// <summary>
    /// Live joystick list handed out through GetJoysticks. UpdateDeviceLists rebuilds it in place,
    /// so the read-only wrapper below stays valid and always shows the current contents.
    /// </summary>
    private List<IJoystickState> _joysticks;
    /// <summary>
    /// Filled by RefreshDeviceList and merged into _joysticks by ApplyPendingChanges. Both methods
    /// hold disposeLockObject while they touch it.
    /// </summary>
    private List<IJoystickState> _pendingJoysticks;
    private ReadOnlyCollection<IJoystickState> _joysticksReadOnly;

    private MouseSource _unifiedMouse;
    private KeyboardSource _unifiedKeyboard;
    private ConfigVars configVars;
    private UpdateLoopSetting updateLoopSetting;

    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    private readonly bool handleMouse;
    private readonly bool handleKeyboard;
    private readonly bool useCustomDrivers;

    private bool mouseRegistered;
    private bool keyboardRegistered;
    private bool deviceListChanged;
    private bool fullScreenChanged;
    /// <summary>
    /// Device count seen at the last check. CreateJoysticks refreshes it with GetDeviceCount, while
    /// HasDeviceListChanged compares against GetDeviceCountFromDescriptor.
    /// </summary>
    private int lastDeviceCount;

    /// <summary>
    /// Every registration and window step is guarded by a check that this equals
    /// StartupState.Normal. In any other state, mouse and keyboard only toggle their enabled flags.
    /// </summary>
    private readonly StartupState _startupState;
    /// <summary>
    /// Receives the process's registered raw-input devices so TryGetRegisteredTarget can see which
    /// window owns the mouse or keyboard. It is created only when mouse or keyboard handling is on.
    /// </summary>
    private RawBuffer _rawInputDeviceBuffer;
    /// <summary>
    /// Last foreign window seen as the mouse target. It is used as a fallback when no other
    /// registration is present, and as the window to give the mouse back to in the editor.
    /// </summary>
    private IntPtr mouseTargetWindow;
    private IntPtr keyboardTargetWindow;
    /// <summary>
    /// Polled in Update. A change in the active window handle raises _OnActiveWindowChanged.
    /// </summary>
    private ValueWatcher<IntPtr> _activeWindowWatcher;
    private ValueWatcher[] _watchers;
    private double lastRegistrationCheckTime;
    private HiddenWindow _messageWindow;
    private WindowMessageHandler _messageHandler;

    /// <summary>
    /// Static, so every instance shares it and each constructor overwrites it. It is passed by ref
    /// to DeviceFactory.GetDeviceCount.
    /// </summary>
    private static NativeDeviceDescriptor _deviceDescriptor;
    private NativeDeviceSizeInfo _deviceSizeInfo;
    /// <summary>
    /// Native buffer sized from _deviceSizeInfo. Its first field is set to that size at
    /// construction, before any count query uses it.
    /// </summary>
    private NativeBuffer _deviceInfoBuffer;

    private static GUIText _debugLog;

    private bool _isDisposed;

    private readonly object disposeLockObject = new object();
    /// <summary>
    /// Editor startup countdown. -1 means idle, and any value of 0 or more makes Update run
    /// UpdateEditorStartup and suppresses editor registration until the countdown ends.
    /// </summary>
    private int currentSkippedFixedUpdates = -1;

    /// <summary>
    /// Reused for every mouse message, so each event overwrites the previous state instead of
    /// allocating a new one.
    /// </summary>
    private readonly RawDeviceEvent _windowsMouseState = new RawDeviceEvent();
    private readonly KeyboardEventQueue _windowsKeyboardState = new KeyboardEventQueue();

    /// <summary>
    /// Lazily finds or creates a scene object named DebugScreenLog with a GUIText, then caches it
    /// in a static field for all later calls.
    /// </summary>
    public static GUIText DebugLog {
        get {
            if (_debugLog != null) return _debugLog;

            // An existing object from an earlier run or another instance is reused before a new
            // one is created.
            UnityEngine.GameObject gameObject = UnityEngine.GameObject.Find("DebugScreenLog");
            if (gameObject != null) {
                _debugLog = gameObject.GetComponent<GUIText>();
                return _debugLog;
            }

            gameObject = new UnityEngine.GameObject("DebugScreenLog");
            gameObject.transform.position = UnityEngine.Vector3.zero;
            _debugLog = gameObject.AddComponent<GUIText>();
            _debugLog.anchor = UnityEngine.TextAnchor.LowerLeft;
            _debugLog.alignment = UnityEngine.TextAlignment.Left;
            // Shifts the text 1200 pixels to the right of the lower-left anchor.
            _debugLog.pixelOffset = new UnityEngine.Vector2(1200f, 0f);
            return _debugLog;
        }
    }

    /// <summary>
    /// Any failure in here, including a failed message window or joystick enumeration, disposes the
    /// partly built instance and rethrows. The caller never receives a half-initialised source.
    /// </summary>
    public RawInputJoystickSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseSource unifiedMouse, KeyboardSource unifiedKeyboard) {
        try {
            this.configVars = configVars;
            this.updateLoopSetting = configVars.updateLoop;
            // Seeds the watcher with the current active window. Later Update calls compare against
            // this value to detect focus changes.
            _activeWindowWatcher = new ValueWatcher<IntPtr>(WindowLongAccess.GetActiveWindowHandle(), WindowLongAccess.GetActiveWindowHandle, true);
            _activeWindowWatcher.ChangedEvent += _OnActiveWindowChanged;
            _watchers = new ValueWatcher[] { _activeWindowWatcher };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this._unifiedMouse = unifiedMouse;
            this._unifiedKeyboard = unifiedKeyboard;
            // Mouse and keyboard handling are switched on just by passing non-null unified
            // sources. The flags are readonly, so they stay fixed for the lifetime of the object.
            this.handleMouse = unifiedMouse != null;
            this.handleKeyboard = unifiedKeyboard != null;
            this.isEditor = ReInput.isEditor;

            _joysticks = new List<IJoystickState>();
            // The wrapper is a view over _joysticks, not a copy. UpdateDeviceLists must therefore
            // clear and refill that same list rather than replace it.
            _joysticksReadOnly = new ReadOnlyCollection<IJoystickState>(_joysticks);
            _pendingJoysticks = new List<IJoystickState>();

            _deviceDescriptor = new NativeDeviceDescriptor {
                size = (uint)Marshal.SizeOf(typeof(NativeDeviceDescriptor)),
                includeHid = true,
                includeJoysticks = true,
                includeMice = false,
                includeGamepads = true,
                windowHandle = IntPtr.Zero
            };

            _deviceSizeInfo = NativeDeviceSizeInfo.Create();
            _deviceInfoBuffer = new NativeBuffer((int)_deviceSizeInfo.size);
            _deviceInfoBuffer.Write(_deviceSizeInfo.size, 0);

            // The hidden window must exist before InitializeRawInput, because every registration
            // call targets its handle.
            if (_startupState == StartupState.Normal) {
                CreateMessageWindow(WindowMsgCallback);
                InitializeRawInput();
            }

            if (handleJoysticks) {
                try {
                    PrepareJoysticks();

                    // Initialize currently connected joysticks
                    UpdateDeviceLists(ref _joysticks, CreateJoysticks(true));
                } catch (Exception ex) {
                    // A failure tagged with data key 1 set to "sandbox" adds a warning before the
                    // rethrow. The outer catch then disposes and throws again.
                    if (ex.Data != null && ex.Data.Contains(1)) {
                        string value = ex.Data[1] as string;
                        if (value == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            SubscribeEvents();

            // Unsubscribed again in ReleaseResources.
            ReInput.ApplicationIsFullScreenChangedEvent += ApplicationIsFullScreenChanged;
        } catch (Exception ex) {
            Dispose();
            throw ex;
        }
    }

    public void PrepareJoysticks() {
    }

    /// <summary>
    /// Second half of a device refresh: replaces the live joysticks with the list built by
    /// RefreshDeviceList, then clears it so a repeated call merges an empty list. An empty list
    /// disposes every joystick, as UpdateDeviceLists shows. The keyboard is registered again
    /// afterwards.
    /// </summary>
    public void ApplyPendingChanges() {
        if (handleJoysticks) {
            lock (disposeLockObject) {
                UpdateDeviceLists(ref _joysticks, _pendingJoysticks);
                _pendingJoysticks.Clear();
            }
        }
        if (handleKeyboard) RegisterKeyboard();
        deviceListChanged = false;
    }

    /// <summary>
    /// First half of a device refresh. It holds the dispose lock for the whole rebuild, including a
    /// 250 ms sleep when Raw Input is available, and always returns true. The result waits in
    /// _pendingJoysticks until ApplyPendingChanges runs.
    /// </summary>
    public bool RefreshDeviceList() {
        lock (disposeLockObject) {
            if (IsRawInputAvailable()) {
                Thread.Sleep(250);
            }
            _pendingJoysticks = CreateJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Reports a change only once per new count. For example, with lastDeviceCount 3 and a query
    /// returning 4, it stores 4 and returns true; the next call with 4 returns false. A failed
    /// query counts as 0.
    /// </summary>
    public bool HasDeviceListChanged() {
        int count = GetDeviceCountFromDescriptor();
        if (count == lastDeviceCount) return false;
        lastDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from the factory is swallowed and treated as unavailable.
    /// </summary>
    public bool IsRawInputAvailable() {
        try {
            return DeviceFactory.IsRawInputAvailable();
        } catch {
        }
        return false;
    }

    /// <summary>
    /// Returns whether a display or full-screen change was seen since the last reset. It clears the
    /// flag only when reset is true, so a caller can peek without consuming.
    /// </summary>
    public bool ConsumeFullScreenChange(bool reset) {
        bool state = fullScreenChanged;
        if (reset) fullScreenChanged = false;
        return state;
    }

    /// <summary>
    /// Handlers added here are discarded, and the event is never raised.
    /// </summary>
    public event Action JoystickListChanged { add { } remove { } }

    public void SystemDeviceDisconnected() {
        if (handleJoysticks) deviceListChanged = true;
    }

    public void SystemDeviceConnected() {
        if (handleJoysticks) deviceListChanged = true;
    }

    /// <summary>
    /// Watchers run first, so an active-window change is handled before registration checks. In the
    /// editor nothing else happens while the startup countdown is still 0 or more. Once
    /// UpdateEditorStartup sets it to -1, registration checks run in the same call.
    /// </summary>
    public void Update() {
        for (int i = 0; i < _watchers.Length; i++) {
            _watchers[i].Update();
        }

        if (currentSkippedFixedUpdates >= 0) UpdateEditorStartup();

        if (isEditor) {
            if (currentSkippedFixedUpdates >= 0) return;
            if (handleMouse || handleKeyboard) UpdateEditorRegistration();
        } else if (handleMouse || handleKeyboard) {
            UpdateRegistration();
        }
    }

    public void UpdateDevices(UpdateLoopType updateLoop) {
        if (!handleJoysticks) return;
        // Count is read once. Null entries are skipped and not removed.
        int count = _joysticks.Count;
        for (int i = 0; i < count; i++) {
            IJoystickInput joystick = _joysticks[i];
            if (joystick == null) continue;
            joystick.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if (!handleJoysticks) return;
        int count = _joysticks.Count;
        for (int i = 0; i < count; i++) {
            IJoystickInput joystick = _joysticks[i];
            if (joystick == null) continue;
            joystick.UpdateFinished();
        }
    }

    /// <summary>
    /// Returns the live read-only view cast to IList&lt;T&gt;. The cast succeeds only when T is
    /// IJoystickState; for any other T the result is null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return _joysticksReadOnly as IList<T>;
    }

    /// <summary>
    /// Builds a fresh joystick list in two passes. Pass one covers supported raw-input HID devices
    /// and records their sanitized paths. Pass two, run only when configVars.useXInput is false,
    /// covers HID-list devices whose paths were not recorded, and CreateXInputCandidate keeps only
    /// Xbox controllers among them. Ids count up from 0 and advance only when a joystick is
    /// actually created. A device that throws is logged and left out, and the loop continues.
    /// </summary>
    private List<IJoystickState> CreateJoysticks(bool forceUpdate) {
        if (!handleJoysticks) return new List<IJoystickState>();

        // Re-registers the joystick usages with the message window before enumerating. This
        // returns early when not in the Normal startup state.
        RegisterJoysticks();

        List<IJoystickState> joysticks = new List<IJoystickState>();
        lastDeviceCount = GetDeviceCount();

        List<RawInputDeviceEntry> devices = RawInputEvents.GetDeviceList(forceUpdate);
        // A null device list is treated as empty, so only the HID-list pass can produce joysticks.
        if (devices == null) devices = new List<RawInputDeviceEntry>();

        IList<DeviceFactory.DeviceInfo> hidDevices;
        try {
            hidDevices = DeviceFactory.GetHidDeviceList();
        } catch (Exception ex) {
            // Without a HID list, raw-input devices fall back to HidDevice.CreateFromHandle in
            // CreateHidJoystick, and pass two has nothing to add.
            hidDevices = new List<DeviceFactory.DeviceInfo>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        List<string> devicePaths = new List<string>();
        int joystickId = 0;

        for (int i = 0; i < devices.Count; i++) {
            try {
                RawInputDeviceEntry device = devices[i];
                if (device == null) continue;
                if (device.Type != RawInputDeviceType.Hid) continue;
                RawHidDevice hidDevice = device as RawHidDevice;
                if (hidDevice == null) continue;

                IJoystickState joystick = CreateHidJoystick(device.Handle, hidDevice, hidDevices, devicePaths, joystickId);
                if (joystick == null) continue;
                joysticks.Add(joystick);
                joystickId++;
            } catch (Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        if (configVars.useXInput) return joysticks;

        // HID devices that were not found through Raw Input
        for (int i = 0; i < hidDevices.Count; i++) {
            try {
                // Skips HID-list devices already seen in pass one, comparing paths without regard
                // to case. Find returns null when nothing matches, so the test passes only for a
                // recorded, non-empty path.
                if (!string.IsNullOrEmpty(devicePaths.Find(path => path.Equals(hidDevices[i].DevicePath, StringComparison.OrdinalIgnoreCase)))) continue;

                IJoystickState joystick = CreateXInputCandidate(hidDevices[i], joystickId);
                if (joystick == null) continue;
                joysticks.Add(joystick);
                joystickId++;
            } catch (Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }

        return joysticks;
    }

    /// <summary>
    /// Merges a new joystick list into combinedList in place. If the new list is empty, every old
    /// joystick is disposed and the list is cleared. Otherwise the new list is sorted with
    /// CompareJoysticks, old entries whose Location is missing from it are disposed, and
    /// combinedList is refilled in sorted order with ids set to the sorted index.
    /// </summary>
    private static void UpdateDeviceLists(ref List<IJoystickState> combinedList, List<IJoystickState> newList) {
        if (combinedList == null) combinedList = new List<IJoystickState>();
        if (newList == null) newList = new List<IJoystickState>();

        if (newList.Count == 0) {
            combinedList.ForEach(DisposeJoystick);
            combinedList.Clear();
            return;
        }

        int newLen = newList.Count;
        int prevLen = combinedList.Count;
        // Sorting a copy leaves the caller's list order untouched.
        var array = newList.ToArray();

        if (array.Length > 0) {
            Array.Sort(array, CompareJoysticks);
        }

        // Remove disconnected devices
        for (int i = 0; i < prevLen; i++) {
            IJoystickState joystick = combinedList[i];
            if (joystick == null) continue;
            // Objects still present by Location are kept alive. CreateJoystickObject can hand back
            // the same instance, which then appears in both lists.
            if (Array.Find(array, x => x.Location == joystick.Location) != null) continue;
            joystick.Dispose();
        }

        combinedList.Clear();

        for (int i = 0; i < newLen; i++) {
            if (array[i] == null) continue;
            // Ids follow the position in the sorted array. If array[1] is null, the entry at index
            // 2 still gets id 2, so ids can have gaps.
            array[i].SetJoystickId(i);
            combinedList.Add(array[i]);
        }
    }

    /// <summary>
    /// Turns one raw-input HID device into a joystick, or returns null if its usage is unsupported,
    /// its path is empty, or it is an Xbox controller. The path is recorded before the Xbox check
    /// and removed again on a match, so the HID-list pass in CreateJoysticks can still pick that
    /// controller up.
    /// </summary>
    private IJoystickState CreateHidJoystick(IntPtr handle, RawHidDevice device, IList<DeviceFactory.DeviceInfo> hidDevices, List<string> devicePaths, int joystickId) {
        ushort usagePage = (ushort)device.UsagePage;
        ushort usage = (ushort)device.Usage;

        string deviceName = device.Name;

        bool supported = IsSupportedUsage(usagePage, usage);
        if (!supported) return null;

        string devicePath = MessageConverter.SanitizeDevicePath(deviceName);
        if (string.IsNullOrEmpty(devicePath)) return null;

        devicePaths.Add(devicePath);

        // Prefers the richer HID-list entry with the same path, compared without regard to case.
        // Only if none exists is a handle-only HidDevice built, and that one reports an empty
        // product name.
        IHidDevice hidDevice = DeviceFactory.FindDevice(hidDevices, devicePath, StringComparison.OrdinalIgnoreCase);
        if (hidDevice == null) {
            hidDevice = HidDevice.CreateFromHandle(handle, deviceName);
        }

        if (usagePage == 1) {
            if (usage == 4 || usage == 5) { // joystick or gamepad
                string productName = hidDevice.ReadProductName();
                string bluetoothName = hidDevice.BluetoothDeviceName;
                Guid productGuid = MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                if (DeviceLabeler.IsXboxController(productGuid, productName, bluetoothName)) {
                    // The path added above is the last list entry, so removing at Count - 1 takes
                    // back exactly this device's path.
                    devicePaths.RemoveAt(devicePaths.Count - 1);
                    return null;
                }
            }
        }

        return CreateJoystick(JoystickSourceType.RawInput, hidDevice, handle, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Pass-two filter for HID-list devices: it creates a plain HID joystick only for supported
    /// usages that DeviceLabeler identifies as an Xbox controller. It returns null for every other
    /// device.
    /// </summary>
    private IJoystickState CreateXInputCandidate(DeviceFactory.DeviceInfo info, int joystickId) {
        DeviceState device = DeviceFactory.CreateDeviceState(info);
        if (device == null) return null;

        ushort usagePage = (ushort)device.Caps.UsagePage;
        ushort usage = (ushort)device.Caps.Usage;

        bool supported = IsSupportedUsage(usagePage, usage);
        if (!supported) return null;

        bool isXboxController = false;
        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                isXboxController = DeviceLabeler.IsXboxController(
                    MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId),
                    device.ReadProductName(),
                    device.BluetoothDeviceName);
            }
        }
        if (!isXboxController) return null;

        return CreateJoystick(JoystickSourceType.Hid, device, IntPtr.Zero, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Applies the filters shared by both passes and builds the object. A custom driver is required
    /// when the usage page is not 1 or the usage is not a game-controller usage. With useXInput on,
    /// joystick or gamepad devices that DeviceFilter treats as XInput are left out. Objects
    /// reporting no inputs are disposed and dropped.
    /// </summary>
    private IJoystickState CreateJoystick(JoystickSourceType sourceType, IHidDevice device, IntPtr sourceHandle, ushort usagePage, ushort usage, int joystickId) {
        bool requireCustomDriver = usagePage != 1 || !HidCapsUtility.GenericDesktop.IsGameControllerUsage(usage);

        if (configVars.useXInput && usagePage == 1) {
            if (usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string bluetoothName = device.BluetoothDeviceName;
                Guid productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                if (DeviceFilter.IsXInputDevice(device.DevicePath, productName, bluetoothName, productGuid)) {
                    // Is an XInput device - do not create.
                    return null;
                }
            }
        }

        // The current live list is passed so that an existing object for the same device instance
        // can be reused instead of rebuilt.
        IJoystickState joystick = CreateJoystickObject(sourceType, sourceHandle, joystickId, device, _joysticks, requireCustomDriver);
        if (joystick == null) return null;
        if (!joystick.HasInputs) {
            joystick.Dispose();
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear scan over the whitelist. Both numbers must match the same entry.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for (int i = 0; i < supportedUsages.Length; i++) {
            if (supportedUsages[i].UsagePage == usagePage && supportedUsages[i].Usage == usage) return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception yields 0.
    /// </summary>
    private int GetDeviceCount() {
        try {
            return DeviceFactory.GetDeviceCount();
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Any exception yields 0. For HasDeviceListChanged that reads as a change whenever the
    /// previous count was non-zero.
    /// </summary>
    private int GetDeviceCountFromDescriptor() {
        try {
            return DeviceFactory.GetDeviceCount(ref _deviceDescriptor, _deviceInfoBuffer);
        } catch (Exception) {
            return 0;
        }
    }

    /// <summary>
    /// With custom drivers enabled, it first tries to reuse an existing driver-backed controller
    /// with the same InstanceId, then to build one from a driver found by vendor and product id. If
    /// neither works, it returns null when a custom driver is required, otherwise it falls through.
    /// The fallback reuses an existing HidJoystick with the same InstanceId, or creates a new one.
    /// Reused objects get the new id.
    /// </summary>
    private IJoystickState CreateJoystickObject(JoystickSourceType sourceType, IntPtr sourceHandle, int joystickId, IHidDevice device, List<IJoystickState> existingJoysticks, bool requireCustomDriver) {
        // Devices that only a custom driver can serve are dropped when custom drivers are
        // disabled.
        if (requireCustomDriver && !useCustomDrivers) return null;

        try {
            if (useCustomDrivers) {
                // Reuse an existing driver-backed joystick for this device
                if (existingJoysticks != null) {
                    for (int i = 0; i < existingJoysticks.Count; i++) {
                        HidJoystickController controller = existingJoysticks[i] as HidJoystickController;
                        if (controller != null && controller.Driver != null && device.InstanceId == controller.Device.InstanceId) {
                            controller.SetJoystickId(joystickId);
                            return controller;
                        }
                    }
                }

                HIDDeviceDriver.DriverType driverType = HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
                if (driverType != HIDDeviceDriver.DriverType.None) {
                    // The same handler instance goes to both the driver and the controller, so
                    // driver output reports go through the controller's handler.
                    HidOutputReportHandler outputHandler = new HidOutputReportHandler(device.WriteOutputReportRaw);
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverType,
                        new HIDDeviceDriver.InitArgs(
                            updateLoopSetting,
                            device.IsBluetoothDevice ? DeviceConnectionType.Bluetooth : DeviceConnectionType.Wired,
                            65535,
                            -65535,
                            -1,
                            4500,
                            (int)device.Caps.InputReportByteLength,
                            (int)device.Caps.OutputReportByteLength,
                            device.WriteOutputReportRaw,
                            outputHandler.WriteReport,
                            reportId => {
                                // Feature reads run through the device on demand. A HidDevice
                                // using its raw-input handle returns null data here.
                                byte[] data;
                                device.ReadFeatureData(out data, reportId);
                                return data;
                            }
                        )
                    );

                    if (driver != null) {
                        return new HidJoystickController(joystickId, sourceType, sourceHandle, device, driver, outputHandler);
                    }
                }

                // No driver found to work with device
                if (requireCustomDriver) return null;
            }
        } catch {
            // An exception anywhere in the driver branch is logged and then falls through to the
            // plain HID joystick path below. The requireCustomDriver check is bypassed in that
            // case.
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try {
            // Get existing joystick object if it exists
            if (existingJoysticks != null) {
                for (int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystick joystick = existingJoysticks[i] as HidJoystick;
                    if (joystick != null && device.InstanceId == joystick.Device.InstanceId) {
                        joystick.SetJoystickId(joystickId);
                        return joystick;
                    }
                }
            }

            // Any exception while building the plain joystick yields null, and the caller skips
            // the device.
            return new HidJoystick(joystickId, sourceType, sourceHandle, device);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Finds the live joystick whose source type and source handle both match. OnHidInput uses it
    /// to route each raw report.
    /// </summary>
    private IJoystickState FindJoystick(JoystickSourceType sourceType, IntPtr sourceHandle) {
        if (_joysticks == null) return null;

        for (int i = 0; i < _joysticks.Count; i++) {
            IJoystickState joystick = _joysticks[i];
            if (joystick.SourceType != sourceType) continue;
            if (joystick.SourceHandle != sourceHandle) continue;
            return joystick;
        }
        return null;
    }

    /// <summary>
    /// Comparison used by UpdateDeviceLists, which gives ids by sorted position. It checks
    /// IsVirtual first and then compares vendor id, then product id, in ascending order.
    /// </summary>
    private static int CompareJoysticks(IJoystickState a, IJoystickState b) {
        if (!a.Device.IsVirtual) return b.Device.IsVirtual ? 1 : 0;
        if (!b.Device.IsVirtual) return -1;

        int aVendorId = a.Device.VendorId;
        int bVendorId = b.Device.VendorId;
        if (aVendorId < bVendorId) return -1;
        if (aVendorId > bVendorId) return 1;

        int aProductId = a.Device.ProductId;
        int bProductId = b.Device.ProductId;
        if (aProductId < bProductId) return -1;
        if (aProductId > bProductId) return 1;
        return 0;
    }

    /// <summary>
    /// Registers the joystick, gamepad, multi-axis and consumer usages to the hidden window.
    /// InputSink lets input arrive while the window is not in the foreground, and DevNotify asks
    /// for arrival and removal notices. Failures are logged, not thrown.
    /// </summary>
    private void RegisterJoysticks() {
        if (_startupState != StartupState.Normal) return;

        bool failed = false;
        // Execute runs the action at once on the calling thread, so the failed flag is already set
        // when it is checked below.
        Execute(() => {
            try {
                RawInputDeviceFlags flags = RawInputDeviceFlags.InputSink | RawInputDeviceFlags.DevNotify;
                RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, flags, _messageWindow.WindowHandle);
                RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, flags, _messageWindow.WindowHandle);
                RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, flags, _messageWindow.WindowHandle);
                RawInputEvents.RegisterDevice(HidUsagePage.Consumer, HidUsage.Pointer, flags, _messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true);

        if (failed) Logger.LogError("Failed to register HID devices.", true);
    }

    private void UnregisterJoysticks() {
        if (_startupState != StartupState.Normal) return;

        bool failed = false;
        Execute(() => {
            try {
                RawInputEvents.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputEvents.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputEvents.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputEvents.UnregisterDevice(HidUsagePage.Consumer, HidUsage.Pointer);
            } catch {
                failed = true;
            }
        }, true);

        if (failed) Logger.LogError("Failed to unregister HID devices.", true);
    }

    /// <summary>
    /// Editor path, run each Update once startup finishes. When no allowed editor window has focus,
    /// mouse and keyboard are released. Otherwise the registered-device list is read, and each
    /// device is claimed again if this source has not registered it yet or another window now holds
    /// it.
    /// </summary>
    private void UpdateEditorRegistration() {
        if (!ReInput.isAllowedEditorWindowFocused) {
            if (mouseRegistered) DisableMouse();
            if (keyboardRegistered) DisableKeyboard();
            return;
        }

        if (_startupState != StartupState.Normal) {
            if (handleMouse && !mouseRegistered) RegisterMouse();
            if (handleKeyboard && !keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetRawBufferSize(_rawInputDeviceBuffer, out count);

        if (handleMouse) {
            IntPtr mouseTarget;
            bool mouseMissing = !TryGetRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out mouseTarget);
            // A foreign target found in the list means another window took the device; it becomes
            // the new remembered target. With no foreign target, the remembered window is used
            // instead.
            if (!mouseRegistered || !mouseMissing) {
                if (mouseTarget == IntPtr.Zero) mouseTarget = mouseTargetWindow;
                SetMouseTarget(mouseTarget);
            }
        }

        if (handleKeyboard) {
            IntPtr keyboardTarget;
            bool keyboardMissing = !TryGetRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out keyboardTarget);
            if (!keyboardRegistered || !keyboardMissing) {
                if (keyboardTarget == IntPtr.Zero) keyboardTarget = keyboardTargetWindow;
                SetKeyboardTarget(keyboardTarget);
            }
        }
    }

    /// <summary>
    /// Player path, throttled to one pass per WmDeviceChangedFunctionCooldown. It follows the same
    /// claim rule as the editor path, but aims the mouse hook at the current active window instead
    /// of a remembered one.
    /// </summary>
    private void UpdateRegistration() {
        double time = ReInput.realTime;
        if (time < lastRegistrationCheckTime + WmDeviceChangedFunctionCooldown) return;

        lastRegistrationCheckTime = time;

        if (_startupState != StartupState.Normal) {
            if (handleMouse && !mouseRegistered) RegisterMouse();
            if (handleKeyboard && !keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetRawBufferSize(_rawInputDeviceBuffer, out count);

        if (handleMouse) {
            IntPtr mouseTarget;
            bool mouseMissing = !TryGetRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out mouseTarget);
            if (!mouseRegistered || !mouseMissing) {
                RegisterMouseForActiveWindow();
            }
        }

        if (handleKeyboard) {
            IntPtr keyboardTarget;
            bool keyboardMissing = !TryGetRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out keyboardTarget);
            if (!keyboardRegistered || !keyboardMissing) {
                RegisterKeyboardIfNormal();
            }
        }
    }

    /// <summary>
    /// Order matters: the hook is disabled and the registration given back before the flag is
    /// cleared. UnregisterRawMouse only runs its final unregister branch while mouseRegistered is
    /// still true.
    /// </summary>
    private void DisableMouse() {
        if (_startupState == StartupState.Normal) {
            RawMouseWindowHook.SetEnabled(false);
            UnregisterRawMouse();
        }
        mouseRegistered = false;
        _unifiedMouse.SetEnabled(false);
    }

    /// <summary>
    /// Hands the mouse back rather than just dropping it. In the editor the target is the window
    /// found in the registered list, or else the remembered one; in a player it is the active
    /// window. Registering the mouse usage to that target replaces this process's registration with
    /// the hidden window. Only with no target is the usage unregistered outright.
    /// </summary>
    private void UnregisterRawMouse() {
        if (!handleMouse) return;
        if (_startupState != StartupState.Normal) return;

        IntPtr target;
        if (isEditor) {
            uint count;
            TryGetRawBufferSize(_rawInputDeviceBuffer, out count);
            IntPtr registeredTarget;
            if (TryGetRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out registeredTarget)) {
                mouseTargetWindow = registeredTarget;
            }
            target = mouseTargetWindow;
        } else {
            target = WindowLongAccess.GetActiveWindowHandle();
        }

        if (target != IntPtr.Zero) {
            // Give the mouse back to the previous target window
            bool failed = false;
            try {
                RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, target);
            } catch {
                failed = true;
            }
            if (failed) Logger.LogError("Failed to unregister mouse.", true);
            return;
        }

        if (mouseRegistered) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputEvents.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// Claims the mouse for the hidden window, then remembers and hooks the foreign target. A zero
    /// handle or the hidden window itself is never stored as the target.
    /// </summary>
    private void SetMouseTarget(IntPtr target) {
        if (_startupState != StartupState.Normal) return;

        RegisterMouse();
        if (target != IntPtr.Zero && target != _messageWindow.WindowHandle) {
            mouseTargetWindow = target;
            RawMouseWindowHook.SetTargetWindow(mouseTargetWindow, true);
        }
    }

    /// <summary>
    /// Claims the mouse for the hidden window and points the hook at the watcher's current
    /// active-window value.
    /// </summary>
    private void RegisterMouseForActiveWindow() {
        if (_startupState != StartupState.Normal) return;

        RegisterMouse();
        RawMouseWindowHook.SetTargetWindow(_activeWindowWatcher.value, true);
    }

    /// <summary>
    /// Registration goes to the hidden window. On failure the unified mouse is disabled and the
    /// flag cleared. On success, and in any non-Normal state, the mouse is enabled only on the
    /// transition from unregistered.
    /// </summary>
    private void RegisterMouse() {
        if (_startupState == StartupState.Normal) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, _messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);

            if (failed) {
                Logger.LogError("Failed to register mouse.", true);
                mouseRegistered = false;
                _unifiedMouse.SetEnabled(false);
                return;
            }
        }

        if (!mouseRegistered) {
            mouseRegistered = true;
            _unifiedMouse.SetEnabled(true);
        }
    }

    /// <summary>
    /// Fills the buffer with the process's registered raw-input devices, up to its capacity. It
    /// returns false, with count 0, for a null buffer or an empty result.
    /// </summary>
    public static bool TryGetRawBufferSize(RawBuffer buffer, out uint count) {
        count = 0u;
        if (buffer == null) return false;
        uint capacity = (uint)buffer.Capacity;
        count = WindowLongAccess.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref capacity, (uint)buffer.ElementSize);
        return count != 0u;
    }

    /// <summary>
    /// Walks count entries of the buffer, each ElementSize bytes apart. It returns the first mouse
    /// (usage page 1, usage 2) or keyboard (usage page 1, usage 6) registration whose target is
    /// neither zero nor the hidden window. Target stays zero when none matches.
    /// </summary>
    private unsafe bool TryGetRegisteredTarget(ControllerType type, RawBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if (buffer == null) return false;

        for (int i = 0; i < count; i++) {
            RegisteredRawDevice* device = (RegisteredRawDevice*)buffer.GetPointer(i * buffer.ElementSize).ToPointer();
            switch (type) {
                case ControllerType.Keyboard:
                    if (device->UsagePage == 1 && device->Usage == 6 && device->Target != IntPtr.Zero && device->Target != _messageWindow.WindowHandle) {
                        target = device->Target;
                        return true;
                    }
                    break;
                case ControllerType.Mouse:
                    if (device->UsagePage == 1 && device->Usage == 2 && device->Target != IntPtr.Zero && device->Target != _messageWindow.WindowHandle) {
                        target = device->Target;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Like SetMouseTarget, but the keyboard target is only remembered, with no window hook
    /// involved.
    /// </summary>
    private void SetKeyboardTarget(IntPtr target) {
        if (_startupState != StartupState.Normal) return;

        RegisterKeyboard();
        if (target != IntPtr.Zero && target != _messageWindow.WindowHandle) {
            keyboardTargetWindow = target;
        }
    }

    private void RegisterKeyboardIfNormal() {
        if (_startupState != StartupState.Normal) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Same pattern as RegisterMouse, applied to the keyboard usage and the unified keyboard.
    /// </summary>
    private void RegisterKeyboard() {
        if (_startupState == StartupState.Normal) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, _messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);

            if (failed) {
                Logger.LogError("Failed to register keyboard.", true);
                keyboardRegistered = false;
                _unifiedKeyboard.SetEnabled(false);
                return;
            }
        }

        if (!keyboardRegistered) {
            keyboardRegistered = true;
            _unifiedKeyboard.SetEnabled(true);
        }
    }

    /// <summary>
    /// Gives the keyboard registration back before clearing the flag, which UnregisterRawKeyboard
    /// reads.
    /// </summary>
    private void DisableKeyboard() {
        if (_startupState == StartupState.Normal) {
            UnregisterRawKeyboard();
        }
        keyboardRegistered = false;
        _unifiedKeyboard.SetEnabled(false);
    }

    /// <summary>
    /// Mirrors UnregisterRawMouse for the keyboard: it re-registers to the remembered or active
    /// window when one exists, and otherwise unregisters the usage.
    /// </summary>
    private void UnregisterRawKeyboard() {
        if (!handleKeyboard) return;
        if (_startupState != StartupState.Normal) return;

        IntPtr target;
        if (isEditor) {
            uint count;
            TryGetRawBufferSize(_rawInputDeviceBuffer, out count);
            IntPtr registeredTarget;
            if (TryGetRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out registeredTarget)) {
                keyboardTargetWindow = registeredTarget;
            }
            target = keyboardTargetWindow;
        } else {
            target = WindowLongAccess.GetActiveWindowHandle();
        }

        if (target != IntPtr.Zero) {
            // Give the keyboard back to the previous target window
            bool failed = false;
            try {
                RawInputEvents.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, target);
            } catch {
                failed = true;
            }
            if (failed) Logger.LogError("Failed to unregister keyboard.", true);
            return;
        }

        if (keyboardRegistered) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputEvents.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// Outside the Normal state only the mouse is disabled. Otherwise the mouse, the joystick
    /// usages and the keyboard are released, in that order.
    /// </summary>
    private void UnregisterAll() {
        if (_startupState != StartupState.Normal) {
            if (handleMouse) DisableMouse();
            return;
        }

        if (handleMouse) DisableMouse();
        UnregisterJoysticks();
        if (handleKeyboard) DisableKeyboard();
    }

    private void SubscribeEvents() {
        if (handleJoysticks) RawInputEvents.HidInputReceived += OnHidInput;
        if (handleMouse) RawInputEvents.MouseInputReceived += OnMouseInput;
        if (handleKeyboard) RawInputEvents.KeyboardInputReceived += OnKeyboardInput;

        if (handleJoysticks || handleMouse || handleKeyboard) {
            RawInputEvents.FullScreenWindowChanged += _OnFullScreenWindowChanged;
            RawInputEvents.DisplayChanged += _OnDisplayChanged;
        }
    }

    /// <summary>
    /// Uses the same readonly flags as SubscribeEvents, so exactly the handlers added there are
    /// removed.
    /// </summary>
    private void UnsubscribeEvents() {
        if (handleJoysticks) RawInputEvents.HidInputReceived -= OnHidInput;
        if (handleMouse) RawInputEvents.MouseInputReceived -= OnMouseInput;
        if (handleKeyboard) RawInputEvents.KeyboardInputReceived -= OnKeyboardInput;

        if (handleJoysticks || handleMouse || handleKeyboard) {
            RawInputEvents.FullScreenWindowChanged -= _OnFullScreenWindowChanged;
            RawInputEvents.DisplayChanged -= _OnDisplayChanged;
        }
    }

    /// <summary>
    /// Throws when the window could not be created, which makes the constructor dispose and
    /// rethrow.
    /// </summary>
    private void CreateMessageWindow(HiddenWindow.WndProcDelegate callback) {
        bool failed = false;
        Execute(() => {
            try {
                _messageWindow = CreateHiddenWindow(callback);
                if (_messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true);

        if (failed) throw new Exception("Error creating message window.");
    }

    /// <summary>
    /// A window whose handle comes back zero is disposed at once and reported as null.
    /// </summary>
    private static HiddenWindow CreateHiddenWindow(HiddenWindow.WndProcDelegate callback) {
        HiddenWindow window = new HiddenWindow("RewiredMesssageWindow", true, callback);
        if (window.WindowHandle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Sets up the mouse hook and joystick registration, then allocates a 100-entry
    /// registered-device buffer when mouse or keyboard is handled. A player claims mouse and
    /// keyboard immediately. The editor sets the countdown to 1, so claiming waits for
    /// UpdateEditorStartup. The message handler is fetched last, and messages arriving before that
    /// are ignored by WindowMsgCallback.
    /// </summary>
    private void InitializeRawInput() {
        if (_startupState != StartupState.Normal) return;

        RawMouseWindowHook.Initialize();

        if (handleJoysticks) RegisterJoysticks();

        if (handleMouse || handleKeyboard) {
            _rawInputDeviceBuffer = new RawBuffer(RegisteredRawDevice.Size, 100);
            if (isEditor) {
                currentSkippedFixedUpdates = 1;
            } else {
                if (handleMouse) RegisterMouseForActiveWindow();
                if (handleKeyboard) RegisterKeyboardIfNormal();
            }
        }

        _messageHandler = RawMouseWindowHook.GetMessageHandler();
    }

    /// <summary>
    /// Editor countdown. Starting at 1, the first Update lowers it to 0 and returns. The second
    /// Update reads which windows own mouse and keyboard, claims them while remembering those
    /// windows, then sets -1 to end startup.
    /// </summary>
    private void UpdateEditorStartup() {
        if (!isEditor) return;
        if (_startupState != StartupState.Normal) return;

        if (currentSkippedFixedUpdates > 0) {
            currentSkippedFixedUpdates--;
            return;
        }

        uint count;
        TryGetRawBufferSize(_rawInputDeviceBuffer, out count);

        if (handleMouse) {
            IntPtr mouseTarget;
            TryGetRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out mouseTarget);
            SetMouseTarget(mouseTarget);
        }

        if (handleKeyboard) {
            IntPtr keyboardTarget;
            TryGetRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out keyboardTarget);
            SetKeyboardTarget(keyboardTarget);
        }

        currentSkippedFixedUpdates = -1;
    }

    /// <summary>
    /// A full-screen switch re-claims mouse and keyboard, pointing the mouse hook at the current
    /// active window.
    /// </summary>
    private void ApplicationIsFullScreenChanged(bool goingToFullScreen) {
        if (handleMouse) RegisterMouseForActiveWindow();
        if (handleKeyboard) RegisterKeyboard();
    }

    /// <summary>
    /// Players only: the editor handles window changes through UpdateEditorRegistration.
    /// </summary>
    private void _OnActiveWindowChanged(IntPtr value) {
        if (isEditor) return;

        if (handleMouse) RegisterMouseForActiveWindow();
        if (handleKeyboard) RegisterKeyboardIfNormal();
    }

    /// <summary>
    /// Window procedure of the hidden window. It forwards each message to the hook's handler once
    /// that is set and always returns zero. Messages after disposal are dropped.
    /// </summary>
    private IntPtr WindowMsgCallback(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if (_isDisposed) return IntPtr.Zero;

        if (_messageHandler != null) {
            _messageHandler(hWnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action immediately on the calling thread.
    /// </summary>
    private void Execute(Action action, bool synchronous) {
        if (action == null) return;
        action();
    }

    /// <summary>
    /// Routes a HID report to the joystick whose raw-input source handle equals data.DataPointer.
    /// Reports for unknown handles are ignored, and any exception is swallowed so the event
    /// dispatch continues.
    /// </summary>
    private void OnHidInput(HidInputData data) {
        try {
            IJoystickState joystick = FindJoystick(JoystickSourceType.RawInput, data.DataPointer);
            if (joystick == null) return;
            joystick.UpdateValue(data.NativeHandle, data.ReportIndex, data.UsagePage, data.Usage, 0d);
        } catch { }
    }

    /// <summary>
    /// Folds the message into the shared mouse state, then pushes that state to the unified mouse.
    /// Exceptions from the unified source are swallowed.
    /// </summary>
    private void OnMouseInput(HidInputEvent msg) {
        _windowsMouseState.UpdateFrom(ref msg);
        UpdateMouse(_windowsMouseState);
    }

    private void UpdateMouse(RawDeviceEvent state) {
        try {
            _unifiedMouse.UpdateState(state);
        } catch (Exception) { }
    }

    /// <summary>
    /// Same flow as mouse input, using the shared keyboard queue.
    /// </summary>
    private void OnKeyboardInput(KeyboardInputArgs msg) {
        _windowsKeyboardState.UpdateFrom(ref msg);
        UpdateKeyboard(_windowsKeyboardState);
    }

    private void UpdateKeyboard(KeyboardEventQueue state) {
        try {
            _unifiedKeyboard.UpdateState(state);
        } catch { }
    }

    /// <summary>
    /// Both handlers only set the flag that ConsumeFullScreenChange reports.
    /// </summary>
    private void _OnFullScreenWindowChanged(IntPtr hWnd) {
        fullScreenChanged = true;
    }

    private void _OnDisplayChanged() {
        fullScreenChanged = true;
    }

    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~RawInputJoystickSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Runs once; later calls return at the flag. Joysticks are unacquired and disposed only on
    /// explicit Dispose, not from the finalizer. Mouse and keyboard registrations, the hidden
    /// window, the unified sources and the mouse hook are released under the dispose lock either
    /// way. The flag is set only at the very end.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if (_isDisposed) return;

        UnsubscribeEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= ApplicationIsFullScreenChanged;

        lock (disposeLockObject) {
            if (disposing && _joysticks != null) {
                for (int i = 0; i < _joysticks.Count; i++) {
                    if (_joysticks[i] == null) continue;
                    _joysticks[i].Unacquire();
                    _joysticks[i].Dispose();
                }
            }

            UnregisterAll();

            if (_messageWindow != null) {
                _messageWindow.Dispose();
                _messageWindow = null;
            }

            if (handleMouse && _unifiedMouse != null) {
                _unifiedMouse.Dispose();
            }

            if (handleKeyboard && _unifiedKeyboard != null) {
                _unifiedKeyboard.Dispose();
            }

            RawMouseWindowHook.ReleaseResources();
        }

        if (_rawInputDeviceBuffer != null) {
            _rawInputDeviceBuffer.Dispose();
        }
        _isDisposed = true;
    }

    /// <summary>
    /// Method-group target for List.ForEach in UpdateDeviceLists.
    /// </summary>
    private static void DisposeJoystick(IJoystickState joystick) {
        joystick.Dispose();
    }

    internal partial class HidDevice : IDisposable, IHidDevice {

        public const int MaxStringLength = 255;

        private IntPtr _rawInputHandle;
        private IntPtr _handle;
        private HidCaps _caps;
        private readonly string _description;
        private readonly string _devicePath;
        private readonly string _sanitizedPath;
        private readonly string _instanceId;
        private readonly HidAttributes _attributes;
        private readonly string _manufacturer;
        private readonly int _hubId;
        private readonly int _portId;
        private readonly bool _isBluetoothDevice;
        private readonly string _bluetoothDeviceName;
        private readonly bool _usesRawInputHandle;
        private readonly HidCaps _deviceCaps;
        private readonly ButtonCaps[] _buttonCaps;
        private readonly ValueCaps[] _valueCaps;
        private DeviceMode _readMode;
        private DeviceMode _writeMode;

        /// <summary>
        /// Builds a device from a raw-input handle alone. The path doubles as instance id, and the
        /// descriptive strings are empty with hub and port 0.
        /// </summary>
        public static HidDevice CreateFromHandle(IntPtr rawInputDeviceHandle, string devicePath) {
            return new HidDevice(rawInputDeviceHandle, devicePath, devicePath, "", "", 0, 0, false, "");
        }

        /// <summary>
        /// Captures identity strings and queries caps, attributes and button and value caps through
        /// the current handle. Any query failure is wrapped with the path and handle. CloseDevice
        /// always runs in the finally block, and its own failure is ignored.
        /// </summary>
        public HidDevice(IntPtr rawInputDeviceHandle, string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName) {
            _rawInputHandle = rawInputDeviceHandle;
            try {
                try {
                    _devicePath = devicePath;
                    _sanitizedPath = MessageConverter.SanitizeDevicePath(devicePath);
                    _instanceId = instanceId;
                    _description = StringTools.SanitizeDeviceString(description);
                    _manufacturer = StringTools.SanitizeDeviceString(manufacturer);
                    _hubId = hubId;
                    _portId = portId;
                    _isBluetoothDevice = isBluetoothDevice;
                    _bluetoothDeviceName = StringTools.SanitizeDeviceString(bluetoothDeviceName);

                    // IsOpen is still false at this point, so the raw-input handle is adopted as
                    // the device handle and the instance is marked as using it. From then on, the
                    // open, close and read methods take their raw-input branches.
                    if (!IsOpen) {
                        _usesRawInputHandle = true;
                        _handle = rawInputDeviceHandle;
                        IsOpen = true;
                    }

                    IntPtr handle = _handle;
                    _caps = DeviceState.GetCaps(handle);
                    _attributes = DeviceState.GetAttributes(handle);
                    _deviceCaps = DeviceState.GetCaps(handle);
                    // Button and value caps are read from index 0 for as many entries as the
                    // device caps report.
                    _buttonCaps = DeviceState.GetButtonCaps(handle, 0, _deviceCaps.NumberInputButtonCaps);
                    _valueCaps = DeviceState.GetValueCaps(handle, 0, _deviceCaps.NumberInputValueCaps);
                } catch (Exception ex) {
                    throw new Exception(string.Format(
                        "Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}",
                        devicePath, _handle, ex.Message, ex.StackTrace), ex);
                }
            } finally {
                try {
                    CloseDevice();
                } catch {
                }
            }
        }

        public event InputReportHandler InputReportReceived;

        public event DeviceErrorHandler DeviceErrorOccurred;

        public IntPtr Handle {
            get { return _handle; }
        }

        public bool IsOpen { get; private set; }

        public bool IsAvailable {
            get { return true; }
        }

        public string ContainerId {
            get { return ""; }
        }

        public HidCaps Caps {
            get { return _caps; }
        }

        public HidAttributes Attributes {
            get { return _attributes; }
        }

        public string DevicePath {
            get { return _devicePath; }
        }

        public bool UsesPolling {
            get { return false; }
            set { }
        }

        public void OpenDevice() {
            OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareReadWrite);
        }

        /// <summary>
        /// A device on its raw-input handle is only marked open. Otherwise a file handle is opened
        /// for the path, and a returned value of -1 leaves the device closed.
        /// </summary>
        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode) {
            if (_usesRawInputHandle) {
                IsOpen = true;
                return;
            }

            _readMode = readMode;
            _writeMode = writeMode;

            try {
                _handle = DeviceState.OpenDeviceHandle(_devicePath, readMode, 0x80000000u, shareMode);
            } catch (Exception ex) {
                IsOpen = false;
                throw new Exception("Error opening HID device.", ex);
            }

            IsOpen = _handle.ToInt32() != -1;
        }

        /// <summary>
        /// Raw-input handles are never closed here, only marked closed. File handles are closed
        /// once and zeroed.
        /// </summary>
        public void CloseDevice() {
            if (_usesRawInputHandle) {
                IsOpen = false;
                return;
            }

            if (!IsOpen) return;

            if (_handle != IntPtr.Zero) {
                DeviceState.CloseHandle(_handle);
            }
            IsOpen = false;
            _handle = IntPtr.Zero;
        }

        public HidDeviceData Read() {
            return null;
        }

        public void Read(ReadCallback callback) {
        }

        public HidDeviceData Read(int timeout) {
            return null;
        }

        public void ReadReport(ReadReportCallback callback) {
        }

        public HidReport ReadReport(int timeout) {
            return null;
        }

        public HidReport ReadReport() {
            return null;
        }

        /// <summary>
        /// Fills data with one feature report for reportId. It returns false with null data for
        /// raw-input devices, and false with an empty array when the device has no feature reports.
        /// A temporary handle is opened when the device is closed and released in the finally
        /// block, even after an early return.
        /// </summary>
        public bool ReadFeatureData(out byte[] data, byte reportId = 0) {
            if (_usesRawInputHandle) {
                data = null;
                return false;
            }

            if (_deviceCaps.FeatureReportByteLength <= 0) {
                data = new byte[0];
                return false;
            }

            data = new byte[(int)_deviceCaps.FeatureReportByteLength];
            // The buffer is FeatureReportByteLength long, and its first byte carries the report
            // id.
            byte[] buffer = CreateFeatureReportBuffer();
            buffer[0] = reportId;

            IntPtr handle = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if (IsOpen) {
                        handle = Handle;
                    } else {
                        handle = DeviceState.OpenDeviceHandle(_devicePath, 0u);
                        // On this early return the handle is -1, so the finally block skips
                        // CloseHandle.
                        if (handle.ToInt32() == -1) return false;
                    }

                    success = HidNativeApi.GetFeature(handle, buffer, buffer.Length);
                    if (success) {
                        // Data is filled only on success. Otherwise it stays zeroed at the full
                        // report length.
                        Array.Copy(buffer, 0, data, 0, Math.Min(data.Length, (int)_deviceCaps.FeatureReportByteLength));
                    }
                } catch (Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
                }
            } finally {
                if (!IsOpen && handle.ToInt32() != -1) {
                    DeviceState.CloseHandle(handle);
                }
            }
            return success;
        }

        /// <summary>
        /// Empty for raw-input devices and on any read failure. Otherwise it returns the sanitized
        /// null-terminated string read from the device.
        /// </summary>
        public string ReadProductName() {
            if (_usesRawInputHandle) return string.Empty;

            string name;
            try {
                byte[] data;
                // Resolves to the byte overload in the other part of this partial class.
                if (!ReadProductName(out data)) {
                    name = string.Empty;
                } else {
                    name = StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
                }
            } catch (Exception) {
                name = string.Empty;
            }
            return name;
        }

        public string ReadManufacturer() {
            if (_usesRawInputHandle) return string.Empty;

            byte[] data;
            ReadManufacturer(out data);
            return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Reads the manufacturer string into a 255-byte buffer pinned during the native call.
        /// Open, temporary-handle and close handling follow ReadFeatureData.
        /// </summary>
        public bool ReadManufacturer(out byte[] data) {
            if (_usesRawInputHandle) {
                data = null;
                return false;
            }

            data = new byte[MaxStringLength];
            IntPtr handle = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if (IsOpen) {
                        handle = Handle;
                    } else {
                        handle = DeviceState.OpenDeviceHandle(_devicePath, 0u);
                        if (handle.ToInt32() == -1) return false;
                    }

                    GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                    success = HidNativeApi.GetManufacturerString(handle, pinned.AddrOfPinnedObject(), data.Length);
                    GC.KeepAlive(pinned);
                    pinned.Free();
                } catch (Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
                }
            } finally {
                if (!IsOpen && handle.ToInt32() != -1) {
                    DeviceState.CloseHandle(handle);
                }
            }
            return success;
        }

        public string ReadSerialNumber() {
            if (_usesRawInputHandle) return string.Empty;

            byte[] data;
            ReadSerialNumber(out data);
            return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Fetches the serial number through DeviceState. Data is null if no usable handle could be
        /// opened, and the temporary handle is closed afterwards.
        /// </summary>
        public bool ReadSerialNumber(out byte[] data) {
            if (_usesRawInputHandle) {
                data = null;
                return false;
            }

            IntPtr handle = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if (IsOpen) {
                        handle = Handle;
                    } else {
                        handle = DeviceState.OpenDeviceHandle(_devicePath, 0u);
                        if (handle.ToInt32() == -1) {
                            data = null;
                            return false;
                        }
                    }

                    success = DeviceState.GetSerialNumber(handle, out data);
                } catch (Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
                }
            } finally {
                if (!IsOpen && handle.ToInt32() != -1) {
                    DeviceState.CloseHandle(handle);
                }
            }
            return success;
        }

        public string ReadPhysicalDescriptor() {
            return "";
        }

        public bool ReadPhysicalDescriptor(out byte[] data) {
            data = null;
            return false;
        }

        public void Write(byte[] data, WriteCallback callback) {
        }

        public bool Write(byte[] data) {
            return false;
        }

        public bool Write(byte[] data, int timeout) {
            return false;
        }

        public void WriteReport(HidReport report, WriteCallback callback) {
        }

        public bool WriteReport(HidReport report) {
            return false;
        }

        public bool WriteReport(HidReport report, int timeout) {
            return false;
        }

        public HidReport CreateReport() {
            return null;
        }

        public bool WriteFeatureData(byte[] data) {
            return false;
        }

        public ButtonCaps[] ButtonCaps {
            get { return _buttonCaps; }
        }

        public ValueCaps[] ValueCaps {
            get { return _valueCaps; }
        }

        public string SanitizedPath {
            get { return _sanitizedPath; }
        }

        public string InstanceId {
            get { return _instanceId; }
        }

        public string Manufacturer {
            get { return _manufacturer; }
        }

        public int VendorId {
            get { return _hubId; }
        }

        public int ProductId {
            get { return _portId; }
        }

        public bool IsBluetoothDevice {
            get { return _isBluetoothDevice; }
        }

        public string BluetoothDeviceName {
            get { return _bluetoothDeviceName; }
        }

        public bool IsVirtual {
            get { return false; }
        }

        public void Dispose() {
        }

        public bool WriteOutputReportRaw(OutputReport report) {
            return false;
        }

        private byte[] CreateFeatureReportBuffer() {
            // Asks for one byte less than the feature length because CreateBuffer adds it back.
            // For example, a length of 64 gives CreateBuffer(63) and a 64-byte array.
            return CreateBuffer(Caps.FeatureReportByteLength - 1);
        }

        /// <summary>
        /// Array.Resize on a null reference allocates a new zeroed array of size + 1 bytes.
        /// </summary>
        private static byte[] CreateBuffer(int size) {
            byte[] buffer = null;
            Array.Resize(ref buffer, size + 1);
            return buffer;
        }
    }
}
