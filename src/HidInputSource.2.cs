/*
 * Discovers game controllers through Windows Raw Input and direct HID, wraps each one in a
 * joystick object, and forwards raw mouse and keyboard input to the unified mouse and keyboard
 * sources. The constructor watches the application window handle, can create a hidden message
 * window with Raw Input registrations, and merges an initial joystick scan into the live list; if
 * any step throws, everything built so far is disposed and the exception is rethrown. Refreshing
 * takes two calls: ScheduleJoystickRefresh builds a new list under _deviceLock, then
 * ApplyPendingChanges merges it into the list that GetJoysticks exposes. Each frame, Update polls
 * the window handle and, in the editor, moves mouse and keyboard registrations according to focus,
 * while UpdateDevices and UpdateFinished drive every joystick. Incoming Raw Input events reach the
 * matching joystick or unified source, and Dispose hands devices back to the application window
 * before freeing native resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using UnityEngine;
using Logger = Rewired.Logger;

/// <summary>
/// Raw Input Source
/// </summary>
internal class HidInputSource : IDisposable, IInputSource {

    /// <summary>
    /// Live joystick list. MergeControllers clears and refills this same list object rather than
    /// replacing it, so the read-only wrapper below keeps showing its current contents.
    /// </summary>
    private List<IHidJoystick> _joysticks;
    /// <summary>
    /// Holds the result of the latest ScheduleJoystickRefresh until ApplyPendingChanges merges it
    /// into _joysticks; both calls take _deviceLock.
    /// </summary>
    private List<IHidJoystick> _tempControllers;
    /// <summary>
    /// Wraps _joysticks without copying it, so callers see changes but cannot add or remove
    /// entries.
    /// </summary>
    private readonly ReadOnlyCollection<IHidJoystick> _joysticksReadOnly;
    private MouseSource _unifiedMouse;
    private KeyboardSource _unifiedKeyboard;
    private ConfigVars _configVars;
    private Rewired.Config.UpdateLoopSetting _updateLoopSettings;

    private readonly bool _isEditor;
    private readonly bool _handleJoysticks;
    private readonly bool _handleMouse;
    private readonly bool _handleKeyboard;
    private readonly bool _useCustomDrivers;

    private bool _mouseInputInitialized;
    private bool _keyboardInputInitialized;
    /// <summary>
    /// Set when joysticks are handled and a system device is connected or disconnected;
    /// ApplyPendingChanges resets it.
    /// </summary>
    private bool _devicesChanged;
    /// <summary>
    /// Device count from the most recent scan or query; HasDeviceCountChanged compares against it
    /// and updates it.
    /// </summary>
    private int _lastDeviceCount;
    private readonly RawInputMode _mode;
    private NativeStructBuffer _rawInputDeviceBuffer;
    private IntPtr _mouseWindowHandle;
    private IntPtr _keyboardWindowHandle;
    /// <summary>
    /// Polls the application window handle on each Update and raises OnHandleChanged when the
    /// handle differs from the previous value.
    /// </summary>
    private readonly ValueWatcher<IntPtr> _hWndValue;
    /// <summary>
    /// Every watcher in this array is polled at the start of Update; it currently holds only
    /// _hWndValue.
    /// </summary>
    private readonly ValueWatcher[] _valueWatchers;
    private NativeWindow _messageWindow;
    /// <summary>
    /// Window procedure taken from RawInputProcessor once registration is done; WndProc forwards
    /// every message to it.
    /// </summary>
    private WndProcHandler _callbackHandler;
    private static SetupApi.DeviceQuery _deviceQuery;
    private SetupApi.DeviceInterfaceData _deviceInterfaceData;
    private NativeBuffer _deviceInfoBuffer;
    private static Rewired.Internal.GUIText _infoText;
    private bool _isDisposed;
    /// <summary>
    /// Guards the joystick lists across refresh, merge and disposal.
    /// </summary>
    private readonly object _deviceLock = new object();
    /// <summary>
    /// -1 means no delayed editor takeover is pending. Zero or more is a countdown of Update calls
    /// before ProcessDelayedUpdate claims mouse and keyboard.
    /// </summary>
    private int _numDelayedUpdates = -1;
    /// <summary>
    /// One event object is reused for every mouse message and another for every keyboard message,
    /// so handling input allocates nothing; their contents are overwritten by the next message.
    /// </summary>
    private readonly JoystickInputEvent _mouseEvent = new JoystickInputEvent();
    private readonly KeyboardInputEvent _keyboardEvent = new KeyboardInputEvent();

    /// <summary>
    /// Usage page and usage pairs accepted as controllers. IsSupportedUsage checks against this
    /// table in both the Raw Input scan and the direct HID scan.
    /// </summary>
    private static readonly UsagePair[] supportedUsages = new UsagePair[] {
        new UsagePair(1, 4), // joystick
        new UsagePair(1, 5), // gamepad
        new UsagePair(1, 8), // multi-axis controller
        new UsagePair(12, 1), // consumer controller
    };

    /// <summary>
    /// Created on first access and cached in a static field. It reuses a scene object named
    /// DebugScreenLog if one exists, or creates that object with a lower-left aligned text
    /// component.
    /// </summary>
    public static Rewired.Internal.GUIText DebugLog {
        get {
            if(_infoText != null) return _infoText;

            // Try to find a pre-existing object
            GameObject obj = GameObject.Find("DebugScreenLog");
            if(obj == null) {
                obj = new GameObject("DebugScreenLog");
                obj.transform.position = Vector3.zero;
                _infoText = obj.AddComponent<Rewired.Internal.GUIText>();
                _infoText.anchor = TextAnchor.LowerLeft;
                _infoText.alignment = TextAlignment.Left;
            } else {
                // If the existing object has no such component, Unity returns null here, so the
                // next access repeats the search.
                _infoText = obj.GetComponent<Rewired.Internal.GUIText>();
            }

            return _infoText;
        }
    }

    public event Action DevicesChanged;

    #region IInputSource

    /// <summary>
    /// ReadOnlyCollection&lt;IHidJoystick&gt; implements IList&lt;IHidJoystick&gt; only, and
    /// IList&lt;T&gt; is invariant, so this returns the list when T is IHidJoystick and null for
    /// any other T.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return _joysticksReadOnly as IList<T>;
    }

    #endregion

    /// <summary>
    /// Setup order matters: the window watcher comes first, then the lists, then the query
    /// structures, then the message window and registrations, then the first scan, and finally the
    /// event subscriptions, so no input handler runs before the joystick list exists.
    /// </summary>
    public HidInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseSource unifiedMouse, KeyboardSource unifiedKeyboard) {
        try {
            _configVars = configVars;
            _updateLoopSettings = configVars.updateLoop;
            // The watcher starts from the current handle, so it raises a change only when the
            // handle later differs.
            _hWndValue = new ValueWatcher<IntPtr>(WindowUserData.GetWindowHandle(), WindowUserData.GetWindowHandle, true);
            _hWndValue.ChangedEvent += this.OnHandleChanged;
            _valueWatchers = new ValueWatcher[] { _hWndValue };
            _handleJoysticks = handleJoysticks;
            _useCustomDrivers = useCustomDrivers;
            _unifiedMouse = unifiedMouse;
            _unifiedKeyboard = unifiedKeyboard;
            _handleMouse = unifiedMouse != null;
            _handleKeyboard = unifiedKeyboard != null;
            _isEditor = ReInput.isEditor;

            // Create joystick controller list
            _joysticks = new List<IHidJoystick>();
            _joysticksReadOnly = new ReadOnlyCollection<IHidJoystick>(_joysticks);
            _tempControllers = new List<IHidJoystick>();

            // The query descriptor stores its own size in cbSize, as SetupAPI structures require,
            // and asks only for present devices with their interfaces.
            _deviceQuery = new SetupApi.DeviceQuery {
                cbSize = (uint)Marshal.SizeOf(typeof(SetupApi.DeviceQuery)),
                includePresent = true,
                includeInterfaces = true,
                includeAllClasses = false,
                includeProfile = true,
                parentWindow = IntPtr.Zero
            };
            _deviceInterfaceData = SetupApi.DeviceInterfaceData.Create();
            // The buffer is sized to one interface data structure, and its first field is preset
            // to that size before QueryHidDeviceCount passes it on.
            _deviceInfoBuffer = new NativeBuffer((int)_deviceInterfaceData.cbSize);
            _deviceInfoBuffer.Write(_deviceInterfaceData.cbSize, 0);

            // Creating the window and registering devices before the scan means RegisterHidDevices
            // inside GetHidControllers re-registers against an existing window handle.
            if(_mode == RawInputMode.MessageWindow) {
                CreateMessageWindow(WndProc);
                RegisterDevices();
            }

            if(handleJoysticks) {
                try {
                    Initialize();
                    // Passing true marks this as the initial enumeration for
                    // RawInputApi.GetDevices. Because _joysticks starts empty, every device found
                    // here is newly created.
                    MergeControllers(ref _joysticks, GetHidControllers(true));
                } catch(Exception ex) {
                    // An exception whose Data holds the string "sandbox" under key 1 only adds a
                    // warning; the exception is still rethrown.
                    if(ex.Data != null && ex.Data.Contains(1)) {
                        string errorCode = ex.Data[1] as string;
                        if(errorCode == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            RegisterEventHandlers();

            ReInput.ApplicationIsFullScreenChangedEvent += this.OnFullScreenChanged;
        } catch(Exception exc) {
            // Releases whatever the constructor managed to acquire, including event subscriptions
            // and a half-built message window, before the error reaches the caller.
            Dispose();
            throw exc;
        }
    }

    public void Initialize() {
    }

    /// <summary>
    /// Second half of a refresh. It merges the list built by ScheduleJoystickRefresh, disposing
    /// devices that have gone, and empties the pending list so a repeated call does not merge the
    /// same devices twice.
    /// </summary>
    public void ApplyPendingChanges() {
        if(_handleJoysticks) {
            lock(_deviceLock) {
                MergeControllers(ref _joysticks, _tempControllers);
                _tempControllers.Clear();
            }
        }
        if(_handleKeyboard) {
            // Keyboard registration is renewed on every apply, even when only joysticks changed.
            RegisterKeyboard();
        }
        _devicesChanged = false;
    }

    /// <summary>
    /// Builds a fresh controller list while holding the lock and always returns true. Devices
    /// already open are reused by CreateJoystickInstance, so their objects carry over into the
    /// pending list.
    /// </summary>
    public bool ScheduleJoystickRefresh() {
        lock(_deviceLock) {
            if(IsHidChangePending()) {
                Thread.Sleep(250); // sleep for 1/4 second
            }
            // Passing false marks this as a later enumeration rather than the initial one.
            _tempControllers = GetHidControllers(false);
            return true;
        }
    }

    /// <summary>
    /// Example: with _lastDeviceCount at 3, a query returning 4 stores 4 and returns true, and the
    /// next call with 4 returns false. A failing query returns 0, which is reported as a change
    /// whenever the last count was not 0.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int count = QueryHidDeviceCount();
        if(count == _lastDeviceCount) return false;
        _lastDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Exceptions from the catalog are swallowed and treated as no pending change.
    /// </summary>
    public bool IsHidChangePending() {
        try {
            return MappingCatalog.IsHidChangePending();
        } catch {
        }
        return false;
    }

    public void SystemDeviceDisconnected() {
        if(_handleJoysticks) {
            _devicesChanged = true;
        }
    }

    public void SystemDeviceConnected() {
        if(_handleJoysticks) {
            _devicesChanged = true;
        }
    }

    //
    // Update
    //
    public void Update() {
        // Watchers are polled first, so a handle change re-acquires devices before any delayed or
        // editor registration work runs this frame.
        for(int i = 0; i < _valueWatchers.Length; i++) _valueWatchers[i].Update();

        // Example with a countdown of 1: the first Update lowers it to 0 and returns early below.
        // The second Update performs the takeover, sets -1, and continues into editor registration
        // in the same call.
        if(_numDelayedUpdates >= 0) {
            ProcessDelayedUpdate();
        }

        // In a player build nothing more happens here; registrations there follow handle and
        // fullscreen changes instead.
        if(!_isEditor || _numDelayedUpdates >= 0) return;

        if(_handleMouse || _handleKeyboard) {
            UpdateEditorRegistrations();
        }
    }

    /// <summary>
    /// Takes the count once and casts every entry to HidJoystick3, skipping null entries.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop) {
        if(!_handleJoysticks) return; // joysticks not handled
        HidJoystick3 controller;
        int controllerCount = _joysticks.Count;
        for(int i = 0; i < controllerCount; i++) {
            controller = (HidJoystick3)_joysticks[i];
            if(controller == null) continue;
            controller.Update(updateLoop);
        }
    }

    /// <summary>
    /// Same loop as UpdateDevices. It signals the end of the update pass to each joystick.
    /// </summary>
    public void UpdateFinished() {
        if(!_handleJoysticks) return; // joysticks not handled
        HidJoystick3 controller;
        int controllerCount = _joysticks.Count;
        for(int i = 0; i < controllerCount; i++) {
            controller = (HidJoystick3)_joysticks[i];
            if(controller == null) continue;
            controller.UpdateFinished();
        }
    }

    #region HID Controllers

    /// <summary>
    /// Two passes. First, Raw Input devices with a supported usage become Raw Input joysticks, and
    /// their paths are recorded. Then, unless XInput is in use, catalog HID devices whose paths
    /// were not recorded become direct HID joysticks. Ids run from 0 and advance only when a
    /// joystick is actually created.
    /// </summary>
    private List<IHidJoystick> GetHidControllers(bool initial) {
        if(!_handleJoysticks) return new List<IHidJoystick>();

        RegisterHidDevices();

        List<IHidJoystick> controllers = new List<IHidJoystick>();
        // Records the count at scan time, so HasDeviceCountChanged reports only changes that
        // happen after this scan.
        _lastDeviceCount = GetHidDeviceCount();
        List<RawInputDeviceInfo> devices = RawInputApi.GetDevices(initial);
        if(devices == null) devices = new List<RawInputDeviceInfo>();

        IList<MappingCatalog.HidDeviceEntry> hidDevices;
        // If the catalog fails, the scan continues with an empty list, so only Raw Input devices
        // can be found, and since FindMapping then has no entries to match those may yield nothing
        // either.
        try {
            hidDevices = MappingCatalog.GetHidDevices();
        } catch(Exception ex) {
            hidDevices = new List<MappingCatalog.HidDeviceEntry>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        List<string> addedDevicePaths = new List<string>();
        int joystickId = 0;
        for(int i = 0; i < devices.Count; i++) {
            try {
                RawInputDeviceInfo device = devices[i];
                if(device == null || device.Type != RawInputDeviceType.Hid) continue;
                RawInputHidDeviceInfo hidDevice = device as RawInputHidDeviceInfo;
                if(hidDevice == null) continue;
                // A failure for one device is logged, and the loop moves on without advancing the
                // id.
                IHidJoystick joystick = CreateRawInputJoystick(device.Handle, hidDevice, hidDevices, addedDevicePaths, joystickId);
                if(joystick == null) continue;
                controllers.Add(joystick);
                joystickId++;
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput enabled the direct HID pass is skipped entirely.
        if(_configVars.useXInput) return controllers;

        for(int i = 0; i < hidDevices.Count; i++) {
            try {
                // Paths are compared ignoring case. A path claimed by the Raw Input pass is
                // skipped here, so no device is opened twice.
                if(!string.IsNullOrEmpty(addedDevicePaths.Find(path => path.Equals(hidDevices[i].Path, StringComparison.OrdinalIgnoreCase)))) continue;
                IHidJoystick joystick = CreateHidJoystick(hidDevices[i], joystickId);
                if(joystick == null) continue;
                controllers.Add(joystick);
                joystickId++;
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }

        return controllers;
    }

    /// <summary>
    /// If found is empty, every current joystick is disposed and the list is emptied. Otherwise
    /// found is sorted by hub and port, current joysticks whose HardwareId is missing from found
    /// are disposed, and current is refilled in sorted order with ids equal to each joystick's
    /// sorted index.
    /// </summary>
    private static void MergeControllers(ref List<IHidJoystick> current, List<IHidJoystick> found) {
        if(current == null) current = new List<IHidJoystick>();
        if(found == null) found = new List<IHidJoystick>();

        if(found.Count == 0) {
            current.ForEach(joystick => joystick.Dispose());
            current.Clear();
            return;
        }

        int foundCount = found.Count;
        int currentCount = current.Count;
        // Sorting a copy leaves the caller's found list in its original order.
        IHidJoystick[] sorted = found.ToArray();
        if(sorted.Length > 0) {
            Array.Sort(sorted, CompareJoysticks);
        }

        // Dispose controllers that are no longer present
        for(int i = 0; i < currentCount; i++) {
            IHidJoystick existing = current[i];
            if(existing == null) continue;
            // A joystick that was reused for the new list has a matching HardwareId, so it is kept
            // rather than disposed.
            if(Array.Find(sorted, joystick => ((HidJoystick3)joystick).HardwareId == ((HidJoystick3)existing).HardwareId) != null) continue;
            existing.Dispose();
        }

        current.Clear();
        for(int i = 0; i < foundCount; i++) {
            if(sorted[i] == null) continue;
            // Ids come from the sorted position. For example, if the device on hub 0 port 2 sorts
            // ahead of the one on hub 1 port 1, they receive ids 0 and 1. A null entry leaves its
            // index unused.
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Handles one Raw Input device. It returns null for unsupported usages, devices without a path
    /// or mapping, and devices that the reporter says use direct HID.
    /// </summary>
    private IHidJoystick CreateRawInputJoystick(IntPtr deviceHandle, RawInputHidDeviceInfo deviceInfo, IList<MappingCatalog.HidDeviceEntry> hidDevices, List<string> addedDevicePaths, int joystickId) {
        ushort usagePage = (ushort)deviceInfo.UsagePage;
        ushort usage = (ushort)deviceInfo.Usage;
        string deviceName = deviceInfo.DeviceName;
        bool supported = IsSupportedUsage(usagePage, usage);
        if(!supported) return null;

        string devicePath = DeviceNameMapper.GetDevicePath(deviceName);
        if(string.IsNullOrEmpty(devicePath)) return null;
        // The path is recorded before the mapping lookup, so even a device without a mapping is
        // skipped by the direct HID pass.
        addedDevicePaths.Add(devicePath);

        ControllerMapping mapping = MappingCatalog.FindMapping(hidDevices, devicePath, StringComparison.OrdinalIgnoreCase);
        if(mapping == null) return null;

        string productName = mapping.ReadProductName();
        string serialNumber = mapping.SerialNumber;
        Guid productGuid = MiscTools.CreateHIDProductGuid(mapping.Attributes.VendorId, mapping.Attributes.ProductId);
        if(MappingReporter.UsesDirectHid(productGuid, productName, serialNumber)) {
            // A device that uses direct HID is released from the list again, so the second pass in
            // GetHidControllers can open it as a HID joystick instead.
            addedDevicePaths.RemoveAt(addedDevicePaths.Count - 1);
            return null;
        }

        return CreateJoystick(JoystickSourceType.RawInput, mapping, deviceHandle, usagePage, usage, joystickId);
    }

    /// <summary>
    /// The counterpart of CreateRawInputJoystick: it accepts only devices that use direct HID, so
    /// each device goes to exactly one of the two paths.
    /// </summary>
    private IHidJoystick CreateHidJoystick(MappingCatalog.HidDeviceEntry entry, int joystickId) {
        ControllerMapping mapping = MappingCatalog.GetMapping(entry);
        if(mapping == null) return null;

        ushort usagePage = (ushort)mapping.Capabilities.UsagePage;
        ushort usage = (ushort)mapping.Capabilities.Usage;
        bool supported = IsSupportedUsage(usagePage, usage);
        if(!supported) return null;

        bool usesDirectHid = MappingReporter.UsesDirectHid(MiscTools.CreateHIDProductGuid(mapping.Attributes.VendorId, mapping.Attributes.ProductId), mapping.ReadProductName(), mapping.SerialNumber);
        if(!usesDirectHid) return null;

        return CreateJoystick(JoystickSourceType.Hid, mapping, IntPtr.Zero, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Shared final step for both sources. It skips devices detected as XInput when XInput is
    /// enabled, and it disposes and rejects any joystick that reports no controls.
    /// </summary>
    private IHidJoystick CreateJoystick(JoystickSourceType sourceType, ControllerMapping mapping, IntPtr sourceHandle, ushort usagePage, ushort usage, int joystickId) {
        // Example: a consumer control device (page 12) needs a custom driver, whereas a page 1
        // device needs one only when its usage is not a game controller usage.
        bool requireCustomDriver = usagePage != 1 || !HidUsageMapper.GenericDesktop.IsGameControllerUsage(usage);
        string productName = mapping.ReadProductName();
        string serialNumber = mapping.SerialNumber;
        Guid productGuid = MiscTools.CreateHIDProductGuid(mapping.Attributes.VendorId, mapping.Attributes.ProductId);

        if(_configVars.useXInput) {
            bool isXInput = XInputDetector.IsXInputDevice(mapping.DevicePath, productName, serialNumber, productGuid);
            if(isXInput) return null;
        }

        // The live list is passed in, so a device that is already open can be returned as the same
        // object with only its id changed.
        IHidJoystick joystick = CreateJoystickInstance(sourceType, sourceHandle, joystickId, mapping, _joysticks, requireCustomDriver);
        if(joystick == null || !joystick.HasControls) {
            if(joystick != null && !joystick.HasControls) {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear search over the four supportedUsages pairs. For example, (1, 5) is accepted and (1,
    /// 2) is rejected.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for(int i = 0; i < supportedUsages.Length; i++) {
            if(supportedUsages[i].UsagePage == usagePage && supportedUsages[i].Usage == usage) return true;
        }
        return false;
    }

    /// <summary>
    /// Used when scanning. Any exception gives 0.
    /// </summary>
    private int GetHidDeviceCount() {
        try {
            int count = MappingCatalog.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Uses the stored query descriptor and prepared buffer. Any exception gives 0, which
    /// HasDeviceCountChanged treats like any other count.
    /// </summary>
    private int QueryHidDeviceCount() {
        try {
            int count = MappingCatalog.GetDeviceCount(ref _deviceQuery, _deviceInfoBuffer);
            return count;
        } catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Tries custom-driver joysticks first when they are enabled, then falls back to a plain
    /// HidJoystick2. In both paths it reuses an existing joystick whose InstancePath matches, so
    /// the device handle is not reopened.
    /// </summary>
    private IHidJoystick CreateJoystickInstance(JoystickSourceType sourceType, IntPtr sourceHandle, int joystickId, ControllerMapping mapping, List<IHidJoystick> existingJoysticks, bool requireCustomDriver) {
        // A device that needs a driver is dropped outright when custom drivers are disabled.
        if(requireCustomDriver && !_useCustomDrivers) return null;

        try {
            if(_useCustomDrivers) {
                if(existingJoysticks != null) {
                    for(int i = 0; i < existingJoysticks.Count; i++) {
                        HidJoystick existing = existingJoysticks[i] as HidJoystick;
                        // Only an existing joystick that already has a driver is reused here; a
                        // plain joystick for the same path is found later by the fallback search.
                        if(existing != null && existing.Driver != null && mapping.InstancePath == existing.Mapping.InstancePath) {
                            existing.SetJoystickId(joystickId);
                            return existing;
                        }
                    }
                }

                // A negative id means no driver matches this vendor and product pair.
                int driverId = HIDDeviceDriver.FindDriverId(mapping.Attributes.VendorId, mapping.Attributes.ProductId);
                if(driverId >= 0) {
                    // The driver writes output reports through this handler, which calls the
                    // mapping's WriteOutputReport; the same handler is given to the joystick.
                    HidOutputReportHandler outputReportHandler = new HidOutputReportHandler(new HidOutputReportHandler.WriteReportDelegate(mapping.WriteOutputReport));
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(
                        _updateLoopSettings,
                        mapping.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.Wired,
                        65535,
                        -65535,
                        -1,
                        4500,
                        (int)mapping.Capabilities.InputReportByteLength,
                        (int)mapping.Capabilities.OutputReportByteLength,
                        new Func<OutputReport, bool>(mapping.WriteOutputReport),
                        new Action<OutputReport>(outputReportHandler.WriteReport)
                    ));
                    if(driver != null) {
                        HidJoystick joystick = new HidJoystick(joystickId, sourceType, sourceHandle, mapping, driver, outputReportHandler);
                        return joystick;
                    }
                }

                // Reached when no driver matched or the driver could not be created. A device that
                // requires a driver stops here instead of falling back.
                if(requireCustomDriver) return null;
            }
        } catch {
            // An exception in this block drops to the plain path below, even for a device that
            // required a custom driver.
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try {
            if(existingJoysticks != null) {
                for(int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystick2 existing = existingJoysticks[i] as HidJoystick2;
                    if(existing != null && mapping.InstancePath == existing.Mapping.InstancePath) {
                        existing.SetJoystickId(joystickId);
                        return existing;
                    }
                }
            }
            // Any exception while creating the plain joystick yields null, and the caller skips
            // the device.
            return new HidJoystick2(joystickId, sourceType, sourceHandle, mapping);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Linear search over the live list by source type and handle. Raw Input reports use it to find
    /// their joystick.
    /// </summary>
    private IHidJoystick FindJoystick(JoystickSourceType sourceType, IntPtr sourceHandle) {
        if(_joysticks == null) return null;
        for(int i = 0; i < _joysticks.Count; i++) {
            IHidJoystick joystick = _joysticks[i];
            if(joystick.JoystickSourceType == sourceType && joystick.JoystickSourceHandle == sourceHandle) return joystick;
        }
        return null;
    }

    /// <summary>
    /// Orders by hub index, then by port index, and places joysticks without port info after those
    /// that have it. Example: hub 1 port 3 against hub 1 port 2 returns 1, so port 2 comes first.
    /// </summary>
    private static int CompareJoysticks(IHidJoystick a, IHidJoystick b) {
        if(!((HidJoystick3)a).Mapping.HasPortInfo) return 1;
        if(!((HidJoystick3)b).Mapping.HasPortInfo) return -1;

        int hubA = ((HidJoystick3)a).Mapping.HubIndex;
        int hubB = ((HidJoystick3)b).Mapping.HubIndex;
        if(hubA < hubB) return -1;
        if(hubA > hubB) return 1;

        int portA = ((HidJoystick3)a).Mapping.PortIndex;
        int portB = ((HidJoystick3)b).Mapping.PortIndex;
        if(portA < portB) return -1;
        if(portA > portB) return 1;
        return 0;
    }

    #endregion

    #region Device Registration

    /// <summary>
    /// Registers the four supported controller usages to the message window. Nothing happens
    /// outside message-window mode, and a failure of any registration is logged once.
    /// </summary>
    private void RegisterHidDevices() {
        if(_mode != RawInputMode.MessageWindow) return;
        bool failed = false;
        ExecuteOnMessageThread(delegate {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.Joystick, RawInputFlags.Default, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.Gamepad, RawInputFlags.Default, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.MultiAxisController, RawInputFlags.Default, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, RawInputFlags.Default, _messageWindow.Handle);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to register HID devices.", true);
    }

    /// <summary>
    /// Mirror of RegisterHidDevices; it removes the same four usages without naming a window.
    /// </summary>
    private void UnregisterHidDevices() {
        if(_mode != RawInputMode.MessageWindow) return;
        bool failed = false;
        ExecuteOnMessageThread(delegate {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.Generic, HidUsage.Joystick);
                RawInputApi.UnregisterDevice(HidUsagePage.Generic, HidUsage.Gamepad);
                RawInputApi.UnregisterDevice(HidUsagePage.Generic, HidUsage.MultiAxisController);
                RawInputApi.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to unregister HID devices.", true);
    }

    /// <summary>
    /// Called each editor frame once no takeover is pending. If the allowed editor window is not
    /// focused, mouse and keyboard are released; otherwise they are registered or re-targeted.
    /// </summary>
    private void UpdateEditorRegistrations() {
        if(!ReInput.isAllowedEditorWindowFocused) {
            if(_mouseInputInitialized) DestroyMouse();
            if(_keyboardInputInitialized) DestroyKeyboard();
            return;
        }

        if(_mode != RawInputMode.MessageWindow) {
            if(_handleMouse && !_mouseInputInitialized) RegisterMouse();
            if(_handleKeyboard && !_keyboardInputInitialized) RegisterKeyboard();
            return;
        }

        uint count;
        // Loads the process's current Raw Input registrations into the buffer. A failed read
        // leaves count at 0, so no other window is found.
        TryGetBufferSize(_rawInputDeviceBuffer, out count);

        if(_handleMouse) {
            IntPtr mouseTarget;
            bool mouseTargetMissing = !FindRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out mouseTarget);
            // Re-targets the mouse if it is not yet initialized, or if another window has
            // registered it. With no other window found, the remembered mouse window is used.
            if(!_mouseInputInitialized || !mouseTargetMissing) {
                if(mouseTarget == IntPtr.Zero) mouseTarget = _mouseWindowHandle;
                SetMouseTarget(mouseTarget);
            }
        }

        if(!_handleKeyboard) return;

        IntPtr keyboardTarget;
        bool keyboardTargetMissing = !FindRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out keyboardTarget);
        // Same rule for the keyboard: when it is initialized and no other window claims it,
        // nothing changes.
        if(_keyboardInputInitialized && keyboardTargetMissing) return;
        if(keyboardTarget == IntPtr.Zero) keyboardTarget = _keyboardWindowHandle;
        SetKeyboardTarget(keyboardTarget);
    }

    /// <summary>
    /// Stops mouse tracking, gives the mouse back in message-window mode, and reports loss of focus
    /// to the unified mouse in every mode.
    /// </summary>
    private void DestroyMouse() {
        if(_mode == RawInputMode.MessageWindow) {
            RawInputProcessor.SetMouseTracking(false);
            UnregisterMouse();
        }
        _mouseInputInitialized = false;
        _unifiedMouse.HandleFocusReset(false);
    }

    /// <summary>
    /// Gives the mouse back rather than simply removing it. In the editor the target is the window
    /// currently registered for it, or else the last remembered one; in a player it is the
    /// application window.
    /// </summary>
    private void UnregisterMouse() {
        if(!_handleMouse) return;

        IntPtr windowHandle = IntPtr.Zero;
        if(_mode == RawInputMode.MessageWindow) {
            if(_isEditor) {
                uint count;
                IntPtr target;
                TryGetBufferSize(_rawInputDeviceBuffer, out count);
                if(FindRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out target)) {
                    _mouseWindowHandle = target;
                }
                windowHandle = _mouseWindowHandle;
            } else {
                windowHandle = WindowUserData.GetWindowHandle();
            }
        }

        // Registering the mouse to that window moves it away from the message window, which is why
        // a failure here is logged as an unregister failure.
        if(windowHandle != IntPtr.Zero) {
            // Give the mouse back to the application window
            bool err = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.Mouse, RawInputFlags.Default, windowHandle);
            } catch {
                err = true;
            }
            if(err) Logger.LogError("Failed to unregister mouse.", true);
            return;
        }

        // Reached only when no window could take the mouse; the usage is then removed completely,
        // if it was ever registered.
        if(!_mouseInputInitialized) return;

        bool failed = false;
        ExecuteOnMessageThread(delegate {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.Generic, HidUsage.Mouse);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to unregister mouse.", true);
    }

    /// <summary>
    /// Registers the mouse to the message window, then records any other non-zero window and tells
    /// RawInputProcessor to target it. A zero handle or the message window's own handle only
    /// registers.
    /// </summary>
    private void SetMouseTarget(IntPtr windowHandle) {
        if(_mode != RawInputMode.MessageWindow) return;
        RegisterMouse();
        if(windowHandle != IntPtr.Zero && windowHandle != _messageWindow.Handle) {
            _mouseWindowHandle = windowHandle;
            RawInputProcessor.SetMouseTargetWindow(_mouseWindowHandle, true);
        }
    }

    /// <summary>
    /// Same as SetMouseTarget, but always targets the application window handle currently held by
    /// the watcher.
    /// </summary>
    private void AcquireMouse() {
        if(_mode != RawInputMode.MessageWindow) return;
        RegisterMouse();
        RawInputProcessor.SetMouseTargetWindow(_hWndValue.value, true);
    }

    /// <summary>
    /// In message-window mode, a registration failure marks the mouse uninitialized and reports
    /// lost focus. The first successful call, or any call outside that mode, reports gained focus
    /// exactly once.
    /// </summary>
    private void RegisterMouse() {
        if(_mode == RawInputMode.MessageWindow) {
            bool failed = false;
            ExecuteOnMessageThread(delegate {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.Mouse, RawInputFlags.Default, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register mouse.", true);
                _mouseInputInitialized = false;
                _unifiedMouse.HandleFocusReset(false);
                return;
            }
        }
        if(!_mouseInputInitialized) {
            _mouseInputInitialized = true;
            _unifiedMouse.HandleFocusReset(true);
        }
    }

    /// <summary>
    /// Reads at most ElementCount entries into the buffer. A null buffer or a call returning 0
    /// gives false, with count left at 0.
    /// </summary>
    public static bool TryGetBufferSize(NativeStructBuffer buffer, out uint count) {
        count = 0;
        if(buffer == null) return false;
        uint elementCount = (uint)buffer.ElementCount;
        count = WindowUserData.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref elementCount, (uint)buffer.ElementSize);
        return count != 0;
    }

    /// <summary>
    /// Returns the first registered mouse (page 1, usage 2) or keyboard (page 1, usage 6) entry
    /// whose target is a real window other than the message window.
    /// </summary>
    private bool FindRegisteredTarget(ControllerType controllerType, NativeStructBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if(buffer == null) return false;

        for(int i = 0; i < count; i++) {
            // Entries are packed back to back, so entry i starts at i times the element size.
            IntPtr ptr = buffer.GetPointer(i * buffer.ElementSize);
            RawInputDevice device = RawInputDevice.FromPointer(ptr);
            switch(controllerType) {
                case ControllerType.Keyboard:
                    if(device.usUsagePage == 1 && device.usUsage == 6 && device.hwndTarget != IntPtr.Zero && device.hwndTarget != _messageWindow.Handle) {
                        target = device.hwndTarget;
                        return true;
                    }
                    break;
                case ControllerType.Mouse:
                    if(device.usUsagePage == 1 && device.usUsage == 2 && device.hwndTarget != IntPtr.Zero && device.hwndTarget != _messageWindow.Handle) {
                        target = device.hwndTarget;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike SetMouseTarget, this only remembers the other window; no target is passed on to
    /// RawInputProcessor.
    /// </summary>
    private void SetKeyboardTarget(IntPtr windowHandle) {
        if(_mode != RawInputMode.MessageWindow) return;
        RegisterKeyboard();
        if(windowHandle != IntPtr.Zero && windowHandle != _messageWindow.Handle) {
            _keyboardWindowHandle = windowHandle;
        }
    }

    /// <summary>
    /// Registers the keyboard in message-window mode only.
    /// </summary>
    private void AcquireKeyboard() {
        if(_mode != RawInputMode.MessageWindow) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Same pattern as RegisterMouse: on failure the keyboard becomes uninitialized and loses
    /// focus, and on first success it gains focus.
    /// </summary>
    private void RegisterKeyboard() {
        if(_mode == RawInputMode.MessageWindow) {
            bool failed = false;
            ExecuteOnMessageThread(delegate {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.Keyboard, RawInputFlags.Default, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register keyboard.", true);
                _keyboardInputInitialized = false;
                _unifiedKeyboard.HandleFocusReset(false);
                return;
            }
        }
        if(!_keyboardInputInitialized) {
            _keyboardInputInitialized = true;
            _unifiedKeyboard.HandleFocusReset(true);
        }
    }

    /// <summary>
    /// Gives the keyboard back only in message-window mode, but always marks it uninitialized and
    /// reports lost focus.
    /// </summary>
    private void DestroyKeyboard() {
        if(_mode == RawInputMode.MessageWindow) {
            UnregisterKeyboard();
        }
        _keyboardInputInitialized = false;
        _unifiedKeyboard.HandleFocusReset(false);
    }

    /// <summary>
    /// Same hand-back rule as UnregisterMouse, except that it returns immediately outside
    /// message-window mode.
    /// </summary>
    private void UnregisterKeyboard() {
        if(!_handleKeyboard) return;
        if(_mode != RawInputMode.MessageWindow) return;

        IntPtr windowHandle;
        if(_isEditor) {
            uint count;
            IntPtr target;
            TryGetBufferSize(_rawInputDeviceBuffer, out count);
            if(FindRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out target)) {
                _keyboardWindowHandle = target;
            }
            windowHandle = _keyboardWindowHandle;
        } else {
            windowHandle = WindowUserData.GetWindowHandle();
        }

        if(windowHandle != IntPtr.Zero) {
            // Give the keyboard back to the application window
            bool err = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.Generic, HidUsage.Keyboard, RawInputFlags.Default, windowHandle);
            } catch {
                err = true;
            }
            if(err) Logger.LogError("Failed to unregister keyboard.", true);
            return;
        }

        // Reached only when no window can take the keyboard; the usage is removed completely if it
        // was registered.
        if(!_keyboardInputInitialized) return;

        bool failed = false;
        ExecuteOnMessageThread(delegate {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.Generic, HidUsage.Keyboard);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to unregister keyboard.", true);
    }

    /// <summary>
    /// Outside message-window mode only the mouse is released. Otherwise the mouse, the HID usages
    /// and the keyboard are released in that order.
    /// </summary>
    private void ReleaseDevices() {
        if(_mode != RawInputMode.MessageWindow) {
            if(_handleMouse) DestroyMouse();
            return;
        }
        if(_handleMouse) DestroyMouse();
        UnregisterHidDevices();
        if(_handleKeyboard) DestroyKeyboard();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Subscriptions match the device kinds being handled; UnregisterEventHandlers removes exactly
    /// the same set.
    /// </summary>
    private void RegisterEventHandlers() {
        if(_handleJoysticks) RawInputApi.HidInputReceived += OnHidInput;
        if(_handleMouse) RawInputApi.MouseInputReceived += OnMouseInput;
        if(_handleKeyboard) RawInputApi.KeyboardInputReceived += OnKeyboardInput;
    }

    private void UnregisterEventHandlers() {
        if(_handleJoysticks) RawInputApi.HidInputReceived -= OnHidInput;
        if(_handleMouse) RawInputApi.MouseInputReceived -= OnMouseInput;
        if(_handleKeyboard) RawInputApi.KeyboardInputReceived -= OnKeyboardInput;
    }

    /// <summary>
    /// Only Raw Input joysticks are looked up by handle. Reports for unknown handles and any
    /// exception during the update are dropped.
    /// </summary>
    private void OnHidInput(HidInputEvent data) {
        try {
            IHidJoystick controller = FindJoystick(JoystickSourceType.RawInput, data.DeviceHandle);
            if(controller == null) return;
            controller.UpdateValue(data.RawData, data.DataSize, data.ReportSize, data.ReportCount, 0f);
        } catch { }
    }

    /// <summary>
    /// Copies the message into the shared event object and forwards it. Exceptions from the unified
    /// mouse are swallowed.
    /// </summary>
    private void OnMouseInput(JoystickData data) {
        _mouseEvent.Update(ref data);
        ForwardMouseEvent(_mouseEvent);
    }

    private void ForwardMouseEvent(JoystickInputEvent inputEvent) {
        try {
            _unifiedMouse.ApplyInputEvent(inputEvent);
        } catch(Exception) { }
    }

    /// <summary>
    /// Same as OnMouseInput, using the shared keyboard event object.
    /// </summary>
    private void OnKeyboardInput(KeyboardData data) {
        _keyboardEvent.Update(ref data);
        ForwardKeyboardEvent(_keyboardEvent);
    }

    private void ForwardKeyboardEvent(KeyboardInputEvent inputEvent) {
        try {
            _unifiedKeyboard.ApplyKeyEvent(inputEvent);
        } catch { }
    }

    #endregion

    #region Message Window

    /// <summary>
    /// Runs window creation and turns any failure, including a null window, into a single exception
    /// that the constructor handles.
    /// </summary>
    private void CreateMessageWindow(NativeWindow.WndProcDelegate callback) {
        bool failed = false;
        ExecuteOnMessageThread(delegate {
            try {
                _messageWindow = CreateNativeWindow(callback);
                if(_messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true);
        if(failed) throw new Exception("Error creating message window.");
    }

    /// <summary>
    /// A window whose handle is zero is disposed at once, and null is returned.
    /// </summary>
    private static NativeWindow CreateNativeWindow(NativeWindow.WndProcDelegate callback) {
        NativeWindow window = new NativeWindow("RewiredMesssageWindow", true, callback);
        if(window.Handle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Order: the processor is initialized, then HID usages are registered, then a registration
    /// buffer is allocated for mouse or keyboard use, then devices are claimed or the claim is
    /// deferred, and finally the processor's window procedure is cached for WndProc.
    /// </summary>
    private void RegisterDevices() {
        if(_mode != RawInputMode.MessageWindow) return;

        RawInputProcessor.Initialize();
        if(_handleJoysticks) RegisterHidDevices();

        if(_handleMouse || _handleKeyboard) {
            // Room for 100 registration entries, which TryGetBufferSize fills on every editor
            // check.
            _rawInputDeviceBuffer = new NativeStructBuffer(RawInputDevice.Size, 100);
            if(_isEditor) {
                // Wait before taking over mouse and keyboard input in the editor
                _numDelayedUpdates = 1;
            } else {
                if(_handleMouse) AcquireMouse();
                if(_handleKeyboard) AcquireKeyboard();
            }
        }

        _callbackHandler = RawInputProcessor.GetWndProc();
    }

    /// <summary>
    /// Counts _numDelayedUpdates down to 0, then moves mouse and keyboard to the message window
    /// while remembering any window that held them, and sets the counter to -1 so the takeover
    /// happens only once.
    /// </summary>
    private void ProcessDelayedUpdate() {
        if(!_isEditor) return;
        if(_mode != RawInputMode.MessageWindow) return;

        if(_numDelayedUpdates > 0) {
            _numDelayedUpdates--;
            return;
        }

        uint count;
        TryGetBufferSize(_rawInputDeviceBuffer, out count);

        if(_handleMouse) {
            IntPtr mouseTarget;
            FindRegisteredTarget(ControllerType.Mouse, _rawInputDeviceBuffer, count, out mouseTarget);
            SetMouseTarget(mouseTarget);
        }
        if(_handleKeyboard) {
            IntPtr keyboardTarget;
            FindRegisteredTarget(ControllerType.Keyboard, _rawInputDeviceBuffer, count, out keyboardTarget);
            SetKeyboardTarget(keyboardTarget);
        }

        _numDelayedUpdates = -1;
    }

    /// <summary>
    /// A fullscreen switch re-acquires the mouse on the application window and renews the keyboard
    /// registration.
    /// </summary>
    private void OnFullScreenChanged(bool fullscreen) {
        if(_handleMouse) AcquireMouse();
        if(_handleKeyboard) RegisterKeyboard();
    }

    /// <summary>
    /// In the editor handle changes are ignored, because focus checks in Update manage registration
    /// there.
    /// </summary>
    private void OnHandleChanged(IntPtr handle) {
        if(!_isEditor) {
            if(_handleMouse) AcquireMouse();
            if(_handleKeyboard) AcquireKeyboard();
        }
    }

    /// <summary>
    /// After disposal, messages are no longer forwarded. The return value is always zero, whatever
    /// the handler does.
    /// </summary>
    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(_isDisposed) return IntPtr.Zero;
        if(_callbackHandler != null) {
            _callbackHandler.Invoke(hWnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action right away on the calling thread and returns after it finishes; a null
    /// action does nothing.
    /// </summary>
    private void ExecuteOnMessageThread(Action action, bool wait) {
        if(action == null) return;
        action.Invoke();
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Explicit disposal frees joysticks as well, and stops the finalizer from running afterward.
    /// </summary>
    public void Dispose() {
        DisposeResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer passes false, so joysticks are not disposed here, but the unified sources and
    /// native resources still are.
    /// </summary>
    ~HidInputSource() {
        DisposeResources(false);
    }

    /// <summary>
    /// Runs at most once, guarded by _isDisposed. Event handlers are removed first so no input
    /// reaches objects that are being torn down.
    /// </summary>
    protected virtual void DisposeResources(bool disposeManagedResources) {
        if(_isDisposed) return;

        UnregisterEventHandlers();
        ReInput.ApplicationIsFullScreenChangedEvent -= this.OnFullScreenChanged;

        // The lock keeps a refresh from merging into the list while joysticks are being released.
        lock(_deviceLock) {
            if(disposeManagedResources && _joysticks != null) {
                for(int i = 0; i < _joysticks.Count; i++) {
                    if(_joysticks[i] == null) continue;
                    ((HidJoystick3)_joysticks[i]).Unacquire();
                    _joysticks[i].Dispose();
                }
            }

            // Devices are handed back before the message window is destroyed, because finding
            // registered targets compares against the window's handle.
            ReleaseDevices();

            if(_messageWindow != null) {
                _messageWindow.Dispose();
                _messageWindow = null;
            }

            // Mouse
            if(_handleMouse && _unifiedMouse != null) _unifiedMouse.Dispose();

            // Keyboard
            if(_handleKeyboard && _unifiedKeyboard != null) _unifiedKeyboard.Dispose();

            RawInputProcessor.Dispose();
        }

        // The registration buffer is freed last, after ReleaseDevices has finished reading it.
        if(_rawInputDeviceBuffer != null) _rawInputDeviceBuffer.Dispose();

        _isDisposed = true;
    }

    #endregion

    /// <summary>
    /// Usage page and usage pair used only by the supportedUsages table.
    /// </summary>
    private class UsagePair {
        public ushort UsagePage;
        public ushort Usage;

        public UsagePair(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }
}
