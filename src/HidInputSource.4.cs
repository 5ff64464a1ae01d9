/*
 * Turns HID game controllers into Joystick objects through Windows Raw Input, and routes raw mouse
 * and keyboard messages to the shared mouse and keyboard sources passed to the constructor.
 * Joysticks come from two passes: Raw Input devices first, then the configured HID device list for
 * devices the first pass gave up. A refresh builds a pending list under _lock, and ReleaseDevices
 * merges, sorts and renumbers that list into the live one. Mouse and keyboard registrations target
 * a hidden message window, and Update keeps them there. They are handed to another window when the
 * editor loses focus or the source is disposed.
 */
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

internal class HidInputSource : System.IDisposable, Rewired.Interfaces.IInputSource {

    #region Private Fields

    /// <summary>
    /// Live joystick list. MergeJoysticks clears and refills this same instance, so
    /// _joysticksReadOnly keeps seeing current contents. Assigning a new list here would leave that
    /// wrapper stale.
    /// </summary>
    private List<Joystick> _joysticks;
    /// <summary>
    /// Filled by TryRefreshJoysticks and consumed by ReleaseDevices, both under _lock.
    /// </summary>
    private List<Joystick> _pendingJoysticks;
    private ReadOnlyCollection<Joystick> _joysticksReadOnly;
    private RewiredMouseSource _mouseSource;
    private RawKeyboardSource _keyboardSource;
    private Rewired.Data.ConfigVars _configVars;
    private Rewired.Config.UpdateLoopSetting _updateLoopSetting;
    private readonly bool _isEditor;
    private readonly bool _handleJoysticks;
    private readonly bool _handleMouse;
    private readonly bool _handleKeyboard;
    private readonly bool _useCustomDrivers;
    /// <summary>
    /// Mirrors what the mouse source was last told. Only a change of this flag triggers
    /// _mouseSource.ResetState, so repeated registrations don't reset mouse state.
    /// </summary>
    private bool _mouseRegistered;
    /// <summary>
    /// Keyboard counterpart of _mouseRegistered: only a change of this flag calls
    /// _keyboardSource.OnPauseStateChanged.
    /// </summary>
    private bool _keyboardRegistered;
    /// <summary>
    /// Set by the connect and disconnect notifications when joysticks are handled; cleared by
    /// ReleaseDevices.
    /// </summary>
    private bool _devicesChanged;
    /// <summary>
    /// Baseline for HasDeviceCountChanged. Set by each enumeration and by each detected change.
    /// </summary>
    private int _lastDeviceCount;
    /// <summary>
    /// Guards the hand-off of _pendingJoysticks to _joysticks and the teardown in ReleaseResources.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Every registration path checks this; only in Window mode is the message window created and
    /// targeted.
    /// </summary>
    private readonly RawInputMode _inputMode;
    /// <summary>
    /// -1 means no deferred editor registration is pending. InitializeRegistrations sets it to 1 in
    /// the editor, and UpdateEditorRegistrations counts it down to finish registration on a later
    /// Update.
    /// </summary>
    private int _editorRegistrationFrames = -1;
    /// <summary>
    /// Scratch buffer for the process's current Raw Input registrations, sized for 100 entries.
    /// Allocated only when the mouse or keyboard is handled.
    /// </summary>
    private RawInputDeviceBuffer _registeredDevices;
    /// <summary>
    /// Last window other than the message window found holding the mouse registration. Used as a
    /// fallback target when none is found.
    /// </summary>
    private System.IntPtr _mouseTargetWindow;
    /// <summary>
    /// Keyboard counterpart of _mouseTargetWindow.
    /// </summary>
    private System.IntPtr _keyboardTargetWindow;
    /// <summary>
    /// Polled through _valueWatchers on each Update; a change raises OnForegroundWindowChanged.
    /// </summary>
    private ValueWatcher<System.IntPtr> _foregroundWindowWatcher;
    private ValueWatcher[] _valueWatchers;
    private double _lastRegistrationCheckTime;
    /// <summary>
    /// Hidden window that receives Raw Input for every usage registered with its handle.
    /// </summary>
    private MessageWindow _messageWindow;
    /// <summary>
    /// Window procedure taken from WindowHook after registration. WndProc forwards each message to
    /// it.
    /// </summary>
    private WndProcCallback _previousWndProc;
    /// <summary>
    /// Query passed by reference to the device-count call in GetCurrentDeviceCount.
    /// </summary>
    private static NativeInterop.NativeDeviceInfo _deviceQuery;
    private NativeInterop.NativeDeviceInfoFactory _deviceInfo;
    /// <summary>
    /// Native buffer sized for the device-info struct, with that size written at offset 0 before
    /// use.
    /// </summary>
    private NativeBuffer _deviceInfoBuffer;
    /// <summary>
    /// Single reused event. Every mouse message overwrites it, so receivers must not keep the
    /// reference past the call.
    /// </summary>
    private readonly RawInputEvent _mouseEvent = new RawInputEvent();
    /// <summary>
    /// Single reused key event, overwritten by every keyboard message in the same way.
    /// </summary>
    private readonly RawKeyEvent _keyEvent = new RawKeyEvent();
    /// <summary>
    /// Set at the end of ReleaseResources. It makes later calls no-ops and makes WndProc stop
    /// forwarding.
    /// </summary>
    private bool _disposed;

    #endregion

    // HID usages handled as joysticks
    private static UsageFilter[] _supportedUsages = new UsageFilter[] {
        new UsageFilter(1, 4), // joystick
        new UsageFilter(1, 5), // gamepad
        new UsageFilter(1, 8), // multi-axis controller
        new UsageFilter(12, 1)  // consumer control
    };

    /// <summary>
    /// Setup order matters: watchers and flags first, then the message window and registrations,
    /// then joystick enumeration (which needs the window), and event subscriptions last. Any
    /// failure disposes the partly built object and rethrows.
    /// </summary>
    public HidInputSource(Rewired.Data.ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, RewiredMouseSource unifiedMouse, RawKeyboardSource unifiedKeyboard) {
        try {
            _configVars = configVars;
            _updateLoopSetting = configVars.updateLoop;
            _foregroundWindowWatcher = new ValueWatcher<System.IntPtr>(NativeInput.GetForegroundWindow(), NativeInput.GetForegroundWindow, true);
            _foregroundWindowWatcher.ChangedEvent += OnForegroundWindowChanged;
            _valueWatchers = new ValueWatcher[] { _foregroundWindowWatcher };

            _handleJoysticks = handleJoysticks;
            _useCustomDrivers = useCustomDrivers;
            _mouseSource = unifiedMouse;
            _keyboardSource = unifiedKeyboard;
            _handleMouse = unifiedMouse != null;
            _handleKeyboard = unifiedKeyboard != null;

            _isEditor = ReInput.isEditor;

            _joysticks = new List<Joystick>();
            // Wraps the same list instance, not a copy.
            _joysticksReadOnly = new ReadOnlyCollection<Joystick>(_joysticks);
            _pendingJoysticks = new List<Joystick>();

            // Limits the device-count query to present HID and USB devices, with Bluetooth
            // enumeration off. Size comes from the marshaled struct size.
            _deviceQuery = new NativeInterop.NativeDeviceInfo() {
                Size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeDeviceInfo)),
                EnumerateHid = true,
                EnumerateUsb = true,
                EnumerateBluetooth = false,
                PresentOnly = true,
                Context = System.IntPtr.Zero
            };
            _deviceInfo = NativeInterop.NativeDeviceInfoFactory.Create();
            _deviceInfoBuffer = new NativeBuffer((int)_deviceInfo.Size);
            // Writes the struct size into the first field of the native buffer, at offset 0.
            _deviceInfoBuffer.Write(_deviceInfo.Size, 0);

            // Create the message window first
            if (_inputMode == RawInputMode.Window) {
                // Must come before InitializeRegistrations, because every registration targets
                // this window's handle.
                CreateMessageWindow(WndProc);
                InitializeRegistrations();
            }

            if (handleJoysticks) {
                try {
                    PrepareInput();
                    // The first enumeration passes true and merges into the empty list. The result
                    // is sorted and given joystick ids 0 to n-1.
                    MergeJoysticks(ref _joysticks, EnumerateJoysticks(true));
                } catch (System.Exception ex) {
                    // An exception whose Data holds "sandbox" under key 1 only adds a warning. It
                    // is still rethrown and reaches the outer catch, which disposes.
                    if (ex.Data != null && ex.Data.Contains(1)) {
                        string reason = ex.Data[1] as string;
                        if (reason == "sandbox") {
                            Rewired.Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            // Subscribed only after enumeration, so no HID report is looked up against a
            // half-built list.
            SubscribeInputEvents();
            ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChanged;
        } catch (System.Exception ex) {
            // Runs on partly initialized state; ReleaseResources checks _joysticks, _messageWindow
            // and the buffers for null.
            Dispose();
            throw ex;
        }
    }

    #region IInputSource Support

    public void PrepareInput() {
    }

    /// <summary>
    /// Call once after each TryRefreshJoysticks. The pending list is cleared after merging, so a
    /// second call would merge an empty list, which disposes and removes every current joystick.
    /// </summary>
    public void ReleaseDevices() {
        if (_handleJoysticks) {
            lock (_lock) {
                MergeJoysticks(ref _joysticks, _pendingJoysticks);
                _pendingJoysticks.Clear();
            }
        }
        if (_handleKeyboard) {
            // The keyboard registration is renewed on every device release, even without a
            // joystick change.
            RegisterKeyboard();
        }
        _devicesChanged = false;
    }

    /// <summary>
    /// Holds _lock for the whole call, including the 250 ms sleep when HID is available, so
    /// ReleaseDevices blocks until enumeration ends. The result waits in _pendingJoysticks until
    /// ReleaseDevices merges it.
    /// </summary>
    public bool TryRefreshJoysticks() {
        lock (_lock) {
            if (CheckHidAvailable()) {
                System.Threading.Thread.Sleep(250);
            }
            _pendingJoysticks = EnumerateJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Example: with a baseline of 3, a count of 4 stores 4 and returns true; the next call seeing
    /// 4 returns false. A failed count reads as 0, which also counts as a change.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int count = GetCurrentDeviceCount();
        if (count == _lastDeviceCount) return false;
        _lastDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from the lookup is swallowed and reported as unavailable.
    /// </summary>
    public bool CheckHidAvailable() {
        try {
            return ConfigLookup.CheckHidAvailable();
        } catch {
        }
        return false;
    }

    /// <summary>
    /// Only records that devices changed; re-enumeration happens through TryRefreshJoysticks and
    /// ReleaseDevices.
    /// </summary>
    public void SystemDeviceDisconnected() {
        if (_handleJoysticks) {
            _devicesChanged = true;
        }
    }

    public void SystemDeviceConnected() {
        if (_handleJoysticks) {
            _devicesChanged = true;
        }
    }

    /// <summary>
    /// Polls the watchers first, so a foreground-window change is handled before the registration
    /// checks below.
    /// </summary>
    public void Update() {
        for (int i = 0; i < _valueWatchers.Length; i++) {
            _valueWatchers[i].Update();
        }
        if (_editorRegistrationFrames >= 0) {
            UpdateEditorRegistrations();
        }

        if (_isEditor) {
            // In the editor, focus handling waits until the deferred registration has finished and
            // reset the counter to -1.
            if (_editorRegistrationFrames >= 0) return;
            if (_handleKeyboard || _handleMouse) UpdateEditorFocus();
        } else {
            // Outside the editor, registrations are checked at most once per second;
            // CheckRegistrations does the throttling.
            if (_handleKeyboard || _handleMouse) CheckRegistrations();
        }
    }

    /// <summary>
    /// Takes the count once and skips null slots. The list must not change while this loop runs,
    /// which is why merges happen only in ReleaseDevices.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop) {
        if (!_handleJoysticks) return;
        int count = _joysticks.Count;
        for (int i = 0; i < count; i++) {
            IHidJoystick joystick = _joysticks[i];
            if (joystick == null) continue;
            joystick.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if (!_handleJoysticks) return;
        int count = _joysticks.Count;
        for (int i = 0; i < count; i++) {
            IHidJoystick joystick = _joysticks[i];
            if (joystick == null) continue;
            joystick.UpdateFinished();
        }
    }

    /// <summary>
    /// ReadOnlyCollection&lt;Joystick&gt; implements IList&lt;Joystick&gt;, so the as-cast gives
    /// the live view only when T is Joystick; other T yield null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return _joysticksReadOnly as IList<T>;
    }

    #endregion

    #region Joysticks

    /// <summary>
    /// Pass one builds joysticks from Raw Input HID entries and records each claimed device path.
    /// Pass two builds joysticks from ConfigLookup entries not already claimed. Failures in one
    /// device are logged and skipped, so the others still load.
    /// </summary>
    private List<Joystick> EnumerateJoysticks(bool includeAll) {
        if (!_handleJoysticks) return new List<Joystick>();
        // Registers the HID usages with the message window (Window mode only) before devices are
        // read.
        RegisterHidDevices();

        List<RawDeviceEntry> rawDevices = null;
        List<Joystick> joysticks = new List<Joystick>();
        // Resets the HasDeviceCountChanged baseline so the enumeration itself isn't reported as a
        // change.
        _lastDeviceCount = GetDeviceCount();

        rawDevices = RawInputApi.GetDeviceList(includeAll);
        if (rawDevices == null) rawDevices = new List<RawDeviceEntry>();

        IList<ConfigLookup.DeviceEntry> devices;
        try {
            // If the lookup fails, an empty list stands in: the Raw Input pass still runs and the
            // second pass adds nothing.
            devices = ConfigLookup.GetDeviceList();
        } catch (System.Exception ex) {
            devices = new List<ConfigLookup.DeviceEntry>();
            Rewired.Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        // Normalized paths taken by pass one. Pass two compares against them without regard to
        // case.
        List<string> paths = new List<string>();
        // Advances only when a joystick is created, so ids stay dense. Example: device A rejected,
        // B created with 0, C created with 1.
        int nextId = 0;

        for (int i = 0; i < rawDevices.Count; i++) {
            Joystick joystick = null;
            try {
                RawDeviceEntry entry = rawDevices[i];
                if (entry == null) continue;
                if (entry.DeviceType != MouseSettingKeys.Hid) continue;
                RawHidDeviceEntry hidEntry = entry as RawHidDeviceEntry;
                if (hidEntry == null) continue;
                joystick = CreateRawInputJoystick(entry.Handle, hidEntry, devices, paths, nextId);
                if (joystick == null) continue;
                joysticks.Add(joystick);
                nextId++;
            } catch (System.Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput on, pass two never runs, so devices that pass one left for the alternate
        // path get no joystick.
        if (_configVars.useXInput) return joysticks;

        for (int index = 0; index < devices.Count; index++) {
            Joystick joystick = null;
            try {
                // List.Find returns null when no path matches, and pass one never records an empty
                // path. So the check is true only for a claimed device.
                if (!string.IsNullOrEmpty(paths.Find(path => path.Equals(devices[index].Path, System.StringComparison.OrdinalIgnoreCase)))) continue;
                joystick = CreateEnumeratedJoystick(devices[index], nextId);
                if (joystick == null) continue;
                joysticks.Add(joystick);
                nextId++;
            } catch (System.Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }

        return joysticks;
    }

    /// <summary>
    /// Incoming joysticks are sorted and renumbered, and current ones missing from incoming are
    /// disposed. The list object stays the same unless it was null.
    /// </summary>
    private static void MergeJoysticks(ref List<Joystick> current, List<Joystick> incoming) {
        if (current == null) current = new List<Joystick>();
        if (incoming == null) incoming = new List<Joystick>();

        // An empty incoming list disposes every current joystick.
        if (incoming.Count == 0) {
            current.ForEach(joystick => joystick.Dispose());
            current.Clear();
            return;
        }

        int incomingCount = incoming.Count;
        int currentCount = current.Count;
        Joystick[] sorted = incoming.ToArray();
        if (sorted.Length > 0) {
            System.Array.Sort(sorted, CompareJoysticks);
        }

        // Dispose of joysticks that are no longer present
        for (int i = 0; i < currentCount; i++) {
            Joystick existing = current[i];
            // A current joystick survives if some incoming joystick has the same Id.
            // CreateJoystickInstance hands back reused objects, and those are in both lists.
            if (existing == null || System.Array.Find(sorted, x => ((IHidJoystick)x).Id == ((IHidJoystick)existing).Id) != null) continue;
            existing.Dispose();
        }

        // Cleared in place so _joysticksReadOnly stays attached.
        current.Clear();
        for (int i = 0; i < incomingCount; i++) {
            if (sorted[i] == null) continue;
            // Joystick ids are reassigned from sorted position, so a device's id can change
            // between merges.
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Rejects unsupported usages and empty paths. It records the path as claimed, resolves an
    /// IHidDevice (configured entry first, then a raw-handle HidDevice), and drops joysticks and
    /// gamepads that need the alternate API.
    /// </summary>
    private Joystick CreateRawInputJoystick(System.IntPtr handle, RawHidDeviceEntry entry, IList<ConfigLookup.DeviceEntry> devices, List<string> paths, int id) {
        ushort usagePage = (ushort)entry.UsagePage;
        ushort usage = (ushort)entry.Usage;
        string deviceName = entry.DeviceName;

        bool supported = IsSupportedUsage(usagePage, usage);
        if (!supported) return null;

        string path = InputCodeConverter.NormalizeDevicePath(deviceName);
        if (string.IsNullOrEmpty(path)) return null;

        // Recorded before the checks below. A device later rejected by the XInput filter or found
        // invalid stays claimed, so pass two won't retry it.
        paths.Add(path);

        IHidDevice device = ConfigLookup.FindDevice(devices, path, System.StringComparison.OrdinalIgnoreCase);
        // The fallback HidDevice reports a null product name and an empty Bluetooth name, and
        // those values feed the check below.
        if (device == null) device = HidDevice.Create(handle, deviceName);

        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string bluetoothName = device.BluetoothDeviceName;
                System.Guid guid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.HidDeviceInfo.VendorId, device.HidDeviceInfo.ProductId);
                // Only here is the claim removed, leaving the device for CreateEnumeratedJoystick.
                if (ConfigFormatter.RequiresAlternateApi(guid, productName, bluetoothName)) {
                    paths.RemoveAt(paths.Count - 1);
                    return null;
                }
            }
        }

        return CreateJoystick(DeviceSource.RawInput, device, handle, usagePage, usage, id);
    }

    /// <summary>
    /// Creates a joystick only for a generic-desktop joystick or gamepad for which
    /// RequiresAlternateApi is true. This is exactly the set that CreateRawInputJoystick gives up;
    /// every other entry returns null.
    /// </summary>
    private Joystick CreateEnumeratedJoystick(ConfigLookup.DeviceEntry entry, int id) {
        DeviceConfig device = ConfigLookup.OpenDevice(entry);
        if (device == null) return null;

        ushort usagePage = (ushort)device.HidInfo.UsagePage;
        ushort usage = (ushort)device.HidInfo.Usage;

        bool supported = IsSupportedUsage(usagePage, usage);
        if (!supported) return null;

        bool useDevice = false;
        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                useDevice = ConfigFormatter.RequiresAlternateApi(
                    Rewired.Utils.MiscTools.CreateHIDProductGuid(device.HidDeviceInfo.VendorId, device.HidDeviceInfo.ProductId),
                    device.ReadProductName(),
                    device.BluetoothDeviceName
                );
            }
        }
        if (!useDevice) return null;

        return CreateJoystick(DeviceSource.Enumerated, device, System.IntPtr.Zero, usagePage, usage, id);
    }

    private Joystick CreateJoystick(DeviceSource source, IHidDevice device, System.IntPtr handle, ushort usagePage, ushort usage, int id) {
        // True for any usage page other than 1, or when IsGameController rejects the usage. Such
        // devices get a joystick only through a custom driver.
        bool requiresCustomDriver = usagePage != 1 || !HidUsages.GenericDesktop.IsGameController(usage);

        if (_configVars.useXInput && usagePage == 1) {
            if (usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string bluetoothName = device.BluetoothDeviceName;
                System.Guid guid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.HidDeviceInfo.VendorId, device.HidDeviceInfo.ProductId);
                bool isXInput = XInputDeviceFilter.IsXInputDevice(device.RawDevicePath, productName, bluetoothName, guid);
                // When XInput is enabled, joysticks and gamepads the XInput filter identifies are
                // skipped here.
                if (isXInput) return null; // handled by XInput
            }
        }

        Joystick joystick = CreateJoystickInstance(source, handle, id, device, _joysticks, requiresCustomDriver);
        // An invalid joystick is disposed, and null is returned.
        if (joystick == null || !joystick.IsValid) {
            if (joystick != null && !joystick.IsValid) joystick.Dispose();
            return null;
        }
        return joystick;
    }

    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for (int i = 0; i < _supportedUsages.Length; i++) {
            if (_supportedUsages[i].UsagePage == usagePage && _supportedUsages[i].Usage == usage) return true;
        }
        return false;
    }

    private int GetDeviceCount() {
        try {
            int count = ConfigLookup.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    private int GetCurrentDeviceCount() {
        try {
            int count = ConfigLookup.GetDeviceCount(ref _deviceQuery, _deviceInfoBuffer);
            return count;
        } catch (System.Exception) {
            return 0;
        }
    }

    /// <summary>
    /// A custom-driver joystick is tried first when custom drivers are on, then a plain
    /// HidJoystick. In both branches an existing joystick with the same DevicePath is reused and
    /// given the new id instead of opening the device again.
    /// </summary>
    private Joystick CreateJoystickInstance(DeviceSource source, System.IntPtr handle, int id, IHidDevice device, List<Joystick> existingJoysticks, bool requiresCustomDriver) {
        // A device that needs a custom driver is rejected outright when custom drivers are off.
        if (requiresCustomDriver && !_useCustomDrivers) return null;

        try {
            if (_useCustomDrivers) {
                if (existingJoysticks != null) {
                    for (int i = 0; i < existingJoysticks.Count; i++) {
                        CustomDriverJoystick existing = existingJoysticks[i] as CustomDriverJoystick;
                        // Matched by DevicePath, and only when the existing joystick still has a
                        // driver.
                        if (existing != null && existing.Driver != null && device.DevicePath == existing.Device.DevicePath) {
                            existing.SetJoystickId(id);
                            return existing;
                        }
                    }
                }

                // The driver is chosen by vendor and product id; a negative id means none is
                // known.
                int driverId = HIDDeviceDriver.FindDriverId(device.HidDeviceInfo.VendorId, device.HidDeviceInfo.ProductId);
                if (driverId >= 0) {
                    // One handler wraps the device's raw write and is passed both to the driver's
                    // init arguments and to the joystick.
                    HidOutputReportHandler reportHandler = new HidOutputReportHandler(device.WriteOutputReportRaw);
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(
                        _updateLoopSetting,
                        device.IsBluetoothDevice ? DeviceConnectionType.Bluetooth : DeviceConnectionType.Wired,
                        65535,
                        -65535,
                        -1,
                        4500,
                        (int)device.HidInfo.InputReportLength,
                        (int)device.HidInfo.OutputReportLength,
                        device.WriteOutputReportRaw,
                        reportHandler.WriteReport
                    ));
                    if (driver != null) {
                        return new CustomDriverJoystick(id, source, handle, device, driver, reportHandler);
                    }
                }
                // With custom drivers on but no driver found, a device that needs one gets
                // nothing; others continue to the plain HidJoystick path.
                if (requiresCustomDriver) return null;
            }
        } catch {
            Rewired.Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try {
            if (existingJoysticks != null) {
                for (int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystick existing = existingJoysticks[i] as HidJoystick;
                    if (existing != null && device.DevicePath == existing.Device.DevicePath) {
                        existing.SetJoystickId(id);
                        return existing;
                    }
                }
            }
            return new HidJoystick(id, source, handle, device);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Linear search run for every HID report. Enumerated joysticks carry a zero handle, and
    /// OnHidInput searches only RawInput ones.
    /// </summary>
    private Joystick FindJoystick(DeviceSource source, System.IntPtr handle) {
        if (_joysticks == null) return null;
        for (int i = 0; i < _joysticks.Count; i++) {
            Joystick joystick = _joysticks[i];
            if (joystick.Source == source && joystick.DeviceHandle == handle) return joystick;
        }
        return null;
    }

    /// <summary>
    /// XInput joysticks sort before the others. Two non-XInput joysticks compare as equal, and
    /// Array.Sort is not stable, so their relative order can vary between merges.
    /// </summary>
    private static int CompareJoysticks(Joystick a, Joystick b) {
        if (!((IHidJoystick)a).Device.IsXInput) return ((IHidJoystick)b).Device.IsXInput ? 1 : 0;
        if (!((IHidJoystick)b).Device.IsXInput) return -1;

        // Two XInput joysticks are ordered by HubId, then PortId. Example: hub 1 port 3 against
        // hub 1 port 2 returns 1, so the port 2 device sorts first.
        int hubA = ((IHidJoystick)a).Device.HubId;
        int hubB = ((IHidJoystick)b).Device.HubId;
        if (hubA < hubB) return -1;
        if (hubA > hubB) return 1;

        int portA = ((IHidJoystick)a).Device.PortId;
        int portB = ((IHidJoystick)b).Device.PortId;
        if (portA < portB) return -1;
        if (portA > portB) return 1;

        return 0;
    }

    #endregion

    #region Device Registration

    /// <summary>
    /// Registers HID usages with the message window.
    /// </summary>
    private void RegisterHidDevices() {
        // All four usages go to the message window with InputSink. One failure aborts the rest and
        // logs a single error.
        if (_inputMode != RawInputMode.Window) return;
        bool failed = false;
        ExecuteAction(() => {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Joystick, RawInputFlags.InputSink, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Gamepad, RawInputFlags.InputSink, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.MultiAxisController, RawInputFlags.InputSink, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.Consumer, HidUsageId.Pointer, RawInputFlags.InputSink, _messageWindow.Handle);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            Rewired.Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Removes the HID usage registrations.
    /// </summary>
    private void UnregisterHidDevices() {
        // Removes the same four usages that RegisterHidDevices adds.
        if (_inputMode != RawInputMode.Window) return;
        bool failed = false;
        ExecuteAction(() => {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Joystick);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Gamepad);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsageId.MultiAxisController);
                RawInputApi.UnregisterDevice(HidUsagePage.Consumer, HidUsageId.Pointer);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            Rewired.Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// Runs in the editor each Update once deferred registration is done. Losing editor focus hands
    /// mouse and keyboard away; regaining it takes them back onto the message window.
    /// </summary>
    private void UpdateEditorFocus() {
        if (!ReInput.isAllowedEditorWindowFocused) {
            if (_mouseRegistered) UnregisterMouse();
            if (_keyboardRegistered) UnregisterKeyboard();
            return;
        }

        // Without the message window, only the registered flags and source states are switched on.
        if (_inputMode != RawInputMode.Window) {
            if (_handleMouse && !_mouseRegistered) RegisterMouse();
            if (_handleKeyboard && !_keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        // The return value is ignored; on failure count stays 0, and the searches below find
        // nothing.
        TryGetHidBufferSize(_registeredDevices, out count);

        if (_handleMouse) {
            System.IntPtr mouseWindow;
            bool mouseWindowMissing = !TryFindRegisteredWindow(ControllerType.Mouse, _registeredDevices, count, out mouseWindow);
            // Re-registers when this source isn't registered, or when another window now holds the
            // mouse registration. If it is registered and no other window holds it, nothing
            // changes.
            if (!_mouseRegistered || !mouseWindowMissing) {
                // When no other window holds it, the last remembered target window is hooked
                // again.
                if (mouseWindow == System.IntPtr.Zero) mouseWindow = _mouseTargetWindow;
                SetMouseTarget(mouseWindow);
            }
        }

        if (_handleKeyboard) {
            System.IntPtr keyboardWindow;
            bool keyboardWindowMissing = !TryFindRegisteredWindow(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow);
            if (!_keyboardRegistered || !keyboardWindowMissing) {
                if (keyboardWindow == System.IntPtr.Zero) keyboardWindow = _keyboardTargetWindow;
                SetKeyboardTarget(keyboardWindow);
            }
        }
    }

    /// <summary>
    /// Player-build counterpart of UpdateEditorFocus. It uses the same re-register condition but
    /// re-targets the current foreground window.
    /// </summary>
    private void CheckRegistrations() {
        double now = ReInput.realTime;
        // Example: with the last check at 10.0, a realTime of 10.5 returns early, and 11.0 runs
        // and stores 11.0.
        if (now < _lastRegistrationCheckTime + 1d) return;
        _lastRegistrationCheckTime = now;

        if (_inputMode != RawInputMode.Window) {
            if (_handleMouse && !_mouseRegistered) RegisterMouse();
            if (_handleKeyboard && !_keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetHidBufferSize(_registeredDevices, out count);

        if (_handleMouse) {
            System.IntPtr mouseWindow;
            bool mouseWindowMissing = !TryFindRegisteredWindow(ControllerType.Mouse, _registeredDevices, count, out mouseWindow);
            if (!_mouseRegistered || !mouseWindowMissing) {
                RefreshMouseTarget();
            }
        }

        if (_handleKeyboard) {
            System.IntPtr keyboardWindow;
            bool keyboardWindowMissing = !TryFindRegisteredWindow(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow);
            if (!_keyboardRegistered || !keyboardWindowMissing) {
                RefreshKeyboardRegistration();
            }
        }
    }

    /// <summary>
    /// Runs on a full-screen mode change. It acts only when another window holds the mouse
    /// registration, and then re-registers the mouse so the mouse state is reset.
    /// </summary>
    private void ResetMouseRegistration() {
        if (_inputMode != RawInputMode.Window) {
            if (_handleMouse && !_mouseRegistered) RegisterMouse();
            return;
        }

        uint count;
        TryGetHidBufferSize(_registeredDevices, out count);
        if (!_handleMouse) return;

        System.IntPtr mouseWindow;
        if (!TryFindRegisteredWindow(ControllerType.Mouse, _registeredDevices, count, out mouseWindow)) return;

        if (_mouseRegistered) {
            // Clearing the flag first makes RegisterMouse, reached through RefreshMouseTarget, see
            // a change and call ResetState(true).
            _mouseRegistered = false;
            _mouseSource.ResetState(false);
        }
        RefreshMouseTarget();
    }

    private void UnregisterMouse() {
        if (_inputMode == RawInputMode.Window) {
            // The window hook is disabled before the registration moves, so the hook stops for the
            // old target.
            WindowHook.SetEnabled(false);
            UnregisterMouseDevice();
        }
        _mouseRegistered = false;
        _mouseSource.ResetState(false);
    }

    /// <summary>
    /// In the editor the target is the window found holding the mouse registration, or else the
    /// remembered one; in a player it is the foreground window.
    /// </summary>
    private void UnregisterMouseDevice() {
        if (!_handleMouse) return;
        if (_inputMode != RawInputMode.Window) return;

        System.IntPtr target;
        if (_isEditor) {
            uint count;
            TryGetHidBufferSize(_registeredDevices, out count);
            System.IntPtr mouseWindow;
            if (TryFindRegisteredWindow(ControllerType.Mouse, _registeredDevices, count, out mouseWindow)) {
                _mouseTargetWindow = mouseWindow;
            }
            target = _mouseTargetWindow;
        } else {
            target = NativeInput.GetForegroundWindow();
        }

        // Hand the mouse over to the target window
        if (target != System.IntPtr.Zero) {
            bool registerFailed = false;
            try {
                // Registering this usage for another window replaces the process's existing mouse
                // registration, which moves it off the message window. A failure here is logged as
                // a failed unregister.
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Mouse, RawInputFlags.InputSink, target);
            } catch {
                registerFailed = true;
            }
            if (registerFailed) {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        // With no target window, the mouse usage is removed entirely, but only if this source had
        // registered it.
        if (_mouseRegistered) {
            bool failed = false;
            ExecuteAction(() => {
                try {
                    RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Mouse);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
        }
    }

    /// <summary>
    /// The message window always takes the mouse registration. A given window is remembered and
    /// hooked only if it is neither zero nor the message window itself.
    /// </summary>
    private void SetMouseTarget(System.IntPtr window) {
        if (_inputMode != RawInputMode.Window) return;
        RegisterMouse();
        if (window != System.IntPtr.Zero && window != _messageWindow.Handle) {
            _mouseTargetWindow = window;
            WindowHook.SetTargetWindow(_mouseTargetWindow, true);
        }
    }

    /// <summary>
    /// Like SetMouseTarget, but it hooks the watcher's current foreground window and doesn't update
    /// _mouseTargetWindow.
    /// </summary>
    private void RefreshMouseTarget() {
        if (_inputMode != RawInputMode.Window) return;
        RegisterMouse();
        WindowHook.SetTargetWindow(_foregroundWindowWatcher.value, true);
    }

    /// <summary>
    /// On failure the flag is cleared and the mouse state reset to false. On success the state is
    /// reset to true only on a change from unregistered.
    /// </summary>
    private void RegisterMouse() {
        if (_inputMode == RawInputMode.Window) {
            bool failed = false;
            ExecuteAction(() => {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Mouse, RawInputFlags.InputSink, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to register mouse.", true);
                _mouseRegistered = false;
                _mouseSource.ResetState(false);
                return;
            }
        }
        if (!_mouseRegistered) {
            _mouseRegistered = true;
            _mouseSource.ResetState(true);
        }
    }

    /// <summary>
    /// Fills the buffer with the process's current Raw Input registrations and returns their count
    /// in count. A null buffer gives a count of 0.
    /// </summary>
    public static bool TryGetHidBufferSize(RawInputDeviceBuffer buffer, out uint count) {
        count = 0u;
        if (buffer == null) return false;
        uint capacity = (uint)buffer.Capacity;
        count = NativeInput.GetRegisteredRawInputDevices((System.IntPtr)buffer, ref capacity, (uint)buffer.ElementSize);
        return count != 0u;
    }

    /// <summary>
    /// Walks count fixed-size entries in the buffer. It returns the first mouse (page 1, usage 2)
    /// or keyboard (page 1, usage 6) registration whose target is neither zero nor the message
    /// window.
    /// </summary>
    private unsafe bool TryFindRegisteredWindow(ControllerType controllerType, RawInputDeviceBuffer buffer, uint count, out System.IntPtr window) {
        window = System.IntPtr.Zero;
        if (buffer == null) return false;

        for (int i = 0; i < count; i++) {
            // Entries are packed back to back, so entry i starts at i times ElementSize.
            System.IntPtr pointer = buffer.GetPointer(i * buffer.ElementSize);
            RawInputDeviceRegistration* entry = (RawInputDeviceRegistration*)pointer.ToPointer();
            switch (controllerType) {
                case ControllerType.Keyboard:
                    if (entry->UsagePage == 1 && entry->Usage == 6 && entry->TargetWindow != System.IntPtr.Zero && entry->TargetWindow != _messageWindow.Handle) {
                        window = entry->TargetWindow;
                        return true;
                    }
                    break;
                case ControllerType.Mouse:
                    if (entry->UsagePage == 1 && entry->Usage == 2 && entry->TargetWindow != System.IntPtr.Zero && entry->TargetWindow != _messageWindow.Handle) {
                        window = entry->TargetWindow;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike SetMouseTarget, it installs no window hook; it only registers the keyboard and
    /// remembers the target window.
    /// </summary>
    private void SetKeyboardTarget(System.IntPtr window) {
        if (_inputMode != RawInputMode.Window) return;
        RegisterKeyboard();
        if (window != System.IntPtr.Zero && window != _messageWindow.Handle) {
            _keyboardTargetWindow = window;
        }
    }

    private void RefreshKeyboardRegistration() {
        if (_inputMode != RawInputMode.Window) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Mirrors RegisterMouse, reporting to the keyboard source through OnPauseStateChanged: false
    /// on failure, true only on a change to registered.
    /// </summary>
    private void RegisterKeyboard() {
        if (_inputMode == RawInputMode.Window) {
            bool failed = false;
            ExecuteAction(() => {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Keyboard, RawInputFlags.InputSink, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to register keyboard.", true);
                _keyboardRegistered = false;
                _keyboardSource.OnPauseStateChanged(false);
                return;
            }
        }
        if (!_keyboardRegistered) {
            _keyboardRegistered = true;
            _keyboardSource.OnPauseStateChanged(true);
        }
    }

    /// <summary>
    /// The flag and the keyboard source's paused state are cleared in every mode; the device is
    /// handed away only in Window mode.
    /// </summary>
    private void UnregisterKeyboard() {
        if (_inputMode == RawInputMode.Window) {
            UnregisterKeyboardDevice();
        }
        _keyboardRegistered = false;
        _keyboardSource.OnPauseStateChanged(false);
    }

    /// <summary>
    /// Mirrors UnregisterMouseDevice for the keyboard usage, with the same choice of target window.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if (!_handleKeyboard) return;
        if (_inputMode != RawInputMode.Window) return;

        System.IntPtr target;
        if (_isEditor) {
            uint count;
            TryGetHidBufferSize(_registeredDevices, out count);
            System.IntPtr keyboardWindow;
            if (TryFindRegisteredWindow(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow)) {
                _keyboardTargetWindow = keyboardWindow;
            }
            target = _keyboardTargetWindow;
        } else {
            target = NativeInput.GetForegroundWindow();
        }

        // Hand the keyboard over to the target window
        if (target != System.IntPtr.Zero) {
            bool registerFailed = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Keyboard, RawInputFlags.InputSink, target);
            } catch {
                registerFailed = true;
            }
            if (registerFailed) {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if (_keyboardRegistered) {
            bool failed = false;
            ExecuteAction(() => {
                try {
                    RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsageId.Keyboard);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
        }
    }

    /// <summary>
    /// Releases mouse first, then the HID usages, then keyboard. Outside Window mode only the mouse
    /// is released.
    /// </summary>
    private void UnregisterAll() {
        if (_inputMode != RawInputMode.Window) {
            if (_handleMouse) UnregisterMouse();
            return;
        }
        if (_handleMouse) UnregisterMouse();
        UnregisterHidDevices();
        if (_handleKeyboard) UnregisterKeyboard();
    }

    /// <summary>
    /// The flags are readonly, so UnsubscribeInputEvents removes exactly the handlers added here.
    /// </summary>
    private void SubscribeInputEvents() {
        if (_handleJoysticks) {
            RawInputApi.HidInput += OnHidInput;
        }
        if (_handleMouse) {
            RawInputApi.MouseInput += OnMouseInput;
        }
        if (_handleKeyboard) {
            RawInputApi.KeyboardInput += OnKeyboardInput;
        }
    }

    private void UnsubscribeInputEvents() {
        if (_handleJoysticks) {
            RawInputApi.HidInput -= OnHidInput;
        }
        if (_handleMouse) {
            RawInputApi.MouseInput -= OnMouseInput;
        }
        if (_handleKeyboard) {
            RawInputApi.KeyboardInput -= OnKeyboardInput;
        }
    }

    #endregion

    #region Message Window

    /// <summary>
    /// Throws if the window can't be made. The constructor's catch then disposes and rethrows.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.WndProcDelegate wndProc) {
        bool failed = false;
        ExecuteAction(() => {
            try {
                _messageWindow = TryCreateMessageWindow(wndProc);
                if (_messageWindow == null) failed = true;
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            throw new System.Exception("Error creating message window.");
        }
    }

    /// <summary>
    /// A window with a zero handle is disposed at once and reported as null.
    /// </summary>
    private static MessageWindow TryCreateMessageWindow(MessageWindow.WndProcDelegate wndProc) {
        MessageWindow window = new MessageWindow("RewiredMesssageWindow", true, wndProc);
        if (window.Handle == System.IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Installs WindowHook and registers the HID usages. In a player it also points mouse and
    /// keyboard at the message window. In the editor that step waits for UpdateEditorRegistrations.
    /// </summary>
    private void InitializeRegistrations() {
        if (_inputMode != RawInputMode.Window) return;

        WindowHook.Initialize();
        if (_handleJoysticks) RegisterHidDevices();

        if (_handleMouse || _handleKeyboard) {
            _registeredDevices = new RawInputDeviceBuffer(RawInputDeviceRegistration.Size, 100);
            // Editor example: the counter is set to 1; the next Update lowers it to 0 and returns,
            // and the Update after that completes the registration.
            if (_isEditor) {
                // Registration is finished in Update once the editor window is ready
                _editorRegistrationFrames = 1;
            } else {
                if (_handleMouse) RefreshMouseTarget();
                if (_handleKeyboard) RefreshKeyboardRegistration();
            }
        }

        // Captured after the registrations above, and later forwarded to by WndProc.
        _previousWndProc = WindowHook.GetWndProc();
    }

    /// <summary>
    /// Finishes deferred editor registration. Windows already holding mouse or keyboard
    /// registrations become the remembered targets, the message window takes both, and the counter
    /// goes back to -1.
    /// </summary>
    private void UpdateEditorRegistrations() {
        if (!_isEditor) return;
        if (_inputMode != RawInputMode.Window) return;

        if (_editorRegistrationFrames > 0) {
            _editorRegistrationFrames--;
            return;
        }

        uint count;
        TryGetHidBufferSize(_registeredDevices, out count);

        if (_handleMouse) {
            System.IntPtr mouseWindow;
            // The return value is ignored. A zero window still registers the mouse, but the
            // remembered target stays unchanged.
            TryFindRegisteredWindow(ControllerType.Mouse, _registeredDevices, count, out mouseWindow);
            SetMouseTarget(mouseWindow);
        }
        if (_handleKeyboard) {
            System.IntPtr keyboardWindow;
            TryFindRegisteredWindow(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow);
            SetKeyboardTarget(keyboardWindow);
        }

        _editorRegistrationFrames = -1;
    }

    /// <summary>
    /// A full-screen toggle re-targets the mouse at the foreground window and renews the keyboard
    /// registration.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen) {
        if (_handleMouse) RefreshMouseTarget();
        if (_handleKeyboard) RegisterKeyboard();
    }

    private void OnFullScreenModeChanged(UnityEngine.FullScreenMode mode) {
        if (_handleMouse) {
            ResetMouseRegistration();
        }
    }

    /// <summary>
    /// In a player, a change of foreground window re-targets the mouse hook and renews the keyboard
    /// registration; the editor relies on UpdateEditorFocus instead.
    /// </summary>
    private void OnForegroundWindowChanged(System.IntPtr window) {
        if (_isEditor) return;
        if (_handleMouse) RefreshMouseTarget();
        if (_handleKeyboard) RefreshKeyboardRegistration();
    }

    /// <summary>
    /// Forwards each message to the captured procedure, but discards its result and always returns
    /// zero. After disposal nothing is forwarded.
    /// </summary>
    private System.IntPtr WndProc(System.IntPtr hwnd, uint msg, System.IntPtr wParam, System.IntPtr lParam) {
        if (_disposed) return System.IntPtr.Zero;
        if (_previousWndProc != null) {
            _previousWndProc(hwnd, msg, wParam, lParam);
        }
        return System.IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action at once on the calling thread.
    /// </summary>
    private void ExecuteAction(System.Action action, bool synchronous) {
        if (action == null) return;
        action();
    }

    #endregion

    #region Input Events

    /// <summary>
    /// Reports are routed only to Raw Input joysticks with a matching device handle. Unknown
    /// handles are ignored, and exceptions are swallowed, so none reaches the RawInputApi event
    /// raiser.
    /// </summary>
    private void OnHidInput(RawHidData data) {
        try {
            Joystick joystick = FindJoystick(DeviceSource.RawInput, data.DeviceHandle);
            if (joystick == null) return;
            joystick.UpdateValue(data.Buffer, data.ReportSize, data.ReportCount, data.Timestamp, 0d);
        } catch {
        }
    }

    /// <summary>
    /// Copies the snapshot into the shared _mouseEvent, so no object is allocated per message.
    /// </summary>
    private void OnMouseInput(RawInputSnapshot snapshot) {
        _mouseEvent.CopyFrom(ref snapshot);
        RouteMouseInput(_mouseEvent);
    }

    private void RouteMouseInput(RawInputEvent inputEvent) {
        try {
            _mouseSource.RouteMouseEvent(inputEvent);
        } catch (System.Exception) {
        }
    }

    /// <summary>
    /// Copies into the shared _keyEvent before routing; exceptions from the keyboard source are
    /// swallowed in RouteKeyboardInput.
    /// </summary>
    private void OnKeyboardInput(RawKeyboardData data) {
        _keyEvent.CopyFrom(ref data);
        RouteKeyboardInput(_keyEvent);
    }

    private void RouteKeyboardInput(RawKeyEvent keyEvent) {
        try {
            _keyboardSource.ProcessKeyEvent(keyEvent);
        } catch {
        }
    }

    #endregion

    #region IDisposable

    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path passes false, so joysticks are not unacquired or disposed there, but
    /// registrations, the window and the sources still are.
    /// </summary>
    ~HidInputSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Runs once; _disposed makes later calls no-ops. Event handlers are removed before the lock,
    /// so no new input arrives while joysticks and registrations are torn down.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if (_disposed) return;

        UnsubscribeInputEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= OnFullScreenModeChanged;

        lock (_lock) {
            if (disposing && _joysticks != null) {
                for (int i = 0; i < _joysticks.Count; i++) {
                    if (_joysticks[i] == null) continue;
                    IHidJoystick joystick = _joysticks[i];
                    joystick.Unacquire();
                    _joysticks[i].Dispose();
                }
            }

            // Registrations are removed while the message window still exists, because
            // unregistering reads its handle.
            UnregisterAll();

            if (_messageWindow != null) {
                _messageWindow.Dispose();
                _messageWindow = null;
            }

            if (_handleMouse && _mouseSource != null) {
                _mouseSource.Dispose();
            }
            if (_handleKeyboard && _keyboardSource != null) {
                _keyboardSource.Dispose();
            }

            // Shuts down the hook that InitializeRegistrations set up with WindowHook.Initialize.
            WindowHook.Shutdown();
        }

        if (_registeredDevices != null) {
            _registeredDevices.Dispose();
        }
        _disposed = true;
    }

    #endregion

    #region Classes

    /// <summary>
    /// A HID usage-page and usage pair that _supportedUsages accepts as a joystick.
    /// </summary>
    private class UsageFilter {
        public ushort UsagePage;
        public ushort Usage;

        public UsageFilter(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }

    /// <summary>
    /// IHidDevice built from a Raw Input handle. Its attributes, capabilities, usages and
    /// collections are read once in the constructor. Product name, serial number, output reports
    /// and open or close are stubs: they return null, empty or false, or do nothing.
    /// </summary>
    internal class HidDevice : System.IDisposable, IHidDevice {

        private System.IntPtr _handle;
        private HidCapabilities _hidInfo;
        private readonly string _description;
        private readonly string _devicePath;
        private readonly string _normalizedPath;
        private readonly string _instanceId;
        private readonly HidAttributes _attributes;
        private readonly string _manufacturer;
        private readonly int _hubId;
        private readonly int _portId;
        private readonly bool _isBluetoothDevice;
        private readonly string _bluetoothDeviceName;
        private readonly HidCapabilities _capabilities;
        private readonly HidUsageInfo[] _usages;
        private readonly HidCollectionInfo[] _collections;

        /// <summary>
        /// Uses the raw path as the instance id as well, so DevicePath and RawDevicePath match. Hub
        /// and port are 0, and the device is marked not Bluetooth.
        /// </summary>
        public static HidDevice Create(System.IntPtr handle, string devicePath) {
            return new HidDevice(handle, devicePath, devicePath, "", "", 0, 0, false, "");
        }

        public HidDevice(System.IntPtr deviceHandle, string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName) {
            _handle = deviceHandle;
            _hidInfo = DeviceConfig.GetCapabilities(_handle);
            _devicePath = devicePath;
            _normalizedPath = InputCodeConverter.NormalizeDevicePath(devicePath);
            _instanceId = instanceId;
            _description = Rewired.Utils.StringTools.SanitizeDeviceString(description);
            _manufacturer = Rewired.Utils.StringTools.SanitizeDeviceString(manufacturer);
            _hubId = hubId;
            _portId = portId;
            _isBluetoothDevice = isBluetoothDevice;
            _bluetoothDeviceName = Rewired.Utils.StringTools.SanitizeDeviceString(bluetoothDeviceName);

            System.IntPtr handle = _handle;
            try {
                _attributes = DeviceConfig.GetAttributes(handle);
                _capabilities = DeviceConfig.GetCapabilities(handle);
                _usages = DeviceConfig.GetUsages(handle, 0, _capabilities.UsageCount);
                _collections = DeviceConfig.GetCollections(handle, 0, _capabilities.CollectionCount);
            } catch (System.Exception ex) {
                // Any query failure is rethrown with the device path and handle in the message and
                // the original exception kept as the inner one.
                throw new System.Exception(string.Format(
                    "Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}",
                    devicePath, handle, ex.Message, ex.StackTrace
                ), ex);
            }
        }

        public System.IntPtr Handle { get { return _handle; } }

        public bool IsConnected { get { return true; } }

        public HidCapabilities HidInfo { get { return _hidInfo; } }

        public HidAttributes HidDeviceInfo { get { return _attributes; } }

        public string RawDevicePath { get { return _devicePath; } }

        public void OpenDevice() {
        }

        public void CloseDevice() {
        }

        public string ReadProductName() {
            return null;
        }

        public string ReadSerialNumber() {
            return "";
        }

        public HidUsageInfo[] Usages { get { return _usages; } }

        public HidCollectionInfo[] Collections { get { return _collections; } }

        /// <summary>
        /// Returns the instance id, not the raw path; joystick reuse in CreateJoystickInstance
        /// matches on this value.
        /// </summary>
        public string DevicePath { get { return _instanceId; } }

        public int HubId { get { return _hubId; } }

        public int PortId { get { return _portId; } }

        public bool IsBluetoothDevice { get { return _isBluetoothDevice; } }

        public string BluetoothDeviceName { get { return _bluetoothDeviceName; } }

        /// <summary>
        /// Always false, so CompareJoysticks treats every HidDevice-backed joystick as non-XInput.
        /// </summary>
        public bool IsXInput { get { return false; } }

        public void Dispose() {
        }

        public bool WriteOutputReportRaw(OutputReport report) {
            return false;
        }
    }

    #endregion
}
