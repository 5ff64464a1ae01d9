/*
 * Bridges Windows Raw Input and a DirectInput-style HID device list into joystick, mouse and
 * keyboard sources. The constructor creates a hidden message window, registers HID collections to
 * it and enumerates devices into a sorted joystick list. Later refreshes run in two steps:
 * TryRefreshJoysticks builds a pending list, and FlushPendingJoysticks merges it under a lock.
 * Incoming HID reports, mouse data and keyboard data arrive as events and are routed to the
 * matching source. Update keeps mouse and keyboard registration on the right window as focus,
 * full-screen state and editor focus change. Dispose undoes all of it.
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
using Rewired.Utils.Classes.Utility;
using NativeBuffer = Rewired.Utils.Classes.Data.NativeBuffer;
using Logger = Rewired.Logger;

internal class RawInputManager : IDisposable, IInputSource {

    /// <summary>
    /// Live joystick sources, sorted and renumbered by MergeJoysticks; FindJoystick routes HID
    /// reports to entries here. This list instance must stay the same object because
    /// _readOnlyJoysticks wraps it, and MergeJoysticks only creates a new list when the reference
    /// is null.
    /// </summary>
    private List<IJoystickSourceProvider> _joysticks;
    /// <summary>
    /// Holds the result of the last TryRefreshJoysticks until FlushPendingJoysticks merges it into
    /// _joysticks under _lock and then clears it.
    /// </summary>
    private List<IJoystickSourceProvider> _pendingJoysticks;
    private ReadOnlyCollection<IJoystickSourceProvider> _readOnlyJoysticks;
    private MouseInput _mouse;
    private KeyboardSource _keyboard;
    private ConfigVars _configVars;
    private Rewired.Config.UpdateLoopSetting _updateLoopSetting;

    private readonly bool _isEditor;
    private readonly bool _handleJoysticks;
    private readonly bool _handleMouse;
    private readonly bool _handleKeyboard;
    private readonly bool _useCustomDrivers;

    /// <summary>
    /// Tracks whether this instance holds mouse registration. RegisterMouse and UnregisterMouse
    /// change it, and OnPauseChanged(true) fires only on a false-to-true change, so the unified
    /// mouse is told about each gain once.
    /// </summary>
    private bool _mouseRegistered;
    /// <summary>
    /// Keyboard counterpart of _mouseRegistered, kept by RegisterKeyboard and UnregisterKeyboard in
    /// the same way.
    /// </summary>
    private bool _keyboardRegistered;
    /// <summary>
    /// Set by the system connect and disconnect notifications and cleared by FlushPendingJoysticks.
    /// </summary>
    private bool _deviceChangePending;
    /// <summary>
    /// Device count remembered from the last enumeration or HasDeviceCountChanged call, used as the
    /// baseline for detecting a change.
    /// </summary>
    private int _lastDeviceCount;

    /// <summary>
    /// Serializes access to _joysticks and _pendingJoysticks between refresh, flush and dispose.
    /// </summary>
    private readonly object _lock = new object();
    private readonly RegistrationMode _registrationMode;

    // Frames to wait before taking over the registration in the editor
    private int _registrationDelayFrames = -1;

    /// <summary>
    /// Reused native buffer for reading the current registrations, sized for 100 entries. It is
    /// only allocated when mouse or keyboard is handled. When it stays null, TryGetRawDeviceList
    /// reports a count of 0 and TryGetRegisteredTarget finds nothing.
    /// </summary>
    private RawInputDeviceList _rawDeviceList;
    /// <summary>
    /// Last window other than the message window seen holding mouse registration. In the editor it
    /// is where mouse input is handed back when this instance lets go.
    /// </summary>
    private IntPtr _mouseTargetWindow;
    /// <summary>
    /// Keyboard counterpart of _mouseTargetWindow, used by RestoreKeyboardRegistration in the
    /// editor.
    /// </summary>
    private IntPtr _keyboardTargetWindow;

    /// <summary>
    /// Polled every Update. When the active window changes it raises OnActiveWindowChanged, which
    /// re-registers mouse and keyboard outside the editor.
    /// </summary>
    private ValueWatcher<IntPtr> _activeWindowWatcher;
    private ValueWatcher[] _valueWatchers;

    /// <summary>
    /// ReInput.realTime of the last CheckPlayerRegistration pass, used to limit that pass to once
    /// per second.
    /// </summary>
    private double _lastRegistrationCheckTime;

    /// <summary>
    /// Window that receives Raw Input for the registered HID collections, and for mouse and
    /// keyboard when this instance holds them. Its handle is excluded when looking for another
    /// window's registration.
    /// </summary>
    private HiddenMessageWindow _messageWindow;
    /// <summary>
    /// Window procedure taken from RawInputWindowManager; OnWindowMessage forwards each message of
    /// the hidden window to it.
    /// </summary>
    private WindowProcDelegate _windowProc;

    /// <summary>
    /// Static, so every instance shares it, and each constructor overwrites it.
    /// GetCurrentDeviceCount passes it by ref.
    /// </summary>
    private static DirectInputInterop.DataFormat _dataFormat;
    private DirectInputInterop.DataFormatFactory _dataFormatFactory;
    private NativeBuffer _dataFormatBuffer;

    /// <summary>
    /// Page/usage pairs that IsJoystickUsage accepts. Devices whose top-level pair is not listed
    /// here are skipped by both enumeration passes.
    /// </summary>
    private static HidUsageFilter[] _joystickUsages = new HidUsageFilter[] {
        new HidUsageFilter(1, 4),
        new HidUsageFilter(1, 5),
        new HidUsageFilter(1, 8),
        new HidUsageFilter(12, 1)
    };

    /// <summary>
    /// One event object reused for every mouse message, so nothing is allocated per message. Each
    /// CopyFrom overwrites it, so a listener that keeps the reference will see the next message's
    /// data.
    /// </summary>
    private readonly RawMouseEvent _mouseEvent = new RawMouseEvent();
    private readonly RawKeyboardEvent _keyboardEvent = new RawKeyboardEvent();

    private bool _disposed;

    /// <summary>
    /// Runs its steps in a set order. Config and the window watcher come first, then the data
    /// format objects. Next come the message window and registration, which need the window handle.
    /// Initial joystick enumeration follows, then the event subscriptions. If any step throws,
    /// Dispose tears down whatever was built and the exception is rethrown.
    /// </summary>
    public RawInputManager(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseInput unifiedMouse, KeyboardSource unifiedKeyboard) {
        try {
            _configVars = configVars;
            _updateLoopSetting = configVars.updateLoop;

            _activeWindowWatcher = new ValueWatcher<IntPtr>(KeyboardNative.GetActiveWindow(), KeyboardNative.GetActiveWindow, true);
            _activeWindowWatcher.ChangedEvent += OnActiveWindowChanged;
            _valueWatchers = new ValueWatcher[] { _activeWindowWatcher };

            _handleJoysticks = handleJoysticks;
            _useCustomDrivers = useCustomDrivers;
            _mouse = unifiedMouse;
            _keyboard = unifiedKeyboard;
            // Mouse and keyboard handling is turned on only by passing a non-null unified device.
            // A null argument leaves every registration path for that device inactive.
            _handleMouse = unifiedMouse != null;
            _handleKeyboard = unifiedKeyboard != null;
            _isEditor = ReInput.isEditor;

            _joysticks = new List<IJoystickSourceProvider>();
            _readOnlyJoysticks = new ReadOnlyCollection<IJoystickSourceProvider>(_joysticks); // can't change pointer to list without changing reference
            _pendingJoysticks = new List<IJoystickSourceProvider>();
            // Size is set to the marshaled size of the structure itself.
            _dataFormat = new DirectInputInterop.DataFormat {
                Size = (uint)Marshal.SizeOf(typeof(DirectInputInterop.DataFormat)),
                UseDefaults = true,
                Absolute = true,
                Buffered = false,
                Exclusive = true,
                Reserved = IntPtr.Zero
            };
            _dataFormatFactory = DirectInputInterop.DataFormatFactory.Create();
            // The buffer is sized from the factory, and the factory's Size value is written into
            // it before GetCurrentDeviceCount uses it.
            _dataFormatBuffer = new NativeBuffer((int)_dataFormatFactory.Size);
            _dataFormatBuffer.Write(_dataFormatFactory.Size, 0);

            // The message window must exist before InitializeRegistration, because default-mode
            // registration targets its handle.
            if(_registrationMode == RegistrationMode.Default) {
                CreateMessageWindow(new HiddenMessageWindow.WndProcDelegate(OnWindowMessage));
                InitializeRegistration();
            }

            // The first enumeration forces a refresh and merges straight into the live list, with
            // no pending step.
            if(handleJoysticks) {
                try {
                    PrepareJoysticks();
                    MergeJoysticks(ref _joysticks, EnumerateJoysticks(true));
                } catch(Exception ex) {
                    // An exception whose Data holds "sandbox" under key 1 only adds a warning. It
                    // is still rethrown, so the outer catch disposes the instance.
                    if(ex.Data != null && ex.Data.Contains(1)) {
                        string s = ex.Data[1] as string;
                        if(s == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            SubscribeEvents();

            ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChanged;

        } catch(Exception ex) {
            // Cleanup first
            Dispose();

            // Rethrow
            throw ex;
        }
    }

    public void PrepareJoysticks() {
    }

    /// <summary>
    /// Commits the list from TryRefreshJoysticks and then re-registers the keyboard. Call
    /// TryRefreshJoysticks first. If _pendingJoysticks is empty, MergeJoysticks takes its
    /// empty-input path, which disposes and removes every current joystick.
    /// </summary>
    public void FlushPendingJoysticks() {
        if(_handleJoysticks) {
            lock(_lock) {
                MergeJoysticks(ref _joysticks, _pendingJoysticks);
                _pendingJoysticks.Clear();
            }
        }
        if(_handleKeyboard) {
            RegisterKeyboard();
        }
        _deviceChangePending = false;
    }

    /// <summary>
    /// Enumerates into _pendingJoysticks without touching the live list, and always returns true.
    /// When HID is available it first sleeps 250 ms while holding _lock, so a concurrent flush or
    /// dispose waits for it.
    /// </summary>
    public bool TryRefreshJoysticks() {
        lock(_lock) {
            if(IsHidAvailable()) {
                Thread.Sleep(250);
            }
            _pendingJoysticks = EnumerateJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Reports each change of the device count once. For example, with 3 stored and 4 read, it
    /// returns true and stores 4; the next call that reads 4 returns false. A failing query reads
    /// as 0, which also counts as a change.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int count = GetCurrentDeviceCount();
        if(count == _lastDeviceCount) return false;
        _lastDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from the availability query is treated as HID being unavailable.
    /// </summary>
    public bool IsHidAvailable() {
        try {
            return DirectInputApi.IsHidAvailable();
        } catch { }
        return false;
    }

    #region System Events

    /// <summary>
    /// Only raises the flag. Re-enumeration is left to the caller, through TryRefreshJoysticks and
    /// then FlushPendingJoysticks.
    /// </summary>
    public void SystemDeviceDisconnected() {
        if(!_handleJoysticks) return;
        _deviceChangePending = true;
    }

    public void SystemDeviceConnected() {
        if(!_handleJoysticks) return;
        _deviceChangePending = true;
    }

    #endregion System Events

    #region Update Methods

    /// <summary>
    /// Watchers are polled first, so focus-change handlers run before the registration checks.
    /// Suppose the editor delay starts at 1. On the first frame it drops to 0 and the editor check
    /// is skipped. On the next frame it registers, resets to -1, and UpdateEditorRegistration runs
    /// in that same frame. In a player build the check is limited to once per second.
    /// </summary>
    public void Update() {
        // Update value watchers
        for(int i = 0; i < _valueWatchers.Length; i++) {
            _valueWatchers[i].Update();
        }

        if(_registrationDelayFrames >= 0) {
            UpdateDelayedRegistration();
        }

        if(_isEditor) {
            if(_registrationDelayFrames >= 0) return;
            if(_handleMouse || _handleKeyboard) UpdateEditorRegistration();
        } else {
            if(_handleMouse || _handleKeyboard) CheckPlayerRegistration();
        }
    }

    /// <summary>
    /// The count is read before the loop, and null entries are skipped. Each source receives the
    /// update loop type being processed.
    /// </summary>
    public void UpdateDevices(Rewired.UpdateLoopType updateLoop) {
        if(!_handleJoysticks) {
            return;
        }
        int count = _joysticks.Count;
        for(int i = 0; i < count; i++) {
            IHidPlatformSource j = _joysticks[i];
            if(j == null) continue;
            j.Update(updateLoop);
        }
    }

    /// <summary>
    /// Lets each live joystick finish the frame after UpdateDevices, skipping null entries in the
    /// same way.
    /// </summary>
    public void UpdateFinished() {
        if(!_handleJoysticks) {
            return;
        }
        int count = _joysticks.Count;
        for(int i = 0; i < count; i++) {
            IHidPlatformSource j = _joysticks[i];
            if(j == null) continue;
            j.UpdateFinished();
        }
    }

    #endregion Update Methods

    /// <summary>
    /// Returns the read-only wrapper over the live list. The as cast only succeeds for a T whose
    /// IList&lt;T&gt; the wrapper implements; for any other T it yields null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return _readOnlyJoysticks as IList<T>;
    }

    #region Joysticks

    /// <summary>
    /// Runs two passes. The Raw Input pass records each claimed device path. The DirectInput pass,
    /// which runs only when XInput is off, considers devices whose path was not claimed. joystickId
    /// grows only on success, and MergeJoysticks renumbers by sort order afterwards. A device that
    /// throws is logged and skipped, and the rest continue.
    /// </summary>
    private List<IJoystickSourceProvider> EnumerateJoysticks(bool forceRefresh) {
        if(!_handleJoysticks) return new List<IJoystickSourceProvider>();

        // HID collections are registered to the message window before the device list is read.
        RegisterHidDevices();

        List<IJoystickSourceProvider> joysticks = new List<IJoystickSourceProvider>();
        // Becomes the baseline that HasDeviceCountChanged compares against.
        _lastDeviceCount = GetDeviceCount();

        // A null list from the Raw Input query is treated as no devices.
        List<HidDeviceEntry> entries = RawInputApi.GetDevices(forceRefresh);
        if(entries == null) {
            entries = new List<HidDeviceEntry>();
        }

        IList<DirectInputApi.HidDeviceAttributes> devices;
        try {
            // If this query fails, the list is replaced with an empty one so that enumeration
            // still completes.
            devices = DirectInputApi.GetDevices();
        } catch(Exception ex) {
            devices = new List<DirectInputApi.HidDeviceAttributes>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        // Device paths handled through Raw Input
        List<string> rawInputPaths = new List<string>();
        int joystickId = 0;

        for(int i = 0; i < entries.Count; i++) {
            try {
                HidDeviceEntry entry = entries[i];
                if(entry == null) continue;
                // Only HID-kind entries that carry HidDeviceInfo continue, so mouse and keyboard
                // entries are dropped here.
                if(entry.Kind != HidDeviceKind.Hid) continue;
                HidDeviceInfo info = entry as HidDeviceInfo;
                if(info == null) continue;

                IJoystickSourceProvider joystick = CreateRawInputJoystick(entry.Handle, info, devices, rawInputPaths, joystickId);
                if(joystick == null) continue;
                joysticks.Add(joystick);
                joystickId++;
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput enabled the DirectInput pass is skipped and only Raw Input joysticks are
        // returned.
        if(_configVars.useXInput) return joysticks;

        for(int index = 0; index < devices.Count; index++) {
            try {
                // Matches without regard to case against the paths claimed by the Raw Input pass.
                // Find returns null when nothing matches, so a non-empty result means the device
                // was already claimed and is skipped.
                if(!string.IsNullOrEmpty(rawInputPaths.Find(path => path.Equals(devices[index].DevicePath, StringComparison.OrdinalIgnoreCase)))) continue;

                IJoystickSourceProvider joystick = CreateDirectInputJoystick(devices[index], joystickId);
                if(joystick == null) continue;
                joysticks.Add(joystick);
                joystickId++;
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }

        return joysticks;
    }

    /// <summary>
    /// Rebuilds current from found. An empty found list disposes and clears every current entry.
    /// Otherwise found is sorted, current entries whose DeviceId is absent from it are disposed,
    /// and current is refilled in sorted order. For example, with current A and B and found B and C
    /// sorting as [C, B], A is disposed, C gets id 0 and B gets id 1.
    /// </summary>
    private static void MergeJoysticks(ref List<IJoystickSourceProvider> current, List<IJoystickSourceProvider> found) {
        if(current == null) current = new List<IJoystickSourceProvider>();
        if(found == null) found = new List<IJoystickSourceProvider>();

        if(found.Count == 0) {
            current.ForEach(DisposeJoystick);
            current.Clear();
            return;
        }

        int foundCount = found.Count;
        int currentCount = current.Count;
        IJoystickSourceProvider[] sorted = found.ToArray();
        if(sorted.Length > 0) {
            Array.Sort(sorted, CompareJoysticks);
        }

        // Dispose joysticks that are no longer present
        for(int i = 0; i < currentCount; i++) {
            IJoystickSourceProvider existing = current[i];
            if(existing == null) continue;
            // Survival is decided by DeviceId, not by reference. Sources reused by
            // CreateJoystickSource are the same objects, so they keep their DeviceId and are not
            // disposed.
            if(Array.Find(sorted, candidate => ((IHidPlatformSource)candidate).DeviceId == ((IHidPlatformSource)existing).DeviceId) != null) continue;
            existing.Dispose();
        }

        current.Clear();
        for(int i = 0; i < foundCount; i++) {
            if(sorted[i] == null) continue;
            // Ids are the position in the sorted array, so they restart at 0 on every merge, and a
            // skipped null still uses up its index.
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Builds a Raw Input joystick. The device must pass the usage filter and have a normalized
    /// path. That path is recorded before the details lookup, so it hides the device from the
    /// DirectInput pass even when no details are found. Blocklisted page 1 usage 4/5 devices are
    /// un-recorded, leaving them for the DirectInput pass.
    /// </summary>
    private IJoystickSourceProvider CreateRawInputJoystick(IntPtr handle, HidDeviceInfo info, IList<DirectInputApi.HidDeviceAttributes> devices, List<string> rawInputPaths, int joystickId) {
        ushort usagePage = (ushort)info.usagePage;
        ushort usage = (ushort)info.usage;
        string devicePath = info.DevicePath;

        if(!IsJoystickUsage(usagePage, usage)) return null;

        string normalizedPath = DeviceEventConverter.NormalizeDevicePath(devicePath);
        if(string.IsNullOrEmpty(normalizedPath)) return null;
        rawInputPaths.Add(normalizedPath);

        DeviceDetails details = DirectInputApi.FindDevice(devices, normalizedPath, StringComparison.OrdinalIgnoreCase);
        if(details == null) return null;

        if(usagePage == 1 && (usage == 4 || usage == 5)) {
            string productName = details.ReadProductName();
            string manufacturerName = details.ManufacturerName;
            Guid productGuid = MiscTools.CreateHIDProductGuid(details.Attributes.VendorId, details.Attributes.ProductId);
            if(DeviceBlocklist.IsListed(productGuid, productName, manufacturerName)) {
                // Leave this device to the DirectInput pass
                rawInputPaths.RemoveAt(rawInputPaths.Count - 1);
                return null;
            }
        }

        return CreateJoystick(JoystickSource.RawInput, details, handle, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Builds a DirectInput joystick from the attributes list. Only page 1 usage 4/5 devices on the
    /// blocklist get through, which is the counterpart of the Raw Input pass leaving them out.
    /// Usage 8 and page 12 devices never pass here.
    /// </summary>
    private IJoystickSourceProvider CreateDirectInputJoystick(DirectInputApi.HidDeviceAttributes device, int joystickId) {
        DeviceDetails details = DirectInputApi.GetDeviceDetails(device);
        if(details == null) return null;

        ushort usagePage = (ushort)details.Capabilities.usagePage;
        ushort usage = (ushort)details.Capabilities.usage;
        if(!IsJoystickUsage(usagePage, usage)) return null;

        bool isListed = false;
        if(usagePage == 1 && (usage == 4 || usage == 5)) {
            isListed = DeviceBlocklist.IsListed(MiscTools.CreateHIDProductGuid(details.Attributes.VendorId, details.Attributes.ProductId), details.ReadProductName(), details.ManufacturerName);
        }
        if(!isListed) return null;

        return CreateJoystick(JoystickSource.DirectInput, details, IntPtr.Zero, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Works out customDriverOnly: it is false only for page 1 devices whose usage matches
    /// XInputProductCheck, and other devices need a custom driver. With XInput on, excluded page 1
    /// usage 4/5 devices are dropped. A source without elements is disposed and null is returned.
    /// </summary>
    private IJoystickSourceProvider CreateJoystick(JoystickSource source, DeviceDetails details, IntPtr handle, ushort usagePage, ushort usage, int joystickId) {
        bool customDriverOnly = usagePage != 1 || !DeviceQuirks.XInputProductCheck.Matches(usage);

        if(_configVars.useXInput && usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string productName = details.ReadProductName();
                string manufacturerName = details.ManufacturerName;
                Guid productGuid = MiscTools.CreateHIDProductGuid(details.Attributes.VendorId, details.Attributes.ProductId);
                if(DeviceExclusions.IsExcluded(details.DevicePath, productName, manufacturerName, productGuid)) {
                    return null;
                }
            }
        }

        IJoystickSourceProvider joystick = CreateJoystickSource(source, handle, joystickId, details, _joysticks, customDriverOnly);
        if(joystick == null || !joystick.HasElements) {
            if(joystick != null && !joystick.HasElements) {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear scan of the filter table; both the page and the usage must match.
    /// </summary>
    private bool IsJoystickUsage(ushort usagePage, ushort usage) {
        for(int i = 0; i < _joystickUsages.Length; i++) {
            if(_joystickUsages[i].usagePage == usagePage && _joystickUsages[i].usage == usage) return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception gives a count of 0.
    /// </summary>
    private int GetDeviceCount() {
        try {
            int result = DirectInputApi.GetDeviceCount();
            return result;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Uses the shared _dataFormat and _dataFormatBuffer. Any exception gives a count of 0, which
    /// HasDeviceCountChanged then sees as a change.
    /// </summary>
    private int GetCurrentDeviceCount() {
        try {
            int result = DirectInputApi.GetDeviceCount(ref _dataFormat, _dataFormatBuffer);
            return result;
        } catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// With custom drivers off, a device that needs one yields null. With drivers on, an existing
    /// CustomHidJoystick with the same InstanceId is reused and renumbered; otherwise a driver is
    /// looked up by vendor and product id. If that path throws, creation falls through to a plain
    /// HidJoystickSource, even for driver-only devices.
    /// </summary>
    private IJoystickSourceProvider CreateJoystickSource(JoystickSource source, IntPtr handle, int joystickId, DeviceDetails details, List<IJoystickSourceProvider> existingJoysticks, bool customDriverOnly) {
        if(customDriverOnly && !_useCustomDrivers) return null;

        // Use custom driver if it exists
        try {
            if(_useCustomDrivers) {
                if(existingJoysticks != null) {
                    for(int i = 0; i < existingJoysticks.Count; i++) {
                        // A reused source is the same object already in _joysticks, so its state
                        // carries over and only its id changes.
                        CustomHidJoystick j = existingJoysticks[i] as CustomHidJoystick;
                        if(j == null || j.Driver == null) continue;
                        if(details.InstanceId != j.Details.InstanceId) continue;
                        j.SetJoystickId(joystickId);
                        return j;
                    }
                }

                int driverId = HIDDeviceDriver.FindDriverId(details.Attributes.VendorId, details.Attributes.ProductId);
                // A negative id means no driver is known for this vendor/product pair.
                if(driverId >= 0) {

                    // Create HID output report handler
                    HidOutputReportHandler reportHandler = new HidOutputReportHandler(details.WriteReport);

                    // Create an HID driver
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(
                        _updateLoopSetting,
                        details.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.USB,
                        65535, // axis max
                        -65535, // axis min
                        -1, // trigger default value
                        4500, // trigger zero threshold
                        (int)details.Capabilities.InputReportByteLength,
                        (int)details.Capabilities.OutputReportByteLength,
                        details.WriteReport,
                        reportHandler.WriteReport)
                    );

                    if(driver != null) {
                        return new CustomHidJoystick(joystickId, source, handle, details, driver, reportHandler);
                    }
                }
                // Reached when no driver was found or the driver came back null.
                if(customDriverOnly) {
                    return null;
                }
            }
        } catch {
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        // Return default joystick class
        try {
            // A plain source with the same InstanceId is reused and renumbered rather than
            // recreated.
            if(existingJoysticks != null) {
                for(int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystickSource j = existingJoysticks[i] as HidJoystickSource;
                    if(j == null) continue;
                    if(details.InstanceId != j.Details.InstanceId) continue;
                    j.SetJoystickId(joystickId);
                    return j;
                }
            }

            return new HidJoystickSource(joystickId, source, handle, details);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Searches for a live source by source type and native handle, which is how Raw Input reports
    /// are routed. Entries are read without a null check.
    /// </summary>
    private IJoystickSourceProvider FindJoystick(JoystickSource source, IntPtr handle) {
        if(_joysticks == null) return null;
        for(int i = 0; i < _joysticks.Count; i++) {
            IJoystickSourceProvider j = _joysticks[i];
            if(j.SourceType != source) continue;
            if(j.SourceHandle != handle) continue;
            return j;
        }
        return null;
    }

    /// <summary>
    /// Orders connected devices first, then by ascending SortKey, then by ascending SortSubKey. For
    /// example, keys (2,1) and (2,3) compare as -1, so the first one gets the lower id.
    /// </summary>
    private static int CompareJoysticks(IJoystickSourceProvider j1, IJoystickSourceProvider j2) {

        // Sort connected devices first
        if(!((IHidPlatformSource)j1).Details.IsConnected) return 1;
        if(!((IHidPlatformSource)j2).Details.IsConnected) return -1;

        int key1 = ((IHidPlatformSource)j1).Details.SortKey;
        int key2 = ((IHidPlatformSource)j2).Details.SortKey;
        if(key1 < key2) return -1;
        if(key1 > key2) return 1;

        int subKey1 = ((IHidPlatformSource)j1).Details.SortSubKey;
        int subKey2 = ((IHidPlatformSource)j2).Details.SortSubKey;
        if(subKey1 < subKey2) return -1;
        if(subKey1 > subKey2) return 1;

        return 0;
    }

    private static void DisposeJoystick(IJoystickSourceProvider joystick) {
        joystick.Dispose();
    }

    #endregion Joysticks

    #region Registration

    /// <summary>
    /// Registers the four HID collections to the message window in default mode only. If one call
    /// throws, failed is set and the calls after it in the block are skipped.
    /// </summary>
    private void RegisterHidDevices() {
        if(_registrationMode != RegistrationMode.Default) return;

        bool failed = false;
        Execute(() => {
            try {
                RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.Joystick, RawInputRegistry.DefaultFlags, _messageWindow.Handle);
                RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.Gamepad, RawInputRegistry.DefaultFlags, _messageWindow.Handle);
                RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.MultiAxisController, RawInputRegistry.DefaultFlags, _messageWindow.Handle);
                RawInputApi.RegisterDevice(UsagePage.Consumer, HidUsage.ConsumerControl, RawInputRegistry.DefaultFlags, _messageWindow.Handle);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Mirrors RegisterHidDevices: it removes the same four collections, stopping at the first call
    /// that throws.
    /// </summary>
    private void UnregisterHidDevices() {
        if(_registrationMode != RegistrationMode.Default) return;

        bool failed = false;
        Execute(() => {
            try {
                RawInputApi.UnregisterDevice(UsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputApi.UnregisterDevice(UsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputApi.UnregisterDevice(UsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputApi.UnregisterDevice(UsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// When no allowed editor window has focus, this instance lets go of mouse and keyboard.
    /// Otherwise it reads the current registrations. If another window holds one (found), or this
    /// instance does not hold it, it is registered back to the message window and that other window
    /// is remembered as the place to restore to.
    /// </summary>
    private void UpdateEditorRegistration() {
        if(!ReInput.isAllowedEditorWindowFocused) {
            if(_mouseRegistered) UnregisterMouse();
            if(_keyboardRegistered) UnregisterKeyboard();
            return;
        }

        if(_registrationMode != RegistrationMode.Default) {
            if(_handleMouse && !_mouseRegistered) RegisterMouse();
            if(_handleKeyboard && !_keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceList, out count);

        if(_handleMouse) {
            IntPtr target;
            bool found = TryGetRegisteredTarget(ControllerType.Mouse, _rawDeviceList, count, out target);
            if(found || !_mouseRegistered) {
                // When nothing was found the target is Zero, so the previously remembered window
                // is passed on as the restore target.
                if(target == IntPtr.Zero) target = _mouseTargetWindow;
                RegisterMouseForWindow(target);
            }
        }

        if(_handleKeyboard) {
            IntPtr target;
            bool found = TryGetRegisteredTarget(ControllerType.Keyboard, _rawDeviceList, count, out target);
            if(found || !_keyboardRegistered) {
                if(target == IntPtr.Zero) target = _keyboardTargetWindow;
                RegisterKeyboardForWindow(target);
            }
        }
    }

    /// <summary>
    /// The player counterpart of UpdateEditorRegistration. It runs at most once a second. The mouse
    /// follows the active window and the keyboard is registered without a target window.
    /// </summary>
    private void CheckPlayerRegistration() {
        double time = ReInput.realTime;
        if(time < _lastRegistrationCheckTime + 1d) return; // check once per second
        _lastRegistrationCheckTime = time;

        if(_registrationMode != RegistrationMode.Default) {
            if(_handleMouse && !_mouseRegistered) RegisterMouse();
            if(_handleKeyboard && !_keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceList, out count);

        if(_handleMouse) {
            IntPtr target;
            bool found = TryGetRegisteredTarget(ControllerType.Mouse, _rawDeviceList, count, out target);
            if(found || !_mouseRegistered) {
                RegisterMouseForActiveWindow();
            }
        }

        if(_handleKeyboard) {
            IntPtr target;
            bool found = TryGetRegisteredTarget(ControllerType.Keyboard, _rawDeviceList, count, out target);
            if(found || !_keyboardRegistered) {
                RegisterKeyboardInDefaultMode();
            }
        }
    }

    /// <summary>
    /// Reacts only when another window holds the mouse. The flag is cleared with a pause
    /// notification first, so the call to RegisterMouse raises the true notification again.
    /// </summary>
    private void OnFullScreenModeRegistration() {
        if(_registrationMode != RegistrationMode.Default) {
            if(_handleMouse && !_mouseRegistered) RegisterMouse();
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceList, out count);
        if(!_handleMouse) return;

        IntPtr target;
        if(!TryGetRegisteredTarget(ControllerType.Mouse, _rawDeviceList, count, out target)) return;
        if(_mouseRegistered) {
            _mouseRegistered = false;
            _mouse.OnPauseChanged(false);
        }
        RegisterMouseForActiveWindow();
    }

    /// <summary>
    /// In default mode the window manager's mouse target is turned off and registration is handed
    /// back. The flag is then cleared and the mouse notified in every mode.
    /// </summary>
    private void UnregisterMouse() {
        if(_registrationMode == RegistrationMode.Default) {
            RawInputWindowManager.SetMouseTargetActive(false);
            RestoreMouseRegistration();
        }
        _mouseRegistered = false;
        _mouse.OnPauseChanged(false);
    }

    /// <summary>
    /// Picks where mouse input goes. In the editor it goes to the window currently holding it, or
    /// the remembered one; in a player build it goes to the active window. A non-zero target gets
    /// the registration. With no target, the mouse is unregistered outright, but only if this
    /// instance held it.
    /// </summary>
    private void RestoreMouseRegistration() {
        if(!_handleMouse) return;
        if(_registrationMode != RegistrationMode.Default) return;

        IntPtr target;
        if(_isEditor) {
            uint count;
            TryGetRawDeviceList(_rawDeviceList, out count);
            IntPtr registeredTarget;
            if(TryGetRegisteredTarget(ControllerType.Mouse, _rawDeviceList, count, out registeredTarget)) {
                _mouseTargetWindow = registeredTarget;
            }
            target = _mouseTargetWindow;
        } else {
            target = KeyboardNative.GetActiveWindow();
        }

        if(target != IntPtr.Zero) {
            // Give the mouse back to the target window
            bool failed = false;
            try {
                RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.Mouse, RawInputRegistry.DefaultFlags, target);
            } catch {
                failed = true;
            }
            if(failed) {
                Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        if(!_mouseRegistered) return;

        bool unregisterFailed = false;
        Execute(() => {
            try {
                RawInputApi.UnregisterDevice(UsagePage.GenericDesktop, HidUsage.Mouse);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if(unregisterFailed) {
            Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// Always registers to the message window first. The given window becomes the restore target
    /// and is passed to the window manager, unless it is Zero or the message window itself.
    /// </summary>
    private void RegisterMouseForWindow(IntPtr window) {
        if(_registrationMode != RegistrationMode.Default) return;
        RegisterMouse();
        if(window == IntPtr.Zero) return;
        if(window == _messageWindow.Handle) return;
        _mouseTargetWindow = window;
        RawInputWindowManager.SetMouseTarget(_mouseTargetWindow, true);
    }

    /// <summary>
    /// Passes the watcher's last value to the window manager, even when it is Zero.
    /// </summary>
    private void RegisterMouseForActiveWindow() {
        if(_registrationMode != RegistrationMode.Default) return;
        RegisterMouse();
        RawInputWindowManager.SetMouseTarget(_activeWindowWatcher.value, true);
    }

    /// <summary>
    /// In default mode the registration is issued again on every call, even when already held. A
    /// failure clears the flag and notifies false. In other modes only the flag and the
    /// notification change.
    /// </summary>
    private void RegisterMouse() {
        if(_registrationMode == RegistrationMode.Default) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.Mouse, RawInputRegistry.DefaultFlags, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register mouse.", true);
                _mouseRegistered = false;
                _mouse.OnPauseChanged(false);
                return;
            }
        }
        if(_mouseRegistered) return;
        _mouseRegistered = true;
        _mouse.OnPauseChanged(true);
    }

    /// <summary>
    /// Fills the list's buffer up to its capacity and returns the entry count, or false when the
    /// list is null or the count is 0. Callers use only the count.
    /// </summary>
    public static bool TryGetRawDeviceList(RawInputDeviceList list, out uint count) {
        count = 0u;
        if(list == null) return false;
        uint capacity = (uint)list.Capacity;
        count = KeyboardNative.GetRawInputDeviceList((IntPtr)(NativeBuffer)list, ref capacity, (uint)list.ElementSize);
        return count != 0u;
    }

    /// <summary>
    /// Reads count entries of ElementSize bytes each as NativeRawDeviceInfo. It keeps the first
    /// entry that matches the page/usage pair for the requested type and targets a window other
    /// than the message window. Types other than mouse and keyboard never match.
    /// </summary>
    private unsafe bool TryGetRegisteredTarget(ControllerType type, RawInputDeviceList list, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if(list == null) return false;

        for(int i = 0; i < count; i++) {
            IntPtr pointer = list.GetPointer(i * list.ElementSize);
            NativeRawDeviceInfo* info = (NativeRawDeviceInfo*)(void*)pointer;
            switch(type) {
                case ControllerType.Keyboard:
                    if(info->usagePage != 1 || info->usage != 6) continue;
                    break;
                case ControllerType.Mouse:
                    if(info->usagePage != 1 || info->usage != 2) continue;
                    break;
                default:
                    continue;
            }
            if(info->hwndTarget == IntPtr.Zero) continue;
            if(info->hwndTarget == _messageWindow.Handle) continue;
            target = info->hwndTarget;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Like RegisterMouseForWindow but without a window manager call. The keyboard always registers
    /// to the message window, and a usable window is only remembered as the restore target.
    /// </summary>
    private void RegisterKeyboardForWindow(IntPtr window) {
        if(_registrationMode != RegistrationMode.Default) return;
        RegisterKeyboard();
        if(window != IntPtr.Zero && window != _messageWindow.Handle) {
            _keyboardTargetWindow = window;
        }
    }

    private void RegisterKeyboardInDefaultMode() {
        if(_registrationMode != RegistrationMode.Default) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Mirrors RegisterMouse: registration is issued again on every default-mode call, a failure
    /// clears the flag, and the pause notification fires only on a gain.
    /// </summary>
    private void RegisterKeyboard() {
        if(_registrationMode == RegistrationMode.Default) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.Keyboard, RawInputRegistry.DefaultFlags, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register keyboard.", true);
                _keyboardRegistered = false;
                _keyboard.OnPauseChanged(false);
                return;
            }
        }
        if(_keyboardRegistered) return;
        _keyboardRegistered = true;
        _keyboard.OnPauseChanged(true);
    }

    /// <summary>
    /// Hands the keyboard back in default mode, then clears the flag and notifies in every mode.
    /// </summary>
    private void UnregisterKeyboard() {
        if(_registrationMode == RegistrationMode.Default) {
            RestoreKeyboardRegistration();
        }
        _keyboardRegistered = false;
        _keyboard.OnPauseChanged(false);
    }

    /// <summary>
    /// Mirrors RestoreMouseRegistration for the keyboard. It registers to the remembered or active
    /// window, and unregisters only when there is no target and this instance held the keyboard.
    /// </summary>
    private void RestoreKeyboardRegistration() {
        if(!_handleKeyboard) return;
        if(_registrationMode != RegistrationMode.Default) return;

        IntPtr target;
        if(_isEditor) {
            uint count;
            TryGetRawDeviceList(_rawDeviceList, out count);
            IntPtr registeredTarget;
            if(TryGetRegisteredTarget(ControllerType.Keyboard, _rawDeviceList, count, out registeredTarget)) {
                _keyboardTargetWindow = registeredTarget;
            }
            target = _keyboardTargetWindow;
        } else {
            target = KeyboardNative.GetActiveWindow();
        }

        if(target != IntPtr.Zero) {
            // Give the keyboard back to the target window
            bool failed = false;
            try {
                RawInputApi.RegisterDevice(UsagePage.GenericDesktop, HidUsage.Keyboard, RawInputRegistry.DefaultFlags, target);
            } catch {
                failed = true;
            }
            if(failed) {
                Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if(!_keyboardRegistered) return;

        bool unregisterFailed = false;
        Execute(() => {
            try {
                RawInputApi.UnregisterDevice(UsagePage.GenericDesktop, HidUsage.Keyboard);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if(unregisterFailed) {
            Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// Runs in order: mouse, HID collections, then keyboard. Outside default mode only the mouse is
    /// released.
    /// </summary>
    private void UnregisterAll() {
        if(_registrationMode != RegistrationMode.Default) {
            if(_handleMouse) UnregisterMouse();
            return;
        }
        if(_handleMouse) UnregisterMouse();
        UnregisterHidDevices();
        if(_handleKeyboard) UnregisterKeyboard();
    }

    /// <summary>
    /// Sets up the window manager and registers HID collections, then allocates the 100-entry
    /// registration buffer if mouse or keyboard is handled. The editor defers mouse and keyboard
    /// through a one-frame countdown; a player registers them at once. The window procedure is
    /// fetched last.
    /// </summary>
    private void InitializeRegistration() {
        if(_registrationMode != RegistrationMode.Default) return;

        RawInputWindowManager.Initialize();
        if(_handleJoysticks) RegisterHidDevices();

        if(_handleMouse || _handleKeyboard) {
            _rawDeviceList = new RawInputDeviceList(NativeRawDeviceInfo.Size, 100);
            if(_isEditor) {
                _registrationDelayFrames = 1;
            } else {
                if(_handleMouse) RegisterMouseForActiveWindow();
                if(_handleKeyboard) RegisterKeyboardInDefaultMode();
            }
        }

        _windowProc = RawInputWindowManager.GetWindowProc();
    }

    /// <summary>
    /// Counts down once per frame. At 0 it reads the current registrations and registers mouse and
    /// keyboard with any other holder as the restore target. A Zero target keeps the previously
    /// remembered window. Resetting to -1 stops Update from calling this again.
    /// </summary>
    private void UpdateDelayedRegistration() {
        if(!_isEditor) return;
        if(_registrationMode != RegistrationMode.Default) return;

        if(_registrationDelayFrames > 0) {
            _registrationDelayFrames--;
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceList, out count);

        if(_handleMouse) {
            IntPtr mouseTarget;
            TryGetRegisteredTarget(ControllerType.Mouse, _rawDeviceList, count, out mouseTarget);
            RegisterMouseForWindow(mouseTarget);
        }

        if(_handleKeyboard) {
            IntPtr keyboardTarget;
            TryGetRegisteredTarget(ControllerType.Keyboard, _rawDeviceList, count, out keyboardTarget);
            RegisterKeyboardForWindow(keyboardTarget);
        }

        _registrationDelayFrames = -1;
    }

    /// <summary>
    /// Runs the action synchronously on the calling thread; a null action is ignored.
    /// </summary>
    private void Execute(Action action, bool waitForCompletion) {
        if(action == null) return;
        action();
    }

    #endregion Registration

    #region Events

    /// <summary>
    /// Subscribes only for the device kinds being handled. Those flags are readonly, so
    /// UnsubscribeEvents removes exactly the same handlers.
    /// </summary>
    private void SubscribeEvents() {
        if(_handleJoysticks) RawInputApi.HidReportReceived += OnHidReport;
        if(_handleMouse) RawInputApi.MouseDataReceived += OnMouseData;
        if(_handleKeyboard) RawInputApi.KeyboardDataReceived += OnKeyboardData;
    }

    private void UnsubscribeEvents() {
        if(_handleJoysticks) RawInputApi.HidReportReceived -= OnHidReport;
        if(_handleMouse) RawInputApi.MouseDataReceived -= OnMouseData;
        if(_handleKeyboard) RawInputApi.KeyboardDataReceived -= OnKeyboardData;
    }

    /// <summary>
    /// Both devices are re-registered on a full-screen toggle; the mouse also gets the active
    /// window as its target again.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen) {
        if(_handleMouse) RegisterMouseForActiveWindow();
        if(_handleKeyboard) RegisterKeyboard();
    }

    private void OnFullScreenModeChanged(UnityEngine.FullScreenMode fullScreenMode) {
        if(_handleMouse) OnFullScreenModeRegistration();
    }

    /// <summary>
    /// Only runs in player builds; in the editor, focus is handled by UpdateEditorRegistration.
    /// </summary>
    private void OnActiveWindowChanged(IntPtr hWnd) {
        if(_isEditor) return;
        if(_handleMouse) RegisterMouseForActiveWindow();
        if(_handleKeyboard) RegisterKeyboardInDefaultMode();
    }

    /// <summary>
    /// Messages are ignored after dispose. The forwarded procedure's return value is discarded, and
    /// Zero is always returned.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr windowHandle, uint msg, IntPtr wParam, IntPtr lParam) {
        if(_disposed) return IntPtr.Zero;
        if(_windowProc != null) _windowProc(windowHandle, msg, wParam, lParam);
        return IntPtr.Zero;
    }

    /// <summary>
    /// Reports from handles with no matching Raw Input source are dropped. Any exception is
    /// discarded, so it does not propagate back to the event raiser.
    /// </summary>
    private void OnHidReport(HidReportEventArgs args) {
        try {
            IJoystickSourceProvider joystick = FindJoystick(JoystickSource.RawInput, args.DeviceHandle);
            if(joystick == null) return;
            joystick.UpdateValue(args.Data, args.DataLength, args.ReportCount, args.ReportSize, 0d);
        } catch {
        }
    }

    /// <summary>
    /// Copies into the shared _mouseEvent before dispatch, so the raw data struct is not held past
    /// this call.
    /// </summary>
    private void OnMouseData(RawMouseData data) {
        _mouseEvent.CopyFrom(ref data);
        DispatchMouseEvent(_mouseEvent);
    }

    /// <summary>
    /// Any exception from the mouse dispatch is discarded.
    /// </summary>
    private void DispatchMouseEvent(RawMouseEvent mouseEvent) {
        try {
            _mouse.DispatchRawMouse(mouseEvent);
        } catch(Exception) {
        }
    }

    /// <summary>
    /// Copies into the shared _keyboardEvent in the same way as the mouse path.
    /// </summary>
    private void OnKeyboardData(RawKeyboardData data) {
        _keyboardEvent.CopyFrom(ref data);
        DispatchKeyboardEvent(_keyboardEvent);
    }

    /// <summary>
    /// Any exception from the keyboard dispatch is discarded.
    /// </summary>
    private void DispatchKeyboardEvent(RawKeyboardEvent keyboardEvent) {
        try {
            _keyboard.DispatchRawKey(keyboardEvent);
        } catch {
        }
    }

    #endregion Events

    #region MessageWindow

    /// <summary>
    /// A null window is turned into an exception so that every failure takes one path. The final
    /// exception reaches the constructor's catch, which disposes the instance.
    /// </summary>
    private void CreateMessageWindow(HiddenMessageWindow.WndProcDelegate windowRequest) {
        bool failed = false;
        Execute(() => {
            try {
                _messageWindow = CreateWindow(windowRequest);
                if(_messageWindow == null) {
                    throw new Exception();
                }
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            throw new Exception("Error creating message window.");
        }
    }

    /// <summary>
    /// A window whose handle is Zero is disposed straight away and reported as null.
    /// </summary>
    private static HiddenMessageWindow CreateWindow(HiddenMessageWindow.WndProcDelegate wndProc) {
        HiddenMessageWindow window = new HiddenMessageWindow("RewiredMesssageWindow", true, wndProc);
        if(window.Handle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    #endregion MessageWindow

    #region IDisposable

    /// <summary>
    /// Disposes the joysticks as well, and stops the finalizer from running the teardown a second
    /// time.
    /// </summary>
    public void Dispose() {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Passes false, so joysticks are left alone, but registration, the message window, mouse and
    /// keyboard are still torn down.
    /// </summary>
    ~RawInputManager() {
        Dispose2(false);
    }

    /// <summary>
    /// Repeat calls do nothing because _disposed is set at the end. Events are unhooked first.
    /// Under the lock, joysticks are unacquired and disposed (only when disposing), registration is
    /// released, then the window, the devices and the window manager are shut down. The device list
    /// buffer is freed last.
    /// </summary>
    protected virtual void Dispose2(bool disposing) {
        if(_disposed) return;

        UnsubscribeEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= OnFullScreenModeChanged;

        lock(_lock) {
            if(disposing && _joysticks != null) {
                for(int i = 0; i < _joysticks.Count; i++) {
                    if(_joysticks[i] == null) continue;
                    ((IHidPlatformSource)_joysticks[i]).Unacquire();
                    _joysticks[i].Dispose();
                }
            }

            UnregisterAll();

            if(_messageWindow != null) {
                _messageWindow.Dispose();
                _messageWindow = null;
            }

            if(_handleMouse && _mouse != null) {
                _mouse.Dispose();
            }

            if(_handleKeyboard && _keyboard != null) {
                _keyboard.Dispose();
            }

            RawInputWindowManager.Shutdown();
        }

        if(_rawDeviceList != null) {
            _rawDeviceList.Dispose();
        }

        _disposed = true;
    }

    #endregion IDisposable

    /// <summary>
    /// One page/usage pair matched by IsJoystickUsage; both fields must be equal for a device to
    /// count as a joystick.
    /// </summary>
    private class HidUsageFilter {
        public ushort usagePage;
        public ushort usage;

        public HidUsageFilter(ushort usagePage, ushort usage) {
            this.usagePage = usagePage;
            this.usage = usage;
        }
    }
}
