/*
 * Finds game controllers, keeps the active joystick list matched to connected hardware, and routes
 * raw mouse, keyboard and HID input to its consumers. A scan takes raw input devices and then HID
 * entries, filters them by usage pair, device filter and XInput check, and builds a custom-driver
 * or plain HID joystick, reusing objects that have the same instance GUID. UpdateActiveJoysticks
 * sorts the result, disposes vanished joysticks and renumbers the rest in one shared list. A
 * hidden message window passes raw input messages to a handler, while Update and window events
 * keep mouse and keyboard registrations current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using UnityEngine;

internal class JoystickInputSource : IDisposable, Rewired.Interfaces.IInputSource {
    private const float deviceInfoPollInterval = 0.25f;
    /// <summary>
    /// Minimum gap in seconds between two CheckDeviceChanges passes, measured against
    /// ReInput.realTime.
    /// </summary>
    private const float deviceChangeCheckInterval = 1f;

    // Lists
    private List<IInputDevice2> _activeJoysticks;
    /// <summary>
    /// Holds the result of the last TryRefreshJoysticks scan until ReleaseJoysticks commits it into
    /// _activeJoysticks.
    /// </summary>
    private List<IInputDevice2> _detectedJoysticks;
    /// <summary>
    /// Wraps _activeJoysticks itself, so it stays current only while that list instance is kept;
    /// UpdateActiveJoysticks clears and refills the same list rather than replacing it.
    /// </summary>
    private ReadOnlyCollection<IInputDevice2> _readOnlyActiveJoysticks;

    /// <summary>
    /// A null mouse or keyboard source switches that device kind off, through _useMouse and
    /// _useKeyboard set in the constructor.
    /// </summary>
    private MouseInputSource _mouseSource;
    private KeyboardSource _keyboardSource;

    private Rewired.Data.ConfigVars _configVars;
    private Rewired.Config.UpdateLoopSetting _importUpdateLoop;

    // initialization flags
    private readonly bool _isEditor;
    private readonly bool _handleJoysticks;
    private readonly bool _useMouse;
    private readonly bool _useKeyboard;
    private readonly bool _useCustomDrivers;
    private bool _isMouseInitialized;
    private bool _isKeyboardInitialized;
    /// <summary>
    /// Set by the system connect and disconnect callbacks when joysticks are handled, and cleared
    /// by ReleaseJoysticks.
    /// </summary>
    private bool _deviceListChanged;
    /// <summary>
    /// Device count seen at the last scan, or at the last HasDeviceCountChanged call that reported
    /// a change.
    /// </summary>
    private int _lastDeviceCount;
    private readonly InputMode _inputMode;
    /// <summary>
    /// Room for 100 raw input device headers, allocated by InitializeRawInput only when mouse or
    /// keyboard is used; while it is null, TryGetRawDeviceList and FindTargetWindow treat the
    /// device list as empty.
    /// </summary>
    private DeviceStructBuffer _rawDeviceListBuffer;
    /// <summary>
    /// Last window other than the message window found as the mouse target; used as the fallback
    /// target when a later lookup finds none.
    /// </summary>
    private IntPtr _mouseTargetHandle;
    /// <summary>
    /// Keyboard counterpart of _mouseTargetHandle, with the same fallback role.
    /// </summary>
    private IntPtr _keyboardTargetHandle;
    /// <summary>
    /// Tracks the application window handle; its change event drives OnWindowHandleChanged, and its
    /// current value is the target used by RefreshMouseTarget.
    /// </summary>
    private ValueWatcher<IntPtr> _windowHandleWatcher;
    /// <summary>
    /// Every watcher here is polled at the start of each Update; it holds only the window-handle
    /// watcher.
    /// </summary>
    private ValueWatcher[] _valueWatchers;
    /// <summary>
    /// realTime of the last CheckDeviceChanges pass; it starts at 0, so the first pass runs once
    /// realTime reaches one second.
    /// </summary>
    private double _lastDeviceChangeCheckTime;
    private MessageWindow _messageWindow;
    private RawInputHandler _rawInputHandler;
    /// <summary>
    /// Static, but rebuilt by every constructor; it is passed by reference to the buffered
    /// device-count query.
    /// </summary>
    private static RawInputNative.DeviceCountParams _deviceCountParams;
    private RawInputNative.RawDeviceListInfo _deviceListInfo;
    /// <summary>
    /// Native copy of _deviceListInfo whose first field is its own size, written at offset 0 in the
    /// constructor.
    /// </summary>
    private NativeBuffer _deviceListInfoBuffer;
    private static Rewired.Internal.GUIText _debugText;
    /// <summary>
    /// A device is a joystick candidate only when its usage page and usage equal one of these pairs
    /// exactly; see IsValidControllerUsage.
    /// </summary>
    private static HidUsagePair[] _validControllerUsages = new HidUsagePair[] {
        new HidUsagePair(1, 4),
        new HidUsagePair(1, 5),
        new HidUsagePair(1, 8),
        new HidUsagePair(12, 1)
    };
    /// <summary>
    /// Set at the end of DisposeResources; it stops repeat disposal and makes WindowProc drop
    /// messages.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Lazily resolved and cached in a static field: an existing GameObject named DebugScreenLog is
    /// reused, otherwise one is created at the origin with a lower-left anchored GUIText. If the
    /// found object has no GUIText, the null result is not cached and the next access searches
    /// again.
    /// </summary>
    public static Rewired.Internal.GUIText DebugText {
        get {
            if (_debugText != null) return _debugText;
            GameObject go = GameObject.Find("DebugScreenLog");
            if (go != null) {
                _debugText = go.GetComponent<Rewired.Internal.GUIText>();
                return _debugText;
            }
            go = new GameObject("DebugScreenLog");
            go.transform.position = Vector3.zero;
            _debugText = go.AddComponent<Rewired.Internal.GUIText>();
            _debugText.anchor = TextAnchor.LowerLeft;
            _debugText.alignment = TextAlignment.Left;
            return _debugText;
        }
    }

    /// <summary>
    /// Serializes TryRefreshJoysticks, the joystick commit in ReleaseJoysticks, and
    /// DisposeResources, so a scan, a commit and teardown never interleave.
    /// </summary>
    private readonly object _updateLockObject = new object();
    /// <summary>
    /// Countdown for the deferred editor device poll: -1 means nothing is pending, a positive value
    /// is lowered once per Update, and 0 makes PollDeviceInfo do its work and reset the value to
    /// -1.
    /// </summary>
    private int _deviceInfoPollCount = -1;
    /// <summary>
    /// The same snapshot and key object are reused for every event instead of allocating; consumers
    /// receive the same instance each time, and its contents change with the next event.
    /// </summary>
    private readonly DeviceSnapshot _mouseEventData = new DeviceSnapshot();
    private readonly KeyEventInfo _keyboardEventData = new KeyEventInfo();

    /// <summary>
    /// Order matters: the joystick lists must exist before the first scan, and the message window
    /// and raw input setup must be in place before ScanJoysticks registers HID devices to that
    /// window. Any failure disposes the half-built instance and rethrows.
    /// </summary>
    public JoystickInputSource(Rewired.Data.ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseInputSource unifiedMouse, KeyboardSource unifiedKeyboard) {
        try {
            _configVars = configVars;
            _importUpdateLoop = configVars.updateLoop;
            // Starts with the current window handle and re-reads it through the same getter on
            // each Update, firing ChangedEvent when it differs.
            _windowHandleWatcher = new ValueWatcher<IntPtr>(NativeMethods.GetWindowHandle(), NativeMethods.GetWindowHandle, true);
            _windowHandleWatcher.ChangedEvent += OnWindowHandleChanged;
            _valueWatchers = new ValueWatcher[] { _windowHandleWatcher };
            _handleJoysticks = handleJoysticks;
            _useCustomDrivers = useCustomDrivers;
            _mouseSource = unifiedMouse;
            _keyboardSource = unifiedKeyboard;
            _useMouse = unifiedMouse != null;
            _useKeyboard = unifiedKeyboard != null;
            _isEditor = Rewired.ReInput.isEditor;

            _activeJoysticks = new List<IInputDevice2>();
            _readOnlyActiveJoysticks = new ReadOnlyCollection<IInputDevice2>(_activeJoysticks);
            _detectedJoysticks = new List<IInputDevice2>();

            // Device-notification and input-sink flags with no target window yet; cbSize is the
            // marshalled size of the struct.
            _deviceCountParams = new RawInputNative.DeviceCountParams() {
                cbSize = (uint)Marshal.SizeOf(typeof(RawInputNative.DeviceCountParams)),
                devNotify = true,
                inputSink = true,
                noLegacy = false,
                exInputSink = true,
                hwndTarget = IntPtr.Zero
            };
            // The info struct carries its own size in cbSize, and the native buffer is allocated
            // to exactly that size.
            _deviceListInfo = RawInputNative.RawDeviceListInfo.Create();
            _deviceListInfoBuffer = new NativeBuffer((int)_deviceListInfo.cbSize);
            _deviceListInfoBuffer.Write(_deviceListInfo.cbSize, 0);

            // The message window comes first, because InitializeRawInput and every later
            // registration target its handle.
            if (_inputMode == InputMode.RawInput) {
                CreateMessageWindow(new MessageWindow.WindowProcDelegate(WindowProc));
                InitializeRawInput();
            }

            if (handleJoysticks) {
                try {
                    BeforeJoystickScan();
                    // The first scan fetches devices and is committed at once; since the active
                    // list starts empty, nothing is disposed.
                    UpdateActiveJoysticks(ref _activeJoysticks, ScanJoysticks(true));
                } catch (Exception ex) {
                    // An exception tagged with the string sandbox under key 1 in Exception.Data
                    // gets an extra warning; the exception is rethrown either way, and the outer
                    // catch then disposes.
                    if (ex.Data != null && ex.Data.Contains(1)) {
                        string id = ex.Data[1] as string;
                        if (id == "sandbox") {
                            Rewired.Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            SubscribeEvents();

            // Full-screen changes re-register mouse and keyboard; both handlers are removed again
            // in DisposeResources.
            Rewired.ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
            Rewired.ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChanged;
        } catch (Exception e) { Dispose(); throw e; }
    }

    public void BeforeJoystickScan() { }

    /// <summary>
    /// Second half of a refresh: it commits the list that TryRefreshJoysticks stored, then empties
    /// the holding list. The joystick objects now live in _activeJoysticks, so clearing
    /// _detectedJoysticks does not dispose them. Keyboard registration is renewed and the
    /// device-change flag cleared even when joysticks are not handled.
    /// </summary>
    public void ReleaseJoysticks() {
        if (_handleJoysticks) {
            lock (_updateLockObject) {
                UpdateActiveJoysticks(ref _activeJoysticks, _detectedJoysticks);
                _detectedJoysticks.Clear();
            }
        }
        if (_useKeyboard) {
            RegisterKeyboard();
        }
        _deviceListChanged = false;
    }

    /// <summary>
    /// First half of a refresh: it scans without fetching and parks the result in
    /// _detectedJoysticks for ReleaseJoysticks. When HID is available, the calling thread first
    /// sleeps 250 ms inside the lock. It always returns true; per-device errors are logged inside
    /// ScanJoysticks.
    /// </summary>
    public bool TryRefreshJoysticks() {
        lock (_updateLockObject) {
            if (IsHidAvailable()) {
                Thread.Sleep(250);
            }
            _detectedJoysticks = ScanJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Uses the buffered count query. A failing query counts as 0, so going from 3 devices to a
    /// failed query reports one change and stores 0. ScanJoysticks also resets _lastDeviceCount,
    /// using the unbuffered query.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int num = GetDeviceCountFromBuffer();
        if (num == _lastDeviceCount) return false;
        _lastDeviceCount = num;
        return true; // changed
    }

    /// <summary>
    /// Any exception from the native check is swallowed and reported as unavailable.
    /// </summary>
    public bool IsHidAvailable() {
        try {
            return NativeHid.IsHidAvailable();
        } catch { }
        return false;
    }

    public event Action JoystickListChanged;

    // Devices connecting/disconnecting
    public void SystemDeviceDisconnected() {
        if (_handleJoysticks) {
            _deviceListChanged = true;
        }
    }

    /// <summary>
    /// Like the disconnect callback, this only raises _deviceListChanged when joysticks are
    /// handled; no rescan happens here.
    /// </summary>
    public void SystemDeviceConnected() {
        if (_handleJoysticks) {
            _deviceListChanged = true;
        }
    }

    /// <summary>
    /// Runs once per frame. Watchers come first, so a new window handle is handled before the
    /// registration checks. In the editor nothing else runs while the deferred poll is pending.
    /// Outside the editor, CheckDeviceChanges is throttled to once per second.
    /// </summary>
    public void Update() {
        for (int i = 0; i < _valueWatchers.Length; i++) {
            _valueWatchers[i].Update();
        }
        // Example: after InitializeRawInput sets the countdown to 1, the first Update lowers it to
        // 0 and returns at the editor check. The second Update does the poll, resets the countdown
        // to -1 and falls through to UpdateEditorRegistration in the same call.
        if (_deviceInfoPollCount >= 0) {
            PollDeviceInfo();
        }

        if (_isEditor) {
            if (_deviceInfoPollCount >= 0) return;
            if (_useKeyboard || _useMouse) UpdateEditorRegistration();
        } else {
            if (_useKeyboard || _useMouse) CheckDeviceChanges();
        }
    }

    /// <summary>
    /// Forwards the update loop to each active joystick; the count is read once and null slots are
    /// skipped.
    /// </summary>
    public void UpdateDevices(Rewired.UpdateLoopType updateLoop) {
        if (!_handleJoysticks) return;
        int count = _activeJoysticks.Count;
        for (int i = 0; i < count; i++) {
            IInputDevice joystick = _activeJoysticks[i];
            if (joystick == null) continue;
            joystick.Update(updateLoop);
        }
    }

    /// <summary>
    /// Same walk as UpdateDevices, telling each joystick that the update has finished.
    /// </summary>
    public void UpdateFinished() {
        if (!_handleJoysticks) return;
        int count = _activeJoysticks.Count;
        for (int i = 0; i < count; i++) {
            IInputDevice joystick = _activeJoysticks[i];
            if (joystick == null) continue;
            joystick.UpdateFinished();
        }
    }

    // Get a list of typed joysticks
    public IList<T> GetJoysticks<T>() where T : class {
        // IList<T> is invariant, so the as-cast yields the read-only view only when T is
        // IInputDevice2, and null for any other T.
        return _readOnlyActiveJoysticks as IList<T>;
    }

    /// <summary>
    /// Builds a fresh candidate list in two passes. The first takes raw input devices whose
    /// DeviceType is FetchMode.Stop and that are RawHidDevice objects, recording each path in
    /// hidPaths. Unless XInput is in use, the second pass walks the HID entries and skips paths
    /// already recorded. Ids count up only for accepted devices: for three candidates where the
    /// second is rejected, the others get 0 and 1. UpdateActiveJoysticks renumbers them after
    /// sorting anyway.
    /// </summary>
    private List<IInputDevice2> ScanJoysticks(bool fetchDevices) {
        if (!_handleJoysticks) return new List<IInputDevice2>();

        // Registration with the message window comes before the device query; outside raw input
        // mode it does nothing.
        RegisterHidDevices();
        List<HidDeviceBase> devices = null;
        List<IInputDevice2> joysticks = new List<IInputDevice2>();
        // Records the current count as the baseline for later change checks.
        _lastDeviceCount = GetDeviceCount();
        devices = RawInputApi.GetDevices(fetchDevices);
        // A null device list is treated as empty.
        if (devices == null) devices = new List<HidDeviceBase>();

        IList<NativeHid.HidDeviceEntry> deviceEntries;
        try {
            deviceEntries = NativeHid.GetHidDeviceEntries();
        } catch (Exception ex) {
            // If the HID entry list cannot be read, both passes continue with an empty list, so
            // every raw device then fails the device-info lookup in AddRawInputJoystick.
            deviceEntries = new List<NativeHid.HidDeviceEntry>();
            Rewired.Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        List<string> hidPaths = new List<string>();
        int joystickId = 0;
        for (int i = 0; i < devices.Count; i++) {
            try {
                HidDeviceBase device = devices[i];
                if (device == null) continue;
                if (device.DeviceType != FetchMode.Stop) continue;
                RawHidDevice hidDevice = device as RawHidDevice;
                if (hidDevice == null) continue;
                IInputDevice2 joystick = AddRawInputJoystick(device.Handle, hidDevice, deviceEntries, hidPaths, joystickId);
                if (joystick != null) {
                    joysticks.Add(joystick);
                    joystickId++;
                }
            } catch (Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput in use, only the raw input pass is used.
        if (_configVars.useXInput) return joysticks;

        for (int i = 0; i < deviceEntries.Count; i++) {
            try {
                NativeHid.HidDeviceEntry entry = deviceEntries[i];
                // List.Find returns null when no recorded path matches, ignoring case, so only a
                // non-empty match skips the entry; recorded paths are never empty.
                if (!string.IsNullOrEmpty(hidPaths.Find(path => path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))) continue;
                IInputDevice2 joystick = AddHidJoystick(entry, joystickId);
                if (joystick == null) continue;
                joysticks.Add(joystick);
                joystickId++;
            } catch (Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }
        return joysticks;
    }

    /// <summary>
    /// Commits src into dest. A null or empty src disposes every current joystick. Otherwise src is
    /// sorted with CompareJoysticks, each dest joystick whose InstanceGuid is absent from src is
    /// disposed, and dest is refilled in sorted order. Objects found in both lists stay alive,
    /// because scans reuse existing joystick objects with the same instance GUID.
    /// </summary>
    private static void UpdateActiveJoysticks(ref List<IInputDevice2> dest, List<IInputDevice2> src) {
        if (dest == null) dest = new List<IInputDevice2>();
        if (src == null) src = new List<IInputDevice2>();

        // Dispose all if nothing was detected
        if (src.Count == 0) {
            dest.ForEach(m => m.Dispose());
            dest.Clear();
            return;
        }

        int srcCount = src.Count;
        int destCount = dest.Count;
        // Sorting a copy leaves the order of the caller's list untouched.
        IInputDevice2[] sorted = src.ToArray();
        if (sorted.Length > 0) {
            Array.Sort(sorted, CompareJoysticks);
        }

        // Dispose those no longer present
        for (int i = 0; i < destCount; i++) {
            IInputDevice2 joystick = dest[i];
            if (joystick == null) continue;
            if (Array.Find(sorted, m => ((IInputDevice)m).InstanceGuid == ((IInputDevice)joystick).InstanceGuid) != null) continue;
            joystick.Dispose();
        }

        // Clearing rather than reassigning keeps dest the same list instance, which the read-only
        // view built in the constructor depends on.
        dest.Clear();
        for (int i = 0; i < srcCount; i++) {
            if (sorted[i] == null) continue; // ignore nulls
            // The id is the position in the sorted array; for sorted [A, B, C] the ids are 0, 1
            // and 2.
            sorted[i].SetJoystickId(i);
            dest.Add(sorted[i]); // add to active joysticks
        }
    }

    private List<HidDeviceBase> GetRawHidDevices() {
        List<HidDeviceBase> devices = new List<HidDeviceBase>();
        try {
            foreach (DeviceInfo deviceInfo in NativeHid.EnumerateDeviceInfos()) {
                try {
                    RawHidDevice device = new RawHidDevice();
                    device.Path = MessageTranslator.NormalizeDevicePath(deviceInfo.DevicePath);
                    device.DeviceType = FetchMode.Stop;
                    device.Handle = IntPtr.Zero;
                    device.ProductId = deviceInfo.Attributes.ProductId;
                    device.VendorId = deviceInfo.Attributes.VendorId;
                    device.VersionNumber = deviceInfo.Attributes.VersionNumber;
                    device.UsagePage = (HidUsagePage)deviceInfo.Caps.UsagePage;
                    device.Usage = (HidUsage)deviceInfo.Caps.Usage;
                    devices.Add(device);
                } catch {
                }
            }
        } catch {
        }
        return devices;
    }

    /// <summary>
    /// Turns one raw input device into a joystick. Usage page and usage are narrowed to 16 bits
    /// through short before the usage check. The normalized path goes into hidPaths before the
    /// device-info lookup, so a device dropped later by a failed lookup or by CreateJoystick still
    /// blocks that path in the second pass. Only a device-filter match removes the path again,
    /// which lets the HID pass consider that device.
    /// </summary>
    private IInputDevice2 AddRawInputJoystick(IntPtr handle, RawHidDevice device, IList<NativeHid.HidDeviceEntry> deviceEntries, List<string> hidPaths, int id) {
        ushort usagePage = (ushort)(short)device.UsagePage;
        ushort usage = (ushort)(short)device.Usage;
        string devicePath = device.Path;

        bool usageIsValid = IsValidControllerUsage(usagePage, usage);
        if (!usageIsValid) return null;

        string hidPath = MessageTranslator.NormalizeDevicePath(devicePath);
        if (string.IsNullOrEmpty(hidPath)) return null;
        hidPaths.Add(hidPath);

        DeviceInfo deviceInfo = NativeHid.FindDeviceInfo(deviceEntries, hidPath, StringComparison.OrdinalIgnoreCase);
        if (deviceInfo == null) return null;

        string productName_L = deviceInfo.ReadProductName();
        string serialNumber_L = deviceInfo.SerialNumber;
        Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(deviceInfo.Attributes.VendorId, deviceInfo.Attributes.ProductId);
        if (ProfileApplier.MatchesDeviceFilter(productGuid, productName_L, serialNumber_L)) {
            hidPaths.RemoveAt(hidPaths.Count - 1);
            return null;
        }

        // Raw input joysticks keep their device handle and LevelKind.Level1, which is what
        // FindJoystick matches incoming reports against.
        return CreateJoystick(LevelKind.Level1, deviceInfo, handle, usagePage, usage, id);
    }

    /// <summary>
    /// Builds a joystick from a HID entry that the raw pass did not record. After the usage check,
    /// it continues only when ProfileApplier.MatchesDeviceFilter returns true. These joysticks get
    /// LevelKind.Level4 and a zero handle, so OnHidJoystickInput never routes raw reports to them.
    /// </summary>
    private IInputDevice2 AddHidJoystick(NativeHid.HidDeviceEntry entry, int id) {
        DeviceInfo deviceInfo = NativeHid.GetDeviceInfo(entry);
        if (deviceInfo == null) return null;

        ushort usagePage = (ushort)deviceInfo.Caps.UsagePage;
        ushort usage = (ushort)deviceInfo.Caps.Usage;

        bool usageIsValid = IsValidControllerUsage(usagePage, usage);
        if (!usageIsValid) return null;

        bool check = ProfileApplier.MatchesDeviceFilter(Rewired.Utils.MiscTools.CreateHIDProductGuid(deviceInfo.Attributes.VendorId, deviceInfo.Attributes.ProductId), deviceInfo.ReadProductName(), deviceInfo.SerialNumber);
        if (!check) return null;

        return CreateJoystick(LevelKind.Level4, deviceInfo, IntPtr.Zero, usagePage, usage, id);
    }

    private IInputDevice2 CreateJoystick(LevelKind sourceType, DeviceInfo deviceInfo, IntPtr handle, ushort usagePage, ushort usage, int id) {
        // A custom driver is required for any usage page other than 1, or for a page-1 usage that
        // the helper does not count as a controller; the (12, 1) pair, for example, always
        // requires one.
        bool useCustomDriver = usagePage != 1 || !HidCapsHelper.Usages.IsControllerUsage(usage);

        string productName_L = deviceInfo.ReadProductName();
        string serialNumber_L = deviceInfo.SerialNumber;
        Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(deviceInfo.Attributes.VendorId, deviceInfo.Attributes.ProductId);

        // With XInput in use, devices recognised as XInput controllers are left out entirely.
        if (_configVars.useXInput) {
            bool isXInput = DeviceNameMatcher.IsXInputDevice(deviceInfo.DevicePath, productName_L, serialNumber_L, productGuid);
            if (isXInput) return null; // Is an xinput device
        }

        IInputDevice2 joystick = GetOrCreateJoystick(sourceType, handle, id, deviceInfo, _activeJoysticks, useCustomDriver);
        // A joystick that reports no inputs is disposed, and the device is skipped.
        if (joystick == null || !joystick.HasInputs) {
            if (joystick != null && !joystick.HasInputs) {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Exact match against the table: (1, 5) passes, while (1, 6) does not.
    /// </summary>
    private bool IsValidControllerUsage(ushort usagePage, ushort usage) {
        for (int i = 0; i < _validControllerUsages.Length; i++) {
            if (_validControllerUsages[i].usagePage == usagePage && _validControllerUsages[i].usage == usage) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unbuffered count query used by ScanJoysticks; a failure counts as 0.
    /// </summary>
    private int GetDeviceCount() {
        try {
            int count = NativeHid.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Buffered count query used by HasDeviceCountChanged; a failure counts as 0.
    /// </summary>
    private int GetDeviceCountFromBuffer() {
        try {
            int count = NativeHid.GetDeviceCount(ref _deviceCountParams, _deviceListInfoBuffer);
            return count;
        } catch (Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Tries a custom driver first, then a plain HidJoystick. If a custom driver is required but
    /// custom drivers are off, nothing is created. An existing joystick of the matching kind with
    /// the same InstanceGuid is reused and given the new id instead of being rebuilt.
    /// </summary>
    private IInputDevice2 GetOrCreateJoystick(LevelKind sourceType, IntPtr handle, int id, DeviceInfo deviceInfo, List<IInputDevice2> existingJoysticks, bool useCustomDriver) {
        if (useCustomDriver && !_useCustomDrivers) return null;

        // Custom Drivers
        try {
            if (_useCustomDrivers) {
                if (existingJoysticks != null) {
                    for (int i = 0; i < existingJoysticks.Count; i++) {
                        CustomDriverJoystick cd = existingJoysticks[i] as CustomDriverJoystick;
                        if (cd == null || cd.Driver == null) continue;
                        if (deviceInfo.InstanceGuid != cd.Info.InstanceGuid) continue;
                        // existing custom driver found
                        cd.SetJoystickId(id);
                        return cd; // return the existing joystick
                    }
                }
                // A negative driver id means no driver is known for this vendor and product pair.
                int driverId = HIDDeviceDriver.FindDriverId(deviceInfo.Attributes.VendorId, deviceInfo.Attributes.ProductId);
                if (driverId >= 0) {
                    // The output report handler wraps the device's report writer and is handed to
                    // both the driver and the new joystick.
                    var hidOutputReportHandler = new HidOutputReportHandler(new HidOutputReportHandler.WriteReportDelegate(deviceInfo.WriteOutputReport));
                    var i_driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(
                        _importUpdateLoop,
                        (deviceInfo.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.USB),
                        65535,
                        -65535,
                        -1,
                        4500,
                        (int)deviceInfo.Caps.InputReportByteLength,
                        (int)deviceInfo.Caps.OutputReportByteLength,
                        new Func<OutputReport, bool>(deviceInfo.WriteOutputReport),
                        new Action<OutputReport>(hidOutputReportHandler.WriteReport)));
                    if (i_driver != null) {
                        var cdj = new CustomDriverJoystick(id, sourceType, handle, deviceInfo, i_driver, hidOutputReportHandler);
                        return cdj; // returned added joystick
                    }
                }

                // Exit if a custom driver device could not be created
                if (useCustomDriver) return null;
            }
        } catch {
            // Reached for any exception in the custom-driver block; execution then continues with
            // the plain HID path below, including for devices whose usage required a custom
            // driver.
            Rewired.Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        // Normal HID Joysticks
        try {
            if (existingJoysticks != null) {
                for (int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystick hida = existingJoysticks[i] as HidJoystick;
                    if (hida == null) continue;
                    if (deviceInfo.InstanceGuid != hida.Info.InstanceGuid) continue;
                    // existing joystick found
                    hida.SetJoystickId(id);
                    return hida; // return the existing joystick
                }
            }
            // Construction failures return null, so the scan simply skips the device.
            return new HidJoystick(id, sourceType, handle, deviceInfo);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Linear search for the active joystick that matches both source kind and source handle; it
    /// returns null when the list is missing or nothing matches.
    /// </summary>
    private IInputDevice2 FindJoystick(LevelKind sourceType, IntPtr handle) {
        if (_activeJoysticks == null) return null;
        for (int i = 0; i < _activeJoysticks.Count; i++) {
            IInputDevice2 j = _activeJoysticks[i];
            if (j.SourceType == sourceType && j.SourceHandle == handle) return j;
        }
        return null;
    }

    /// <summary>
    /// Sort order: joysticks whose hardware id is not unique go after the rest. Everything else is
    /// ordered by VendorId and then by ProductId, so the same set of devices gets the same ids on
    /// every scan. When both sides are non-unique, they are ordered by VendorId and ProductId in
    /// the same way.
    /// </summary>
    private static int CompareJoysticks(IInputDevice2 j1, IInputDevice2 j2) {
        // Example: a unique-id pad with vendor 20 against a non-unique one with vendor 5 returns
        // -1, so the unique one sorts first despite the larger vendor. Two unique pads with vendor
        // 5 and products 9 and 3 return 1, which puts product 3 first. Equal vendor and product
        // return 0, and Array.Sort is not stable, so such ties may land in either order.
        bool u1 = ((IInputDevice)j1).Info.IsHardwareIdUnique;
        bool u2 = ((IInputDevice)j2).Info.IsHardwareIdUnique;
        if (u1 != u2)
            return u1 ? -1 : 1;

        int i1 = ((IInputDevice)j1).Info.VendorId;
        int i2 = ((IInputDevice)j2).Info.VendorId;
        if (i1 < i2)
            return -1;
        else if (i1 > i2)
            return 1;

        i1 = ((IInputDevice)j1).Info.ProductId;
        i2 = ((IInputDevice)j2).Info.ProductId;
        if (i1 < i2)
            return -1;
        else if (i1 > i2)
            return 1;
        return 0;
    }

    /// <summary>
    /// Registers the four controller usages with the message window handle, so their reports arrive
    /// through WindowProc. The failure flag is set inside the delegate and read afterwards, which
    /// works because RunAction calls the delegate synchronously. Nothing happens outside raw input
    /// mode.
    /// </summary>
    private void RegisterHidDevices() {
        if (_inputMode != InputMode.RawInput) return;
        bool failed = false;
        RunAction(delegate() {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, AccessFlags.Hidden, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, AccessFlags.Hidden, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, AccessFlags.Hidden, _messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.Consumer, HidUsage.Pointer, AccessFlags.Hidden, _messageWindow.Handle);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            Rewired.Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Removes the same four registrations; a failure is logged, not thrown.
    /// </summary>
    private void UnregisterHidDevices() {
        if (_inputMode != InputMode.RawInput) return;
        bool failed = false;
        RunAction(delegate() {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputApi.UnregisterDevice(HidUsagePage.Consumer, HidUsage.Pointer);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            Rewired.Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// Editor-only upkeep, run every Update once the deferred poll is done. If no allowed editor
    /// window has focus, mouse and keyboard are released. In raw input mode, the device list shows
    /// which other window is the mouse or keyboard target. A device kind is re-targeted when it is
    /// not yet initialized or such a window exists, falling back to the last remembered target when
    /// the lookup finds none.
    /// </summary>
    private void UpdateEditorRegistration() {
        if (!Rewired.ReInput.isAllowedEditorWindowFocused) {
            if (_isMouseInitialized) UnregisterMouse();
            if (_isKeyboardInitialized) UnregisterKeyboard();
            return;
        }

        if (_inputMode != InputMode.RawInput) {
            if (_useMouse && !_isMouseInitialized) RegisterMouse();
            if (_useKeyboard && !_isKeyboardInitialized) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceListBuffer, out count);

        if (_useMouse) {
            IntPtr mouseTarget;
            bool found = FindTargetWindow(Rewired.ControllerType.Mouse, _rawDeviceListBuffer, count, out mouseTarget);
            if (!_isMouseInitialized || found) {
                if (mouseTarget == IntPtr.Zero) mouseTarget = _mouseTargetHandle;
                SetMouseTarget(mouseTarget);
            }
        }

        if (_useKeyboard) {
            IntPtr keyboardTarget;
            bool found = FindTargetWindow(Rewired.ControllerType.Keyboard, _rawDeviceListBuffer, count, out keyboardTarget);
            if (!_isKeyboardInitialized || found) {
                if (keyboardTarget == IntPtr.Zero) keyboardTarget = _keyboardTargetHandle;
                SetKeyboardTarget(keyboardTarget);
            }
        }
    }

    /// <summary>
    /// Player-side counterpart of UpdateEditorRegistration. In raw input mode, mouse or keyboard is
    /// re-registered to the application window when it is not yet initialized or when the device
    /// list shows another window as its target.
    /// </summary>
    private void CheckDeviceChanges() {
        double now = Rewired.ReInput.realTime;
        // Example: after a pass at realTime 10.0, a call at 10.6 returns here, and the call at
        // 11.0 runs, because 11.0 is not less than 11.0.
        if (now < _lastDeviceChangeCheckTime + deviceChangeCheckInterval) return;
        _lastDeviceChangeCheckTime = now;

        if (_inputMode != InputMode.RawInput) {
            if (_useMouse && !_isMouseInitialized) RegisterMouse();
            if (_useKeyboard && !_isKeyboardInitialized) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceListBuffer, out count);

        if (_useMouse) {
            IntPtr mouseTarget;
            bool found = FindTargetWindow(Rewired.ControllerType.Mouse, _rawDeviceListBuffer, count, out mouseTarget);
            if (!_isMouseInitialized || found) {
                RefreshMouseTarget();
            }
        }

        if (_useKeyboard) {
            IntPtr keyboardTarget;
            bool found = FindTargetWindow(Rewired.ControllerType.Keyboard, _rawDeviceListBuffer, count, out keyboardTarget);
            if (!_isKeyboardInitialized || found) {
                RefreshKeyboard();
            }
        }
    }

    /// <summary>
    /// Acts only when another window is found as the mouse target. Clearing _isMouseInitialized
    /// first, with a false reset, makes the RegisterMouse call inside RefreshMouseTarget send a
    /// true reset, so the mouse source sees false and then true.
    /// </summary>
    private void ResetMouseRegistration() {
        if (_inputMode != InputMode.RawInput) {
            if (_useMouse && !_isMouseInitialized) RegisterMouse();
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceListBuffer, out count);
        IntPtr mouseTarget;
        if (!_useMouse || !FindTargetWindow(Rewired.ControllerType.Mouse, _rawDeviceListBuffer, count, out mouseTarget)) return;

        if (_isMouseInitialized) {
            _isMouseInitialized = false;
            _mouseSource.OnInputReset(false);
        }
        RefreshMouseTarget();
    }

    /// <summary>
    /// Releases the mouse. In raw input mode, the registry's mouse handling is switched off and the
    /// device registration changed. In every mode, the initialized flag is cleared and the mouse
    /// source told.
    /// </summary>
    private void UnregisterMouse() {
        if (_inputMode == InputMode.RawInput) {
            RawInputRegistry.SetMouseEnabled(false);
            UnregisterMouseDevice();
        }
        _isMouseInitialized = false;
        _mouseSource.OnInputReset(false);
    }

    /// <summary>
    /// Picks a target window: in the editor, the window found in the device list or else the last
    /// remembered one; in a player, the application window. With a non-zero target, the mouse
    /// registration is pointed at that window and the method returns. Only with no target and an
    /// initialized mouse is the registration removed.
    /// </summary>
    private void UnregisterMouseDevice() {
        if (!_useMouse) return;
        if (_inputMode != InputMode.RawInput) return;

        IntPtr target;
        if (_isEditor) {
            uint count;
            TryGetRawDeviceList(_rawDeviceListBuffer, out count);
            IntPtr foundTarget;
            if (FindTargetWindow(Rewired.ControllerType.Mouse, _rawDeviceListBuffer, count, out foundTarget)) {
                _mouseTargetHandle = foundTarget;
            }
            target = _mouseTargetHandle;
        } else {
            target = NativeMethods.GetWindowHandle();
        }

        if (target != IntPtr.Zero) {
            bool failed = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, AccessFlags.Hidden, target);
            } catch {
                failed = true;
            }
            if (failed) {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        if (!_isMouseInitialized) return;

        bool unregisterFailed = false;
        RunAction(delegate() {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if (unregisterFailed) {
            Rewired.Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// Registers the mouse with the message window, then remembers a foreign target and passes it
    /// to the registry; a zero target or the message window itself only re-registers.
    /// </summary>
    private void SetMouseTarget(IntPtr target) {
        if (_inputMode != InputMode.RawInput) return;
        RegisterMouse();
        if (target != IntPtr.Zero && target != _messageWindow.Handle) {
            _mouseTargetHandle = target;
            RawInputRegistry.SetTargetWindow(_mouseTargetHandle, true);
        }
    }

    /// <summary>
    /// Re-registers the mouse and points the registry at the current application window handle held
    /// by the watcher.
    /// </summary>
    private void RefreshMouseTarget() {
        if (_inputMode != InputMode.RawInput) return;
        RegisterMouse();
        RawInputRegistry.SetTargetWindow(_windowHandleWatcher.value, true);
    }

    /// <summary>
    /// In raw input mode, a failed registration clears the flag and sends a false reset. On
    /// success, or in any other mode, the mouse source gets a true reset only on the change from
    /// uninitialized, so the once-per-second callers do not repeat notifications.
    /// </summary>
    private void RegisterMouse() {
        if (_inputMode == InputMode.RawInput) {
            bool failed = false;
            RunAction(delegate() {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, AccessFlags.Hidden, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to register mouse.", true);
                _isMouseInitialized = false;
                _mouseSource.OnInputReset(false);
                return;
            }
        }
        if (!_isMouseInitialized) {
            _isMouseInitialized = true;
            _mouseSource.OnInputReset(true);
        }
    }

    /// <summary>
    /// Fills the buffer with up to MaxDevices headers and returns how many were written. size
    /// starts at the buffer's capacity and is passed by reference to the native call. A null buffer
    /// or a zero count gives false with count 0.
    /// </summary>
    public static bool TryGetRawDeviceList(DeviceStructBuffer buffer, out uint count) {
        count = 0;
        if (buffer == null) return false;
        uint size = (uint)buffer.MaxDevices;
        count = NativeMethods.GetRawInputDeviceList((IntPtr)(NativeBuffer)buffer, ref size, (uint)buffer.StructSize);
        return count != 0;
    }

    /// <summary>
    /// Walks count headers at StructSize steps and returns the first target window for the device
    /// kind that is neither zero nor the message window. Mouse matches usage page 1 with usage 2,
    /// and keyboard page 1 with usage 6. Example: keyboard headers targeting the message window and
    /// then window W give W and true. With no match, target stays zero and the result is false;
    /// other controller types never match.
    /// </summary>
    private unsafe bool FindTargetWindow(Rewired.ControllerType controllerType, DeviceStructBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if (buffer == null) return false;
        for (int i = 0; i < count; i++) {
            IntPtr ptr = buffer.GetPointer(i * buffer.StructSize);
            RawInputHeader* header = (RawInputHeader*)ptr.ToPointer();
            switch (controllerType) {
                case Rewired.ControllerType.Keyboard:
                    if (header->UsagePage == 1 && header->Usage == 6 && header->Target != IntPtr.Zero && header->Target != _messageWindow.Handle) {
                        target = header->Target;
                        return true;
                    }
                    break;
                case Rewired.ControllerType.Mouse:
                    if (header->UsagePage == 1 && header->Usage == 2 && header->Target != IntPtr.Zero && header->Target != _messageWindow.Handle) {
                        target = header->Target;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    private unsafe IntPtr FindMouseTarget() {
        DeviceStructBuffer buffer = null;
        try {
            buffer = new DeviceStructBuffer(RawInputHeader.Size, 100);
            uint numDevices = (uint)buffer.MaxDevices;
            uint dwCount = NativeMethods.GetRawInputDeviceList((IntPtr)(NativeBuffer)buffer, ref numDevices, (uint)buffer.StructSize);
            if (dwCount == 0) return IntPtr.Zero;
            for (int i = 0; i < dwCount; i++) {
                IntPtr ptr = buffer.GetPointer(i * buffer.StructSize);
                RawInputHeader* header = (RawInputHeader*)ptr.ToPointer();
                Rewired.Logger.Log("RI DEVICE " + i);
                Rewired.Logger.Log("usage = " + header->Usage);
                Rewired.Logger.Log("usagePage = " + header->UsagePage);
                Rewired.Logger.Log("flags = " + header->Flags);
                Rewired.Logger.Log("target = " + header->Target);
                if (header->UsagePage != 1) continue;
                if (header->Usage != 2) continue; // mouse only
                if (header->Target == IntPtr.Zero) continue;
                if (header->Target == _messageWindow.Handle) continue;
                return header->Target;
            }
            return IntPtr.Zero;
        } catch {
            return IntPtr.Zero;
        } finally {
            if (buffer != null) {
                buffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Re-registers the keyboard with the message window and remembers a foreign target; unlike the
    /// mouse path, the registry is not told about it.
    /// </summary>
    private void SetKeyboardTarget(IntPtr target) {
        if (_inputMode != InputMode.RawInput) return;
        RegisterKeyboard();
        if (target != IntPtr.Zero && target != _messageWindow.Handle) {
            _keyboardTargetHandle = target;
        }
    }

    /// <summary>
    /// Keyboard counterpart of RefreshMouseTarget; it only re-registers with the message window.
    /// </summary>
    private void RefreshKeyboard() {
        if (_inputMode != InputMode.RawInput) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Same flag and notification rules as RegisterMouse, applied to the keyboard source.
    /// </summary>
    private void RegisterKeyboard() {
        if (_inputMode == InputMode.RawInput) {
            bool failed = false;
            RunAction(delegate() {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, AccessFlags.Hidden, _messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to register keyboard.", true);
                _isKeyboardInitialized = false;
                _keyboardSource.OnInputReset(false);
                return;
            }
        }
        if (!_isKeyboardInitialized) {
            _isKeyboardInitialized = true;
            _keyboardSource.OnInputReset(true);
        }
    }

    /// <summary>
    /// Releases the keyboard; in every mode the flag is cleared and the keyboard source told.
    /// </summary>
    private void UnregisterKeyboard() {
        if (_inputMode == InputMode.RawInput) {
            UnregisterKeyboardDevice();
        }
        _isKeyboardInitialized = false;
        _keyboardSource.OnInputReset(false);
    }

    /// <summary>
    /// Same target choice and fallback as UnregisterMouseDevice, applied to the keyboard.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if (!_useKeyboard) return;
        if (_inputMode != InputMode.RawInput) return;

        IntPtr target;
        if (_isEditor) {
            uint count;
            TryGetRawDeviceList(_rawDeviceListBuffer, out count);
            IntPtr foundTarget;
            if (FindTargetWindow(Rewired.ControllerType.Keyboard, _rawDeviceListBuffer, count, out foundTarget)) {
                _keyboardTargetHandle = foundTarget;
            }
            target = _keyboardTargetHandle;
        } else {
            target = NativeMethods.GetWindowHandle();
        }

        if (target != IntPtr.Zero) {
            bool failed = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, AccessFlags.Hidden, target);
            } catch {
                failed = true;
            }
            if (failed) {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if (!_isKeyboardInitialized) return;

        bool unregisterFailed = false;
        RunAction(delegate() {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if (unregisterFailed) {
            Rewired.Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// Teardown order in raw input mode is mouse, then HID controllers, then keyboard; in other
    /// modes only the mouse is released.
    /// </summary>
    private void UnregisterInputDevices() {
        if (_inputMode == InputMode.RawInput) {
            if (_useMouse) UnregisterMouse();
            UnregisterHidDevices();
            if (_useKeyboard) UnregisterKeyboard();
        } else {
            if (_useMouse) UnregisterMouse();
        }
    }

    /// <summary>
    /// Hooks only the raw input streams this instance consumes, following the flags set in the
    /// constructor.
    /// </summary>
    private void SubscribeEvents() {
        if (_handleJoysticks) {
            RawInputApi.HidJoystickInputReceived += new Action<HidJoystickInputData>(OnHidJoystickInput);
        }
        if (_useMouse) {
            RawInputApi.MouseInputReceived += new Action<ControllerDataRecord>(OnMouseInput);
        }
        if (_useKeyboard) {
            RawInputApi.KeyboardInputReceived += new Action<MouseInputData>(OnKeyboardInput);
        }
    }

    /// <summary>
    /// Removal with a new delegate works because delegates for the same method and target compare
    /// equal. Removing a handler that was never added does nothing, so the constructor's failure
    /// path can call this safely.
    /// </summary>
    private void UnsubscribeEvents() {
        if (_handleJoysticks) {
            RawInputApi.HidJoystickInputReceived -= new Action<HidJoystickInputData>(OnHidJoystickInput);
        }
        if (_useMouse) {
            RawInputApi.MouseInputReceived -= new Action<ControllerDataRecord>(OnMouseInput);
        }
        if (_useKeyboard) {
            RawInputApi.KeyboardInputReceived -= new Action<MouseInputData>(OnKeyboardInput);
        }
    }

    /// <summary>
    /// Builds the window through RunAction and turns any failure, including a zero handle, into one
    /// exception for the constructor's catch.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.WindowProcDelegate windowProc) {
        bool failed = false;
        RunAction(delegate() {
            try {
                _messageWindow = CreateMessageWindowInstance(windowProc);
                if (_messageWindow == null) {
                    throw new Exception();
                }
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            throw new Exception("Error creating message window.");
        }
    }

    /// <summary>
    /// A window without a handle is disposed at once and reported as null.
    /// </summary>
    private static MessageWindow CreateMessageWindowInstance(MessageWindow.WindowProcDelegate windowProc) {
        MessageWindow window = new MessageWindow("RewiredMesssageWindow", true, windowProc);
        if (window.Handle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Order: registry setup, controller registration, the 100-entry device list buffer, then mouse
    /// and keyboard. The editor defers mouse and keyboard targeting to a later Update through
    /// _deviceInfoPollCount, while a player registers them straight away. The message handler is
    /// created last, and WindowProc drops messages until it exists.
    /// </summary>
    private void InitializeRawInput() {
        if (_inputMode != InputMode.RawInput) return;

        RawInputRegistry.Initialize();
        if (_handleJoysticks) {
            RegisterHidDevices();
        }
        if (_useMouse || _useKeyboard) {
            _rawDeviceListBuffer = new DeviceStructBuffer(RawInputHeader.Size, 100);
            if (_isEditor) {
                _deviceInfoPollCount = 1; // poll device info on a later update
            } else {
                if (_useMouse) RefreshMouseTarget();
                if (_useKeyboard) RefreshKeyboard();
            }
        }
        _rawInputHandler = RawInputRegistry.CreateHandler();
    }

    /// <summary>
    /// Runs the deferred editor lookup. Unlike UpdateEditorRegistration, it targets mouse and
    /// keyboard unconditionally, passing a zero target when none is found, and then marks the poll
    /// as done.
    /// </summary>
    private void PollDeviceInfo() {
        if (!_isEditor) return;
        if (_inputMode != InputMode.RawInput) return;
        if (_deviceInfoPollCount > 0) {
            _deviceInfoPollCount--;
            return;
        }

        uint count;
        TryGetRawDeviceList(_rawDeviceListBuffer, out count);
        if (_useMouse) {
            IntPtr mouseTarget;
            FindTargetWindow(Rewired.ControllerType.Mouse, _rawDeviceListBuffer, count, out mouseTarget);
            SetMouseTarget(mouseTarget);
        }
        if (_useKeyboard) {
            IntPtr keyboardTarget;
            FindTargetWindow(Rewired.ControllerType.Keyboard, _rawDeviceListBuffer, count, out keyboardTarget);
            SetKeyboardTarget(keyboardTarget);
        }
        _deviceInfoPollCount = -1;
    }

    /// <summary>
    /// A full-screen toggle re-targets the mouse and re-registers the keyboard.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen) {
        if (_useMouse) RefreshMouseTarget();
        if (_useKeyboard) RegisterKeyboard();
    }

    /// <summary>
    /// A mode change resets only the mouse, and only when another window is its registered target.
    /// </summary>
    private void OnFullScreenModeChanged(UnityEngine.FullScreenMode mode) {
        if (_useMouse) {
            ResetMouseRegistration();
        }
    }

    /// <summary>
    /// In the editor, registration is kept by UpdateEditorRegistration, so handle changes are
    /// ignored there.
    /// </summary>
    private void OnWindowHandleChanged(IntPtr handle) {
        if (_isEditor) return;
        if (_useMouse) RefreshMouseTarget();
        if (_useKeyboard) RefreshKeyboard();
    }

    /// <summary>
    /// Message procedure of the hidden window: while the instance is alive, every message goes to
    /// the raw input handler; the return value is always zero.
    /// </summary>
    private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if (!_isDisposed && _rawInputHandler != null) {
            _rawInputHandler.Invoke(hWnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Invokes the action at once on the calling thread, so any flag the action sets is visible as
    /// soon as this returns; a null action is ignored.
    /// </summary>
    private void RunAction(Action action, bool waitForCompletion) {
        if (action == null) return;
        action();
    }

    /// <summary>
    /// Routes a raw HID report, with a zero timestamp, to the Level1 joystick that has the same
    /// source handle; reports for unknown handles and any exception are dropped.
    /// </summary>
    private void OnHidJoystickInput(HidJoystickInputData data) {
        try {
            IInputDevice2 joystick = FindJoystick(LevelKind.Level1, data.sourceHandle);
            if (joystick == null) return;
            joystick.UpdateValue(data.data, data.dataLength, data.reportId, data.elementIndex, 0d);
        } catch {
        }
    }

    private void OnHidReportEvent(HidReportEvent reportEvent) {
        try {
            IInputDevice2 joystick = FindJoystick(LevelKind.Level1, reportEvent.reportHandle);
            if (joystick == null) return;
            joystick.UpdateValue(reportEvent.DeviceHandle, reportEvent.DataLength, reportEvent.ReportId, reportEvent.ElementIndex, reportEvent.Timestamp);
        } catch {
        }
    }

    /// <summary>
    /// Copies the event into the shared snapshot before handing it on.
    /// </summary>
    private void OnMouseInput(ControllerDataRecord data) {
        _mouseEventData.CopyFrom(ref data);
        ProcessMouseData(_mouseEventData);
    }

    /// <summary>
    /// Exceptions from the mouse source are swallowed, and that event is lost.
    /// </summary>
    private void ProcessMouseData(DeviceSnapshot data) {
        try {
            _mouseSource.ReadRawMouseData(data);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Keyboard events arrive typed as MouseInputData and are copied into the shared KeyEventInfo
    /// object.
    /// </summary>
    private void OnKeyboardInput(MouseInputData data) {
        _keyboardEventData.CopyFrom(ref data);
        ProcessKeyboardData(_keyboardEventData);
    }

    private void ProcessKeyboardData(KeyEventInfo data) {
        try {
            _keyboardSource.ReadRawKeyboardData(data);
        } catch {
        }
    }

    /// <summary>
    /// Public teardown; the finalizer is suppressed afterwards because the resources are already
    /// released.
    /// </summary>
    public void Dispose() {
        DisposeResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finalizer path: joystick objects are left alone, but registrations, the message window, the
    /// sources and the registry resources are still released.
    /// </summary>
    ~JoystickInputSource() {
        DisposeResources(false);
    }

    /// <summary>
    /// Runs only once, guarded by _isDisposed. Under the update lock, joysticks are unacquired and
    /// disposed (managed path only), input registrations removed, the message window destroyed, the
    /// sources disposed and the registry released.
    /// </summary>
    protected virtual void DisposeResources(bool disposing) {
        // Already disposed, so just return
        if (_isDisposed) return;

        // Handlers are removed before anything is torn down, which stops further input and window
        // callbacks into this instance.
        UnsubscribeEvents();
        Rewired.ReInput.ApplicationIsFullScreenChangedEvent -= new Action<bool>(OnFullScreenChanged);
        Rewired.ReInput.ApplicationFullScreenModeChangedEvent -= new Action<UnityEngine.FullScreenMode>(OnFullScreenModeChanged);

        lock (_updateLockObject) {
            if (disposing) {
                // Dispose joystick objects
                if (_activeJoysticks != null) {
                    for (int i = 0; i < _activeJoysticks.Count; i++) {
                        if (_activeJoysticks[i] == null) continue;
                        ((IInputDevice)_activeJoysticks[i]).Unacquire();
                        _activeJoysticks[i].Dispose();
                    }
                }
            }

            UnregisterInputDevices();
            if (_messageWindow != null) {
                _messageWindow.Dispose();
                _messageWindow = null;
            }

            if (_useMouse && _mouseSource != null) {
                _mouseSource.Dispose();
            }

            if (_useKeyboard && _keyboardSource != null) {
                _keyboardSource.Dispose();
            }

            RawInputRegistry.ReleaseResources();
        }

        // The device list buffer is freed last, outside the lock.
        if (_rawDeviceListBuffer != null) _rawDeviceListBuffer.Dispose();
        _isDisposed = true;
    }

    /// <summary>
    /// Plain holder for a usage page and usage, used only by the valid-usage table.
    /// </summary>
    private class HidUsagePair {
        public ushort usagePage;
        public ushort usage;

        public HidUsagePair(ushort usagePage, ushort usage) {
            this.usagePage = usagePage;
            this.usage = usage;
        }
    }
}
