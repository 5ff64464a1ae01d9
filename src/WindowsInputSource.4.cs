/*
 * Talks to Windows Raw Input and HID enumeration to find game controllers, and to capture raw
 * mouse and keyboard input through a hidden message window, forwarding device data to joystick
 * objects and to the unified mouse and keyboard sources. The constructor builds the device-count
 * query, creates the message window and registers devices when in message-window mode, then builds
 * the first joystick list. After that, RefreshJoysticks builds a fresh list into a temporary list
 * and ProcessDeviceChanges swaps it into the live list, both under a shared lock. Update polls the
 * foreground window and re-checks mouse and keyboard registrations, which other windows can take
 * away. Raw Input events arrive through RawInputManager and are routed by source handle to
 * joysticks or recorded as mouse and keyboard samples. Dispose or the finalizer unsubscribes,
 * releases registrations and tears down native resources once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class WindowsInputSource : IDisposable, Rewired.Interfaces.IInputSource {

    private const float JOYSTICK_UPDATE_INTERVAL = 0.25f;
    /// <summary>
    /// Seconds of ReInput.realTime between registration checks outside the editor; with the last
    /// check at 10.0, UpdateRegistrations does nothing until realTime reaches 11.0.
    /// </summary>
    private const float REGISTRATION_CHECK_INTERVAL = 1f;

    /// <summary>
    /// Live joystick list, in sorted order, where each entry's joystick id is its position.
    /// _UpdateJoysticksList clears and refills this same list object rather than replacing it, so
    /// the read-only view in _joysticksRO stays attached to it.
    /// </summary>
    private List<IJoystickSource> _joysticks;
    /// <summary>
    /// Holds the result of the last RefreshJoysticks until ProcessDeviceChanges applies it and
    /// clears it; both run under _joysticksSyncRoot.
    /// </summary>
    private List<IJoystickSource> _updateJoystickDataTempList;
    private ReadOnlyCollection<IJoystickSource> _joysticksRO;
    private RewiredMouseSource unifiedMouse;
    private RewiredKeyboardSource unifiedKeyboard;
    private ConfigVars configVars;
    private UpdateLoopSetting updateLoopSetting;
    private readonly bool inEditor;
    private readonly bool handleJoysticks;
    private readonly bool rawMouseEnabled;
    private readonly bool rawKeyboardEnabled;
    private readonly bool useCustomDrivers;
    /// <summary>
    /// True while this source counts as owning the raw mouse; each change of this flag is paired
    /// with unifiedMouse.OnSuspendChanged so the mouse source sees the same state.
    /// </summary>
    private bool _acquiredRawMouse;
    /// <summary>
    /// Keyboard counterpart of _acquiredRawMouse, kept in step with
    /// unifiedKeyboard.OnSuspendChanged.
    /// </summary>
    private bool _acquiredRawKeyboard;
    /// <summary>
    /// Set by the system device connect and disconnect handlers when joysticks are handled; cleared
    /// by ProcessDeviceChanges.
    /// </summary>
    private bool updateJoyDataNow;
    /// <summary>
    /// Last device count seen by HasDeviceCountChanged; _GetJoysticks also resets it from the HID
    /// device count after each enumeration.
    /// </summary>
    private int deviceListCount;
    private readonly RawInputMode rawInputMode;
    /// <summary>
    /// Receives the process's current Raw Input registrations, with room for 100 entries. It is
    /// created only when raw mouse or keyboard is enabled; while it is null, ReadRawInputBuffer
    /// reports zero and TryGetOtherRegistration finds nothing.
    /// </summary>
    private DeviceBuffer registeredDevicesBuffer;
    /// <summary>
    /// Last window other than the message window seen holding the mouse registration; used in the
    /// editor to hand the mouse back to that window.
    /// </summary>
    private IntPtr mouseTargetHwnd;
    /// <summary>
    /// Last window other than the message window seen holding the keyboard registration; used in
    /// the editor to hand the keyboard back.
    /// </summary>
    private IntPtr keyboardTargetHwnd;
    /// <summary>
    /// Tracks the foreground window; Update polls it through foregroundWindowWatchers, and a change
    /// raises OnForegroundWindowChange.
    /// </summary>
    private Rewired.Utils.Classes.Utility.ValueWatcher<IntPtr> foregroundWindowWatcher;
    private Rewired.Utils.Classes.Utility.ValueWatcher[] foregroundWindowWatchers;
    private double lastRegistrationCheckTime;
    private HiddenWindow messageWindow;
    private WindowMessageCallback messageCallback;
    /// <summary>
    /// Count-only query over HID and keyboard devices that leaves out mice, passed by ref to the
    /// device-count call. Because it is static, each construction rewrites it.
    /// </summary>
    private static DeviceListInterop.DeviceListQuery deviceListQuery;
    private DeviceListInterop.DeviceListHeader deviceListHeader;
    /// <summary>
    /// Native buffer sized to the device list header, with the header size written into it before
    /// it is handed to the count query.
    /// </summary>
    private NativeBuffer deviceListNativeBufferCopy;
    private static Rewired.Internal.GUIText debugText;
    /// <summary>
    /// HID (usage page, usage) pairs accepted as joysticks. Page 1 usages 4, 5 and 8 match the
    /// Joystick, Gamepad and MultiAxisController registrations in RegisterHidDevices, and page 12
    /// usage 1 matches ConsumerControl.
    /// </summary>
    private static HidUsageFilter[] supportedUsages = new HidUsageFilter[] {
        new HidUsageFilter(1, 4),
        new HidUsageFilter(1, 5),
        new HidUsageFilter(1, 8),
        new HidUsageFilter(12, 1)
    };
    /// <summary>
    /// Set at the end of ReleaseResources; it makes later release calls return early and makes
    /// WindowProc stop forwarding messages.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Lazily finds or creates a scene object named DebugScreenLog and caches its GUIText. If an
    /// existing object has no GUIText component, null is cached, so the next access searches again.
    /// A created object sits at the origin with lower-left anchoring and left alignment.
    /// </summary>
    public static Rewired.Internal.GUIText DebugLog {
        get {
            if(debugText != null) return debugText;
            UnityEngine.GameObject gameObject = UnityEngine.GameObject.Find("DebugScreenLog");
            if(gameObject != null) {
                debugText = gameObject.GetComponent<Rewired.Internal.GUIText>();
                return debugText;
            }
            gameObject = new UnityEngine.GameObject("DebugScreenLog");
            gameObject.transform.position = UnityEngine.Vector3.zero;
            debugText = gameObject.AddComponent<Rewired.Internal.GUIText>();
            debugText.anchor = UnityEngine.TextAnchor.LowerLeft;
            debugText.alignment = UnityEngine.TextAlignment.Left;
            return debugText;
        }
    }

    /// <summary>
    /// Guards _joysticks and _updateJoystickDataTempList across RefreshJoysticks,
    /// ProcessDeviceChanges and ReleaseResources.
    /// </summary>
    private readonly object _joysticksSyncRoot = new object();
    /// <summary>
    /// -1 means no delayed editor registration is pending. InitializeRawDevices sets it to 1 in the
    /// editor. The first Update lowers it to 0 and returns early; the second Update registers the
    /// mouse and keyboard, resets it to -1 and continues into UpdateEditorRegistrations in that
    /// same call.
    /// </summary>
    private int editorRegistrationDelay = -1;
    /// <summary>
    /// One instance is reused for every raw mouse event; OnRawMouseData overwrites it before
    /// recording it.
    /// </summary>
    private readonly MouseSample mouseSample = new MouseSample();
    /// <summary>
    /// One instance is reused for every raw keyboard event; OnRawKeyboardData overwrites it before
    /// recording it.
    /// </summary>
    private readonly KeyboardInputEvent keyboardEvent = new KeyboardInputEvent();

    // Constructor

    public WindowsInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, RewiredMouseSource unifiedMouse, RewiredKeyboardSource unifiedKeyboard) {
        // Any failure during construction disposes whatever has been set up so far, then throws
        // the exception again.
        try {
            this.configVars = configVars;
            this.updateLoopSetting = configVars.updateLoop;
            // Seeds the watcher with the current foreground window and gives it
            // GetForegroundWindow to poll for later values.
            this.foregroundWindowWatcher = new Rewired.Utils.Classes.Utility.ValueWatcher<IntPtr>(NativeMethods.GetForegroundWindow(), NativeMethods.GetForegroundWindow, true);
            this.foregroundWindowWatcher.ChangedEvent += OnForegroundWindowChange;
            this.foregroundWindowWatchers = new Rewired.Utils.Classes.Utility.ValueWatcher[] { foregroundWindowWatcher };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this.unifiedMouse = unifiedMouse;
            this.unifiedKeyboard = unifiedKeyboard;
            // Raw mouse and keyboard handling is turned on just by passing a non-null unified
            // source; these flags never change afterwards.
            this.rawMouseEnabled = unifiedMouse != null;
            this.rawKeyboardEnabled = unifiedKeyboard != null;

            // Check if editor
            this.inEditor = ReInput.isEditor;

            this._joysticks = new List<IJoystickSource>();
            this._joysticksRO = new ReadOnlyCollection<IJoystickSource>(this._joysticks);
            this._updateJoystickDataTempList = new List<IJoystickSource>();

            deviceListQuery = new DeviceListInterop.DeviceListQuery() {
                Size = (uint)Marshal.SizeOf(typeof(DeviceListInterop.DeviceListQuery)),
                IncludeHid = true,
                IncludeKeyboard = true,
                IncludeMouse = false,
                CountOnly = true,
                Filter = IntPtr.Zero
            };
            // The header and its size-stamped native copy are needed by
            // _GetRawInputDeviceListCount, which HasDeviceCountChanged calls.
            deviceListHeader = DeviceListInterop.DeviceListHeader.Create();
            deviceListNativeBufferCopy = new NativeBuffer((int)deviceListHeader.Size);
            deviceListNativeBufferCopy.Write(deviceListHeader.Size, 0);
            // The hidden window must exist before InitializeRawDevices, because every registration
            // in message-window mode targets its handle.
            if(rawInputMode == RawInputMode.MessageWindow) {
                CreateMessageWindow(WindowProc);
                InitializeRawDevices();
            }
            // The first enumeration passes changeState true to RawInputManager.GetDeviceList,
            // while later refreshes pass false.
            if(handleJoysticks) {
                try {
                    PrepareJoysticks();
                    _UpdateJoysticksList(ref this._joysticks, _GetJoysticks(true));
                } catch(Exception ex) {
                    // Exceptions tagged with Data[1] equal to "sandbox" get an extra warning
                    // before being rethrown; the outer catch then disposes the instance.
                    if(ex.Data != null && ex.Data.Contains(1)) {
                        string exType = ex.Data[1] as string;
                        if(exType == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }
            // Event subscriptions come after the device setup, so handlers only start running once
            // the joystick list and registrations exist.
            SubscribeToRawInputEvents();
            ReInput.ApplicationIsFullScreenChangedEvent += ApplicationIsFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += ApplicationFullScreenModeChanged;
        } catch(Exception ex) {
            Dispose();
            throw ex;
        }
    }

    public void PrepareJoysticks() {
    }

    /// <summary>
    /// Applies the list built by RefreshJoysticks. Call RefreshJoysticks first: the temporary list
    /// is cleared here, so a second call in a row passes an empty list, and _UpdateJoysticksList
    /// then disposes and removes every joystick. When the raw keyboard is enabled, it is also
    /// re-registered on every call.
    /// </summary>
    public void ProcessDeviceChanges() {
        if(handleJoysticks) {
            lock(this._joysticksSyncRoot) {
                _UpdateJoysticksList(ref this._joysticks, this._updateJoystickDataTempList);
                this._updateJoystickDataTempList.Clear();
            }
        }

        if(rawKeyboardEnabled) {
            RegisterKeyboardDevice();
        }
        updateJoyDataNow = false;
    }

    /// <summary>
    /// Builds a new joystick list without touching the live one, waiting 250 ms once if Windows
    /// still reports a HID enumeration in progress. It holds the lock during the wait and always
    /// returns true.
    /// </summary>
    public bool RefreshJoysticks() {
        lock(this._joysticksSyncRoot) {
            if(IsEnumerationPending()) {
                // Wait and make sure all the USB devices have been initialized in Windows
                System.Threading.Thread.Sleep(250);
            }
            _updateJoystickDataTempList = _GetJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Compares a fresh count with the stored one and stores the new value. With 3 stored and 4
    /// found, it stores 4 and returns true; the next call finds 4 and returns false. A failed query
    /// yields 0, which reads as a change whenever a non-zero count was stored.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int newCount = _GetRawInputDeviceListCount();
        if(newCount == deviceListCount) return false;
        deviceListCount = newCount;
        return true;
    }

    /// <summary>
    /// Exceptions from the enumerator are swallowed and treated as no enumeration pending.
    /// </summary>
    public bool IsEnumerationPending() {
        try {
            return HidDeviceEnumerator.IsEnumerationPending();
        } catch {}
        return false;
    }

    public event Action DeviceListChanged {
        add { }
        remove { }
    }

    // Event Handlers

    public void SystemDeviceDisconnected() {
        if(handleJoysticks) {
            updateJoyDataNow = true;
        }
    }

    public void SystemDeviceConnected() {
        if(handleJoysticks) {
            updateJoyDataNow = true;
        }
    }

    /// <summary>
    /// Watchers are polled first, so a foreground-window change is handled before the registration
    /// checks below. In the editor, registration checks are skipped while the delay counter is
    /// still active.
    /// </summary>
    public void Update() {
        for(int i = 0; i < foregroundWindowWatchers.Length; i++) {
            foregroundWindowWatchers[i].Update();
        }

        if(editorRegistrationDelay >= 0) {
            UpdateEditorRegistrationDelay();
        }

        if(inEditor) {
            if(editorRegistrationDelay >= 0) return;
            if(rawKeyboardEnabled || rawMouseEnabled) UpdateEditorRegistrations();
        } else {
            if(rawKeyboardEnabled || rawMouseEnabled) UpdateRegistrations();
        }
    }

    // Interface

    public void UpdateDevices(UpdateLoopType updateLoop) {
        if(!handleJoysticks) return;
        int count = _joysticks.Count;
        for(int i = 0; i < count; i++) {
            IRawInputSource joystick = _joysticks[i];
            if(joystick == null) continue;
            joystick.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if(!handleJoysticks) return;
        int count = _joysticks.Count;
        for(int i = 0; i < count; i++) {
            IRawInputSource joystick = _joysticks[i];
            if(joystick == null) continue;
            joystick.UpdateFinished();
        }
    }

    /// <summary>
    /// IList&lt;T&gt; is invariant, so the result is non-null only when T is exactly
    /// IJoystickSource; any other T gives null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return _joysticksRO as IList<T>;
    }

    // Private joystick control functions

    private List<IJoystickSource> _GetJoysticks(bool changeState) {
        List<RawInputDeviceInfo> rawDevices = null;

        if(!handleJoysticks) return new List<IJoystickSource>();

        // Registers the joystick-type usages with the message window before querying devices.
        RegisterHidDevices();

        List<IJoystickSource> joysticks = new List<IJoystickSource>();
        deviceListCount = _GetHidDeviceCount();
        rawDevices = RawInputManager.GetDeviceList(changeState);
        if(rawDevices == null) rawDevices = new List<RawInputDeviceInfo>();

        IList<HidDeviceEnumerator.DeviceInterface> deviceList;
        try {
            deviceList = HidDeviceEnumerator.GetDeviceInterfaces();
        } catch(Exception ex) {
            deviceList = new List<HidDeviceEnumerator.DeviceInterface>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        List<string> rawInputPaths = new List<string>();
        int joystickIndex = 0;

        for(int i = 0; i < rawDevices.Count; i++) {
            IJoystickSource joystick = null;
            try {
                RawInputDeviceInfo deviceInfo = rawDevices[i];
                if(rawDevices[i] == null) continue;
                if(deviceInfo.DeviceType != ConfigKey.Hid) continue;
                RawInputHidInfo hidInfo = deviceInfo as RawInputHidInfo;
                if(hidInfo == null) continue;
                joystick = _CreateRawInputJoystick(deviceInfo.DeviceHandle, hidInfo, deviceList, rawInputPaths, joystickIndex);
                if(joystick == null) continue;
                joysticks.Add(joystick);
                joystickIndex++;
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput enabled, the HID-only second pass is skipped entirely.
        if(configVars.useXInput) return joysticks;

        // Load the rest of the joystick devices

        for(int i = 0; i < deviceList.Count; i++) {
            IJoystickSource joystick = null;
            try {
                // Copies i into index so the lambda below captures the value for this iteration.
                int index = i;
                // Skips interfaces whose path, compared case-insensitively, was already claimed in
                // the Raw Input pass; List.Find returns null when nothing matches, so unclaimed
                // paths fall through.
                if(!string.IsNullOrEmpty(rawInputPaths.Find(path => path.Equals(deviceList[index].DevicePath, StringComparison.OrdinalIgnoreCase)))) continue;
                joystick = _CreateHidJoystick(deviceList[i], joystickIndex);
                if(joystick == null) continue;
                joysticks.Add(joystick);
                joystickIndex++;
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }

        return joysticks;
    }

    /// <summary>
    /// Reconciles the live list with a new one. An empty new list disposes and removes everything.
    /// Otherwise the new entries are sorted, old entries whose Identifier is missing from the new
    /// set are disposed, and the list is refilled in sorted order with each id set to its sorted
    /// position. Reused objects appear in both lists and survive. For example, new [B (group 2), A
    /// (group 1)] sorts to [A, B], giving A id 0 and B id 1.
    /// </summary>
    private static void _UpdateJoysticksList(ref List<IJoystickSource> joysticks, List<IJoystickSource> newJoysticks) {
        if(joysticks == null) joysticks = new List<IJoystickSource>();
        if(newJoysticks == null) newJoysticks = new List<IJoystickSource>();

        if(newJoysticks.Count == 0) {
            joysticks.ForEach(DisposeJoystick);
            joysticks.Clear();
            return;
        }

        int newCount = newJoysticks.Count;
        int oldCount = joysticks.Count;
        IJoystickSource[] sorted = newJoysticks.ToArray();
        if(sorted.Length > 0) {
            // Array.Sort is not stable, so entries that compare equal can come out in any order
            // between refreshes.
            Array.Sort(sorted, CompareJoystickIds);
        }

        // Dispose joysticks that are no longer present
        for(int i = 0; i < oldCount; i++) {
            IJoystickSource oldJoystick = joysticks[i];
            if(oldJoystick == null) continue;
            if(Array.Find(sorted, j => ((IRawInputSource)j).Identifier == ((IRawInputSource)oldJoystick).Identifier) != null) continue;
            oldJoystick.Dispose();
        }

        joysticks.Clear();
        for(int i = 0; i < newCount; i++) {
            if(sorted[i] == null) continue;
            sorted[i].SetJoystickId(i);
            joysticks.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Builds RawInputHidInfo entries straight from HID enumeration, with a zero device handle. A
    /// device that throws is skipped, and an enumeration failure returns whatever was collected up
    /// to that point.
    /// </summary>
    private List<RawInputDeviceInfo> _GetHidDeviceInfoList() {
        List<RawInputDeviceInfo> list = new List<RawInputDeviceInfo>();
        try {
            foreach(HidDevice device in HidDeviceEnumerator.GetDevices()) {
                try {
                    RawInputHidInfo info = new RawInputHidInfo();
                    info.DevicePath = DeviceChangeConverter.NormalizeDevicePath(device.DevicePath);
                    info.DeviceType = ConfigKey.Hid;
                    info.DeviceHandle = IntPtr.Zero;
                    info.ProductId = device.Attributes.ProductId;
                    info.VendorId = device.Attributes.VendorId;
                    info.VersionNumber = device.Attributes.VersionNumber;
                    info.UsagePage = (HidUsagePage)device.Capabilities.UsagePage;
                    info.Usage = (HidUsage)device.Capabilities.Usage;
                    list.Add(info);
                } catch {
                }
            }
        } catch {
        }
        return list;
    }

    /// <summary>
    /// Claims the device path before opening the device, so the HID pass will not open it again
    /// even when this method then returns null. The claim is only released for joystick or gamepad
    /// devices that DirectHidDevices handles, so those are created by the HID pass instead.
    /// </summary>
    private IJoystickSource _CreateRawInputJoystick(IntPtr deviceHandle, RawInputHidInfo hidInfo, IList<HidDeviceEnumerator.DeviceInterface> deviceList, List<string> rawInputPaths, int joystickIndex) {
        ushort usagePage = (ushort)hidInfo.UsagePage;
        ushort usage = (ushort)hidInfo.Usage;
        string devicePath = hidInfo.DevicePath;
        bool supported = _IsSupportedUsage(usagePage, usage);
        if(!supported) return null;

        string normalizedPath = DeviceChangeConverter.NormalizeDevicePath(devicePath);
        if(string.IsNullOrEmpty(normalizedPath)) return null;
        rawInputPaths.Add(normalizedPath);

        HidDevice device = HidDeviceEnumerator.FindDevice(deviceList, normalizedPath, StringComparison.OrdinalIgnoreCase);
        if(device == null) return null;

        // Usage page 1 with usage 4 or 5 matches the Joystick and Gamepad usages registered in
        // RegisterHidDevices.
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string manufacturer = device.Manufacturer;
                Guid productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                if(DirectHidDevices.IsHandled(productGuid, productName, manufacturer)) {
                    rawInputPaths.RemoveAt(rawInputPaths.Count - 1);
                    return null;
                }
            }
        }
        return _CreateJoystick(SourceKind.RawInput, device, deviceHandle, usagePage, usage, joystickIndex);
    }

    /// <summary>
    /// Opens a device found only through HID enumeration. It keeps it only when it is a joystick or
    /// gamepad that DirectHidDevices handles; any other supported usage leaves handled false and
    /// returns null.
    /// </summary>
    private IJoystickSource _CreateHidJoystick(HidDeviceEnumerator.DeviceInterface deviceInterface, int joystickIndex) {
        HidDevice device = HidDeviceEnumerator.OpenDevice(deviceInterface);
        if(device == null) return null;

        ushort usagePage = (ushort)device.Capabilities.UsagePage;
        ushort usage = (ushort)device.Capabilities.Usage;
        bool supported = _IsSupportedUsage(usagePage, usage);
        if(!supported) return null;

        bool handled = false;
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                handled = DirectHidDevices.IsHandled(MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.Manufacturer);
            }
        }
        if(!handled) return null;

        return _CreateJoystick(SourceKind.Hid, device, IntPtr.Zero, usagePage, usage, joystickIndex);
    }

    /// <summary>
    /// Anything other than a generic-desktop game controller, such as consumer control, needs a
    /// custom driver. When XInput is in use, joystick and gamepad devices detected as XInput are
    /// left out. A joystick with no elements is disposed and dropped.
    /// </summary>
    private IJoystickSource _CreateJoystick(SourceKind sourceKind, HidDevice device, IntPtr sourceHandle, ushort usagePage, ushort usage, int joystickIndex) {
        bool requiresCustomDriver = usagePage != 1 || !HidUsageHelper.GenericDesktop.IsGameController(usage);

        if(configVars.useXInput && usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string manufacturer = device.Manufacturer;
                Guid productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                bool isXInput = XInputDeviceDetector.IsXInputDevice(device.DevicePath, productName, manufacturer, productGuid);
                if(isXInput) return null;
            }
        }

        IJoystickSource joystick = _CreateOrReuseJoystick(sourceKind, sourceHandle, joystickIndex, device, _joysticks, requiresCustomDriver);
        if(joystick == null || !joystick.HasAnyElements) {
            if(joystick != null && !joystick.HasAnyElements) {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear match of the usage pair against supportedUsages.
    /// </summary>
    private bool _IsSupportedUsage(ushort usagePage, ushort usage) {
        for(int i = 0; i < supportedUsages.Length; i++) {
            if(supportedUsages[i].UsagePage != usagePage) continue;
            if(supportedUsages[i].Usage != usage) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Any failure counts as zero devices.
    /// </summary>
    private int _GetHidDeviceCount() {
        try {
            int count = HidDeviceEnumerator.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Any failure counts as zero devices, which HasDeviceCountChanged then treats like any other
    /// count.
    /// </summary>
    private int _GetRawInputDeviceListCount() {
        try {
            int count = HidDeviceEnumerator.GetDeviceCount(ref deviceListQuery, deviceListNativeBufferCopy);
            return count;
        } catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Tries the custom-driver path first when custom drivers are enabled. It reuses an existing
    /// driver-backed joystick with the same InstanceId, otherwise builds one if a driver exists for
    /// the vendor and product ids. A device that needs a custom driver gets null when none is
    /// available. Otherwise it reuses a HidJoystick with the same InstanceId, or creates a new one.
    /// A reused joystick only gets its id updated.
    /// </summary>
    private IJoystickSource _CreateOrReuseJoystick(SourceKind sourceKind, IntPtr sourceHandle, int joystickIndex, HidDevice device, List<IJoystickSource> existingJoysticks, bool requiresCustomDriver) {
        if(requiresCustomDriver && !useCustomDrivers) return null;

        try {
            if(useCustomDrivers) {
                if(existingJoysticks != null) {
                    for(int i = 0; i < existingJoysticks.Count; i++) {
                        CustomDriverJoystick customJoystick = existingJoysticks[i] as CustomDriverJoystick;
                        if(customJoystick != null && customJoystick.Driver != null && device.InstanceId == customJoystick.DeviceInfo.InstanceId) {
                            customJoystick.SetJoystickId(joystickIndex);
                            return customJoystick;
                        }
                    }
                }

                // A negative driver id means no driver is known for this vendor and product pair.
                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
                if(driverId >= 0) {
                    Rewired.HID.HidOutputReportHandler reportHandler = new Rewired.HID.HidOutputReportHandler(device.WriteOutputReport);
                    Rewired.HID.Drivers.HIDDeviceDriver driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(driverId, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(
                        updateLoopSetting,
                        device.IsBluetooth ? Rewired.HID.DeviceConnectionType.Bluetooth : Rewired.HID.DeviceConnectionType.Wired,
                        65535,
                        -65535,
                        -1,
                        4500,
                        (int)device.Capabilities.InputReportByteLength,
                        (int)device.Capabilities.OutputReportByteLength,
                        new Func<Rewired.HID.OutputReport, bool>(device.WriteOutputReport),
                        new Action<Rewired.HID.OutputReport>(reportHandler.WriteReport)
                    ));
                    if(driver != null) {
                        return new CustomDriverJoystick(joystickIndex, sourceKind, sourceHandle, device, driver, reportHandler);
                    }
                }
                if(requiresCustomDriver) return null;
            }
        } catch {
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try {
            if(existingJoysticks != null) {
                for(int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystick hidJoystick = existingJoysticks[i] as HidJoystick;
                    if(hidJoystick != null && device.InstanceId == hidJoystick.DeviceInfo.InstanceId) {
                        hidJoystick.SetJoystickId(joystickIndex);
                        return hidJoystick;
                    }
                }
            }
            return new HidJoystick(joystickIndex, sourceKind, sourceHandle, device);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Returns the first joystick whose kind and native source handle both match, or null.
    /// </summary>
    private IJoystickSource _FindJoystick(SourceKind sourceKind, IntPtr sourceHandle) {
        if(this._joysticks == null) return null;
        for(int i = 0; i < this._joysticks.Count; i++) {
            IJoystickSource joystick = this._joysticks[i];
            if(joystick.SourceKind == sourceKind && joystick.SourceHandle == sourceHandle) return joystick;
        }
        return null;
    }

    /// <summary>
    /// Ordering for joystick ids. An entry with sorting disabled goes after the other. Otherwise a
    /// lower SortGroup comes first, and within a group a lower SortPriority comes first. For
    /// example, groups 0 and 1 put a first; same group with priorities 5 and 2 puts b first.
    /// </summary>
    private static int CompareJoystickIds(IJoystickSource a, IJoystickSource b) {
        if(!((IRawInputSource)a).DeviceInfo.SortEnabled) return 1;
        if(!((IRawInputSource)b).DeviceInfo.SortEnabled) return -1;

        int a_b = ((IRawInputSource)a).DeviceInfo.SortGroup;
        int b_b = ((IRawInputSource)b).DeviceInfo.SortGroup;
        if(a_b < b_b) return -1;
        if(a_b > b_b) return 1;

        int a_p = ((IRawInputSource)a).DeviceInfo.SortPriority;
        int b_p = ((IRawInputSource)b).DeviceInfo.SortPriority;
        if(a_p < b_p) return -1;
        if(a_p > b_p) return 1;
        return 0;
    }

    #region Device Registration

    /// <summary>
    /// Routes the four joystick-type usages to the message window even when it is not in the
    /// foreground. The first failing call skips the rest and logs a single error.
    /// </summary>
    private void RegisterHidDevices() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        bool failed = false;
        ExecuteAction(() => {
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, RawInputDeviceFlags.InputSink, messageWindow.WindowHandle);
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, RawInputDeviceFlags.InputSink, messageWindow.WindowHandle);
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, RawInputDeviceFlags.InputSink, messageWindow.WindowHandle);
                RawInputManager.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, RawInputDeviceFlags.InputSink, messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to register HID devices.", true);
    }

    /// <summary>
    /// Removes the four joystick-type registrations; the first failure skips the rest and logs a
    /// single error.
    /// </summary>
    private void UnregisterHidDevices() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        bool failed = false;
        ExecuteAction(() => {
            try {
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputManager.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to unregister HID devices.", true);
    }

    /// <summary>
    /// Runs on every editor Update once the delay has passed. An unfocused editor window releases
    /// both devices. In message-window mode, a device is registered again when it is not held or
    /// when another window has taken it, and that window is remembered as the handback target. When
    /// no other holder is found, the previously remembered target is kept.
    /// </summary>
    private void UpdateEditorRegistrations() {
        if(!ReInput.isAllowedEditorWindowFocused) {
            if(_acquiredRawMouse) UnregisterMouse();
            if(_acquiredRawKeyboard) UnregisterKeyboard();
            return;
        }

        if(rawInputMode != RawInputMode.MessageWindow) {
            if(rawMouseEnabled && !_acquiredRawMouse) RegisterMouseDevice();
            if(rawKeyboardEnabled && !_acquiredRawKeyboard) RegisterKeyboardDevice();
            return;
        }

        uint count;
        ReadRawInputBuffer(registeredDevicesBuffer, out count);

        if(rawMouseEnabled) {
            IntPtr mouseTarget;
            bool mouseTaken = TryGetOtherRegistration(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
            if(!_acquiredRawMouse || mouseTaken) {
                if(mouseTarget == IntPtr.Zero) mouseTarget = mouseTargetHwnd;
                RegisterMouse(mouseTarget);
            }
        }

        if(rawKeyboardEnabled) {
            IntPtr keyboardTarget;
            bool keyboardTaken = TryGetOtherRegistration(ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
            if(!_acquiredRawKeyboard || keyboardTaken) {
                if(keyboardTarget == IntPtr.Zero) keyboardTarget = keyboardTargetHwnd;
                RegisterKeyboard(keyboardTarget);
            }
        }
    }

    /// <summary>
    /// Throttled to one check per REGISTRATION_CHECK_INTERVAL. Outside message-window mode it only
    /// marks devices as acquired. Otherwise it re-registers the mouse toward the foreground window,
    /// and the keyboard, whenever either is not held or another window holds it.
    /// </summary>
    private void UpdateRegistrations() {
        double now = ReInput.realTime;
        if(now < lastRegistrationCheckTime + REGISTRATION_CHECK_INTERVAL) return;
        lastRegistrationCheckTime = now;

        if(rawInputMode != RawInputMode.MessageWindow) {
            if(rawMouseEnabled && !_acquiredRawMouse) RegisterMouseDevice();
            if(rawKeyboardEnabled && !_acquiredRawKeyboard) RegisterKeyboardDevice();
            return;
        }

        uint count;
        ReadRawInputBuffer(registeredDevicesBuffer, out count);

        if(rawMouseEnabled) {
            IntPtr mouseTarget;
            bool mouseTaken = TryGetOtherRegistration(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
            if(!_acquiredRawMouse || mouseTaken) {
                RegisterMouseToForegroundWindow();
            }
        }

        if(rawKeyboardEnabled) {
            IntPtr keyboardTarget;
            bool keyboardTaken = TryGetOtherRegistration(ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
            if(!_acquiredRawKeyboard || keyboardTaken) {
                RefreshKeyboardRegistration();
            }
        }
    }

    /// <summary>
    /// Acts only when another window has taken the mouse. It clears the acquired flag first, so
    /// RegisterMouseDevice sets it again and the mouse source sees a suspend followed by a resume.
    /// </summary>
    private void RefreshMouseRegistration() {
        if(rawInputMode != RawInputMode.MessageWindow) {
            if(rawMouseEnabled && !_acquiredRawMouse) RegisterMouseDevice();
            return;
        }

        uint count;
        ReadRawInputBuffer(registeredDevicesBuffer, out count);

        IntPtr mouseTarget;
        if(!rawMouseEnabled || !TryGetOtherRegistration(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget)) return;
        if(_acquiredRawMouse) {
            _acquiredRawMouse = false;
            unifiedMouse.OnSuspendChanged(false);
        }
        RegisterMouseToForegroundWindow();
    }

    /// <summary>
    /// Clears the acquired state and notifies the mouse source in every mode, but only releases the
    /// native registration in message-window mode.
    /// </summary>
    private void UnregisterMouse() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            RawMouseCapture.SetEnabled(false);
            UnregisterMouseDevice();
        }
        _acquiredRawMouse = false;
        unifiedMouse.OnSuspendChanged(false);
    }

    /// <summary>
    /// Raw Input keeps one target window per usage for a process, so registering the mouse to
    /// another window moves it away from the message window. In the editor the target is the window
    /// currently or last seen holding it; otherwise it is the foreground window. The mouse is
    /// unregistered outright only when no target window exists and it was acquired.
    /// </summary>
    private void UnregisterMouseDevice() {
        if(!rawMouseEnabled) return;
        if(rawInputMode != RawInputMode.MessageWindow) return;

        IntPtr targetWindow;
        if(inEditor) {
            uint count;
            ReadRawInputBuffer(registeredDevicesBuffer, out count);
            IntPtr registeredTarget;
            if(TryGetOtherRegistration(ControllerType.Mouse, registeredDevicesBuffer, count, out registeredTarget)) {
                mouseTargetHwnd = registeredTarget;
            }
            targetWindow = mouseTargetHwnd;
        } else {
            targetWindow = NativeMethods.GetForegroundWindow();
        }

        if(targetWindow != IntPtr.Zero) {
            // Hand the mouse back to the target window
            bool failed = false;
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, targetWindow);
            } catch {
                failed = true;
            }
            if(failed) Logger.LogError("Failed to unregister mouse.", true);
            return;
        }

        if(_acquiredRawMouse) {
            bool unregisterFailed = false;
            ExecuteAction(() => {
                try {
                    RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
                } catch {
                    unregisterFailed = true;
                }
            }, true);
            if(unregisterFailed) Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    private void RegisterMouse(IntPtr targetWindow) {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterMouseDevice();
        // The message window itself is never stored as the handback target.
        if(targetWindow != IntPtr.Zero && targetWindow != messageWindow.WindowHandle) {
            mouseTargetHwnd = targetWindow;
            RawMouseCapture.SetTargetWindow(mouseTargetHwnd, true);
        }
    }

    /// <summary>
    /// Registers the mouse to the message window, then points RawMouseCapture at the foreground
    /// window as last polled.
    /// </summary>
    private void RegisterMouseToForegroundWindow() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterMouseDevice();
        RawMouseCapture.SetTargetWindow(foregroundWindowWatcher.value, true);
    }

    /// <summary>
    /// Outside message-window mode only the acquired state changes. A failed registration clears
    /// the acquired state and notifies the mouse source. OnSuspendChanged(true) fires only on the
    /// change from not acquired to acquired.
    /// </summary>
    private void RegisterMouseDevice() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            bool failed = false;
            ExecuteAction(() => {
                try {
                    RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register mouse.", true);
                _acquiredRawMouse = false;
                unifiedMouse.OnSuspendChanged(false);
                return;
            }
        }
        if(!_acquiredRawMouse) {
            _acquiredRawMouse = true;
            unifiedMouse.OnSuspendChanged(true);
        }
    }

    /// <summary>
    /// Fills the buffer with the process's registrations, up to its DeviceCount capacity, and
    /// returns whether the reported count is non-zero. A null buffer gives a count of 0 and false.
    /// </summary>
    public static bool ReadRawInputBuffer(DeviceBuffer buffer, out uint count) {
        count = 0u;
        if(buffer == null) return false;
        uint deviceCount = (uint)buffer.DeviceCount;
        count = NativeMethods.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref deviceCount, (uint)buffer.StructSize);
        return count != 0u;
    }

    /// <summary>
    /// Walks count entries, each StructSize bytes apart, looking for the first mouse (page 1, usage
    /// 2) or keyboard (page 1, usage 6) registration whose target is a real window other than the
    /// message window. For example, a keyboard entry targeting window W gives target W and true.
    /// </summary>
    private unsafe bool TryGetOtherRegistration(ControllerType controllerType, DeviceBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if(buffer == null) return false;
        for(int i = 0; i < count; i++) {
            RawInputDeviceEntry* device = (RawInputDeviceEntry*)buffer.GetPointer(i * buffer.StructSize).ToPointer();
            switch(controllerType) {
                case ControllerType.Keyboard:
                    if(device->UsagePage == 1 && device->Usage == 6 && device->Target != IntPtr.Zero && device->Target != messageWindow.WindowHandle) {
                        target = device->Target;
                        return true;
                    }
                    break;
                case ControllerType.Mouse:
                    if(device->UsagePage == 1 && device->Usage == 2 && device->Target != IntPtr.Zero && device->Target != messageWindow.WindowHandle) {
                        target = device->Target;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Logs each registered Raw Input entry using its own 100-entry buffer, which is always
    /// disposed. It stops at the first mouse registration held by another window and returns that
    /// window, or zero.
    /// </summary>
    private unsafe IntPtr LogRegisteredDevices() {
        DeviceBuffer buffer = null;
        try {
            buffer = new DeviceBuffer(RawInputDeviceEntry.Size, 100);
            uint deviceCount = (uint)buffer.DeviceCount;
            uint count = NativeMethods.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref deviceCount, (uint)buffer.StructSize);
            if(count == 0u) return IntPtr.Zero;
            for(int i = 0; i < count; i++) {
                RawInputDeviceEntry* device = (RawInputDeviceEntry*)buffer.GetPointer(i * buffer.StructSize).ToPointer();
                Logger.Log("RI DEVICE " + i);
                Logger.Log("usage = " + device->Usage);
                Logger.Log("usagePage = " + device->UsagePage);
                Logger.Log("flags = " + device->Flags);
                Logger.Log("target = " + device->Target);
                if(device->UsagePage == 1 && device->Usage == 2 && device->Target != IntPtr.Zero && device->Target != messageWindow.WindowHandle) {
                    return device->Target;
                }
            }
            return IntPtr.Zero;
        } catch {
            return IntPtr.Zero;
        } finally {
            if(buffer != null) buffer.Dispose();
        }
    }

    /// <summary>
    /// Keyboard counterpart of RegisterMouse; it only remembers the handback window and does not
    /// redirect capture.
    /// </summary>
    private void RegisterKeyboard(IntPtr targetWindow) {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterKeyboardDevice();
        if(targetWindow != IntPtr.Zero && targetWindow != messageWindow.WindowHandle) {
            keyboardTargetHwnd = targetWindow;
        }
    }

    private void RefreshKeyboardRegistration() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterKeyboardDevice();
    }

    /// <summary>
    /// Mirrors RegisterMouseDevice for the keyboard, including clearing the acquired state on
    /// failure and notifying only on the change to acquired.
    /// </summary>
    private void RegisterKeyboardDevice() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            bool failed = false;
            ExecuteAction(() => {
                try {
                    RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register keyboard.", true);
                _acquiredRawKeyboard = false;
                unifiedKeyboard.OnSuspendChanged(false);
                return;
            }
        }
        if(!_acquiredRawKeyboard) {
            _acquiredRawKeyboard = true;
            unifiedKeyboard.OnSuspendChanged(true);
        }
    }

    /// <summary>
    /// Clears the acquired state and notifies the keyboard source in every mode, but only releases
    /// the native registration in message-window mode.
    /// </summary>
    private void UnregisterKeyboard() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            UnregisterKeyboardDevice();
        }
        _acquiredRawKeyboard = false;
        unifiedKeyboard.OnSuspendChanged(false);
    }

    /// <summary>
    /// Mirrors UnregisterMouseDevice: hands the keyboard to the remembered or foreground window,
    /// and only unregisters outright when there is no window to hand it to.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if(!rawKeyboardEnabled) return;
        if(rawInputMode != RawInputMode.MessageWindow) return;

        IntPtr targetWindow;
        if(!inEditor) {
            targetWindow = NativeMethods.GetForegroundWindow();
        } else {
            uint count;
            ReadRawInputBuffer(registeredDevicesBuffer, out count);
            IntPtr registeredTarget;
            if(TryGetOtherRegistration(ControllerType.Keyboard, registeredDevicesBuffer, count, out registeredTarget)) {
                keyboardTargetHwnd = registeredTarget;
            }
            targetWindow = keyboardTargetHwnd;
        }

        if(targetWindow != IntPtr.Zero) {
            // Hand the keyboard back to the target window
            bool failed = false;
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, targetWindow);
            } catch {
                failed = true;
            }
            if(failed) Logger.LogError("Failed to unregister keyboard.", true);
            return;
        }

        if(_acquiredRawKeyboard) {
            bool unregisterFailed = false;
            ExecuteAction(() => {
                try {
                    RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
                } catch {
                    unregisterFailed = true;
                }
            }, true);
            if(unregisterFailed) Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// Releases the mouse, then the joystick usages, then the keyboard. Outside message-window mode
    /// only the mouse state is reset.
    /// </summary>
    private void UnregisterAll() {
        if(rawInputMode != RawInputMode.MessageWindow) {
            if(rawMouseEnabled) UnregisterMouse();
            return;
        }
        if(rawMouseEnabled) UnregisterMouse();
        UnregisterHidDevices();
        if(rawKeyboardEnabled) UnregisterKeyboard();
    }

    #endregion

    #region Raw Input Events

    /// <summary>
    /// The flags checked here are readonly, so UnsubscribeFromRawInputEvents removes exactly the
    /// handlers added here.
    /// </summary>
    private void SubscribeToRawInputEvents() {
        if(handleJoysticks) {
            RawInputManager.HidReportReceived += OnHidReport;
        }
        if(rawMouseEnabled) {
            RawInputManager.MouseDataReceived += OnRawMouseData;
        }
        if(rawKeyboardEnabled) {
            RawInputManager.KeyboardDataReceived += OnRawKeyboardData;
        }
    }

    private void UnsubscribeFromRawInputEvents() {
        if(handleJoysticks) {
            RawInputManager.HidReportReceived -= OnHidReport;
        }
        if(rawMouseEnabled) {
            RawInputManager.MouseDataReceived -= OnRawMouseData;
        }
        if(rawKeyboardEnabled) {
            RawInputManager.KeyboardDataReceived -= OnRawKeyboardData;
        }
    }

    #endregion

    #region Message Window

    /// <summary>
    /// A null window is turned into an exception, which the constructor catches before disposing
    /// the instance.
    /// </summary>
    private void CreateMessageWindow(HiddenWindow.WndProcDelegate wndProc) {
        bool failed = false;
        ExecuteAction(() => {
            try {
                messageWindow = CreateHiddenWindow(wndProc);
                if(messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true);
        if(failed) throw new Exception("Error creating message window.");
    }

    /// <summary>
    /// A window whose handle is zero is disposed and reported as null.
    /// </summary>
    private static HiddenWindow CreateHiddenWindow(HiddenWindow.WndProcDelegate wndProc) {
        HiddenWindow window = new HiddenWindow("RewiredMesssageWindow", true, wndProc);
        if(window.WindowHandle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// In the editor, mouse and keyboard registration is put off through editorRegistrationDelay;
    /// otherwise the mouse is registered toward the foreground window right away. The message
    /// handler is fetched last, and WindowProc drops messages while it is still null.
    /// </summary>
    private void InitializeRawDevices() {
        if(rawInputMode != RawInputMode.MessageWindow) return;

        RawMouseCapture.Initialize();
        if(handleJoysticks) RegisterHidDevices();

        if(rawMouseEnabled || rawKeyboardEnabled) {
            registeredDevicesBuffer = new DeviceBuffer(RawInputDeviceEntry.Size, 100);
            if(inEditor) {
                editorRegistrationDelay = 1;
            } else {
                if(rawMouseEnabled) RegisterMouseToForegroundWindow();
                if(rawKeyboardEnabled) RefreshKeyboardRegistration();
            }
        }

        messageCallback = RawMouseCapture.GetMessageHandler();
    }

    /// <summary>
    /// Once the countdown reaches zero, it registers each enabled device, passing any other window
    /// found holding it. When none is found, the zero target leaves the remembered handback window
    /// unchanged.
    /// </summary>
    private void UpdateEditorRegistrationDelay() {
        if(!inEditor) return;
        if(rawInputMode != RawInputMode.MessageWindow) return;
        if(editorRegistrationDelay > 0) {
            editorRegistrationDelay--;
            return;
        }

        uint count;
        ReadRawInputBuffer(registeredDevicesBuffer, out count);
        if(rawMouseEnabled) {
            IntPtr mouseTarget;
            TryGetOtherRegistration(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
            RegisterMouse(mouseTarget);
        }
        if(rawKeyboardEnabled) {
            IntPtr keyboardTarget;
            TryGetOtherRegistration(ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
            RegisterKeyboard(keyboardTarget);
        }
        editorRegistrationDelay = -1;
    }

    /// <summary>
    /// Forwards every message to the capture handler until disposal, and returns zero in all cases.
    /// </summary>
    private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(disposed) return IntPtr.Zero;
        if(messageCallback != null) {
            messageCallback(hwnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action right away on the calling thread; a null action does nothing.
    /// </summary>
    private void ExecuteAction(Action action, bool waitForCompletion) {
        if(action == null) return;
        action();
    }

    #endregion

    #region Application Events

    /// <summary>
    /// Switching full screen re-registers the mouse toward the foreground window and re-registers
    /// the keyboard.
    /// </summary>
    private void ApplicationIsFullScreenChanged(bool fullScreen) {
        if(rawMouseEnabled) RegisterMouseToForegroundWindow();
        if(rawKeyboardEnabled) RegisterKeyboardDevice();
    }

    /// <summary>
    /// A full-screen mode change only reclaims the mouse if another window has taken it.
    /// </summary>
    private void ApplicationFullScreenModeChanged(UnityEngine.FullScreenMode mode) {
        if(rawMouseEnabled) RefreshMouseRegistration();
    }

    /// <summary>
    /// Only used outside the editor; in the editor UpdateEditorRegistrations re-checks the
    /// registrations on each Update instead.
    /// </summary>
    private void OnForegroundWindowChange(IntPtr hwnd) {
        if(inEditor) return;
        if(rawMouseEnabled) RegisterMouseToForegroundWindow();
        if(rawKeyboardEnabled) RefreshKeyboardRegistration();
    }

    #endregion

    #region Device Data

    /// <summary>
    /// Routes a HID report to the Raw Input joystick with the same source handle, passing a zero
    /// timestamp. Exceptions are swallowed so a failing joystick cannot break event dispatch.
    /// </summary>
    private void OnHidReport(HidRawReport report) {
        try {
            IJoystickSource joystick = _FindJoystick(SourceKind.RawInput, report.SourceHandle);
            if(joystick == null) return;
            joystick.UpdateValue(report.DeviceHandle, report.DataLength, report.RawValue, report.Sequence, 0d);
        } catch {
        }
    }

    /// <summary>
    /// Same routing as OnHidReport, but it passes the data's own timestamp.
    /// </summary>
    private void OnRawInputSourceData(RawInputSource data) {
        try {
            IJoystickSource joystick = _FindJoystick(SourceKind.RawInput, data.SourceHandle);
            if(joystick == null) return;
            joystick.UpdateValue(data.DeviceHandle, data.DataLength, data.RawValue, data.Sequence, data.Timestamp);
        } catch {
        }
    }

    private void OnRawMouseData(RawMouseData data) {
        mouseSample.Update(ref data);
        RecordMouseSample(mouseSample);
    }

    /// <summary>
    /// Exceptions from the mouse source are swallowed so they do not reach the Raw Input event
    /// dispatch.
    /// </summary>
    private void RecordMouseSample(MouseSample sample) {
        try {
            unifiedMouse.RecordSample(sample);
        } catch(Exception) {
        }
    }

    private void OnRawKeyboardData(RawKeyboardData data) {
        keyboardEvent.Update(ref data);
        RecordKeyboardEvent(keyboardEvent);
    }

    private void RecordKeyboardEvent(KeyboardInputEvent inputEvent) {
        try {
            unifiedKeyboard.RecordSample(inputEvent);
        } catch {
        }
    }

    #endregion

    /// <summary>
    /// Runs the full release, then stops the finalizer from running it again.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer skips joystick disposal but still unregisters devices and disposes the native
    /// resources.
    /// </summary>
    ~WindowsInputSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Runs once. Handlers are removed first so no input arrives during teardown. Joysticks are
    /// unacquired and disposed only when disposing. Registrations are released before the message
    /// window they target is destroyed. The registrations buffer is disposed last because the
    /// unregister paths read it in the editor.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(disposed) return;

        UnsubscribeFromRawInputEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= ApplicationIsFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= ApplicationFullScreenModeChanged;

        lock(_joysticksSyncRoot) {
            if(disposing && _joysticks != null) {
                for(int i = 0; i < _joysticks.Count; i++) {
                    if(_joysticks[i] == null) continue;
                    ((IRawInputSource)_joysticks[i]).Unacquire();
                    _joysticks[i].Dispose();
                }
            }

            UnregisterAll();

            if(this.messageWindow != null) {
                this.messageWindow.Dispose();
                this.messageWindow = null;
            }
            if(rawMouseEnabled && unifiedMouse != null) {
                unifiedMouse.Dispose();
            }
            if(rawKeyboardEnabled && unifiedKeyboard != null) {
                unifiedKeyboard.Dispose();
            }
            RawMouseCapture.Shutdown();
        }

        if(registeredDevicesBuffer != null) {
            registeredDevicesBuffer.Dispose();
        }
        disposed = true;
    }

    /// <summary>
    /// Gives List.ForEach a method that disposes one joystick.
    /// </summary>
    private static void DisposeJoystick(IJoystickSource joystick) {
        joystick.Dispose();
    }

    /// <summary>
    /// One HID usage page and usage pair checked by _IsSupportedUsage.
    /// </summary>
    private class HidUsageFilter {
        public ushort UsagePage;
        public ushort Usage;

        public HidUsageFilter(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }
}
