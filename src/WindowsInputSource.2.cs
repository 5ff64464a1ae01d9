/*
 * Turns Windows device input into joystick, mouse and keyboard input for Rewired. It enumerates
 * HID game controllers into joystick objects, keeps the mouse and keyboard Raw Input registrations
 * aimed at the right window when Raw Input is the selected API, and forwards raw HID, mouse and
 * keyboard events from RawInputManager to those objects. The constructor creates a hidden message
 * window, registers device classes, builds the first joystick list and subscribes to the events.
 * Update rechecks registrations each frame, while UpdateDevices and UpdateFinished drive every
 * joystick. A device change takes two steps: RescanDevices fills _workingJoysticks under pollLock,
 * then FlushPendingJoysticks swaps them into the live list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Data;
using Rewired.Config;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Interfaces;
using Rewired.Utils;

using UnityEngine;
using Logger = Rewired.Logger;
using NativeBuffer = Rewired.Utils.Classes.Data.NativeBuffer;
using GUIText = Rewired.Internal.GUIText;
using ValueWatcher = Rewired.Utils.Classes.Utility.ValueWatcher;
using ValueWatcher_IntPtr = Rewired.Utils.Classes.Utility.ValueWatcher<System.IntPtr>;

internal class WindowsInputSource : IDisposable, IInputSource {

    private const float HIDvsUnityTimeWarmup = 0.25f;
    private const float pollTimerWarmup = 1.0f; // minimum time in seconds between registration checks

    /// <summary>
    /// The live joysticks, sorted and numbered by SetJoysticks. SetJoysticks clears and refills
    /// this same instance, so joysticksRO always views the current contents.
    /// </summary>
    private List<IJoystickSetup> joysticks;
    private List<IJoystickSetup> _workingJoysticks; // joysticks found by the last rescan, waiting to be applied
    private ReadOnlyCollection<IJoystickSetup> joysticksRO;
    private MouseInputSource _unifiedMouse;
    private KeyboardInputSource _unifiedKeyboard;

    private ConfigVars configVars;

    private UpdateLoopSetting _updateLoop;

    private readonly bool isEditor;
    private readonly bool supportsJoysticks;
    private readonly bool supportsMouse;
    private readonly bool supportsKeyboard;
    private readonly bool supportsAdvancedJoysticks;
    /// <summary>
    /// Each change of this flag is paired with a _unifiedMouse.HandleAppPause call carrying the new
    /// value. The same pairing holds for iskeyboardEnabled with _unifiedKeyboard.OnResetRequested.
    /// </summary>
    private bool isMouseEnabled;
    private bool iskeyboardEnabled;
    /// <summary>
    /// Set by SystemDeviceConnected and SystemDeviceDisconnected. It is cleared only by
    /// FlushPendingJoysticks.
    /// </summary>
    private bool _devicesChanged;
    /// <summary>
    /// Holds the last raw device count. GetHIDDevices sets it during each enumeration, and
    /// HasRawDeviceCountChanged sets it whenever a new query differs.
    /// </summary>
    private int _rawDeviceCount;
    /// <summary>
    /// Every Raw Input registration path checks this value. With any other API, only the enabled
    /// flags and unified-device callbacks change.
    /// </summary>
    private readonly WindowsInputApi _inputApi;
    /// <summary>
    /// Receives this process's current Raw Input registrations from TryGetRawInputData. It is
    /// created in RegisterDevices only when mouse or keyboard input is supported. Until then it is
    /// null, and lookups report no devices.
    /// </summary>
    private RawInputBuffer _registeredDevices;
    /// <summary>
    /// Records the last window, other than the message window, seen holding the mouse registration.
    /// The editor uses it as a fallback, and UnregisterMouse hands the mouse back to it.
    /// </summary>
    private IntPtr _mouseWindow;
    private IntPtr _keyboardWindow;
    /// <summary>
    /// Polls GetActiveWindow, starting from the window that is active at construction. Its
    /// ChangedEvent calls OnWindowChanged, and ActivateMouse reads its value as the capture target.
    /// </summary>
    private ValueWatcher_IntPtr _windowWatcher;
    /// <summary>
    /// Update ticks every watcher in this array. The constructor fills it with _windowWatcher only.
    /// </summary>
    private ValueWatcher[] _windowWatchers;

    /// <summary>
    /// Stores the ReInput.realTime of the last CheckRegistration run. CheckRegistration uses it for
    /// throttling.
    /// </summary>
    private double _lastConnectionPollTime;
    private MessageWindow _messageWindow;
    /// <summary>
    /// Holds the window procedure obtained from MouseCaptureManager at the end of RegisterDevices.
    /// WindowProc forwards messages to it only after it is set and before disposal.
    /// </summary>
    private WindowProcCallback _windowProc;
    /// <summary>
    /// The field is static, so every instance shares it and each constructor overwrites it.
    /// QueryRawDeviceCount passes it by reference.
    /// </summary>
    private static DeviceQuery.Options _deviceQueryOptions;
    private DeviceQuery.Header _deviceQueryHeader;
    /// <summary>
    /// Sized to the header's Size. That same value is written at offset 0 during construction,
    /// before any device count query uses the buffer.
    /// </summary>
    private NativeBuffer _deviceQueryBuffer;

    private static GUIText _DebugText;
    private bool disposed;

    /// <summary>
    /// The first found or created GUIText is cached in a static field, so later calls skip the
    /// scene search. If the found object has no GUIText, the cached value stays null and the next
    /// call searches again. A newly created object sits at the origin with lower-left anchoring.
    /// </summary>
    public static GUIText DebugLog {
        get {
            if(_DebugText != null) return _DebugText;
            var go = GameObject.Find("DebugScreenLog");
            if(go != null) {
                _DebugText = go.GetComponent<GUIText>();
                return _DebugText;
            }
            go = new GameObject("DebugScreenLog");
            go.transform.position = Vector3.zero;
            _DebugText = go.AddComponent<GUIText>();
            _DebugText.anchor = TextAnchor.LowerLeft;
            _DebugText.alignment = TextAlignment.Left;
            return _DebugText;
        }
    }

    /// <summary>
    /// RescanDevices, FlushPendingJoysticks and Dispose5 also hold this lock.
    /// </summary>
    private readonly object pollLock = new object(); // must lock this when changing the joystick list

    /// <summary>
    /// A value of -1 means no delayed registration is pending. In the editor, RegisterDevices sets
    /// it to 1. The first Update lowers it to 0, and the second performs the window assignment and
    /// resets it to -1. While it is non-negative, the editor skips UpdateEditorRegistration.
    /// </summary>
    private int waitForPickOrderAssignmentTimer = -1;

    /// <summary>
    /// These event objects are reused: each raw event is captured into the same instance and then
    /// dispatched. A receiver must therefore not keep the object after the call returns.
    /// </summary>
    private readonly MouseInputEvent _mouseEvent = new MouseInputEvent();
    private readonly KeyboardInputEvent _keyboardEvent = new KeyboardInputEvent();

    #region Constructors

    /// <summary>
    /// The order of steps matters. The window watcher, the flags and the lists must exist before
    /// the message window and device registration, and the first joystick list is built before
    /// input events are subscribed.
    /// </summary>
    public WindowsInputSource(
        Rewired.Data.ConfigVars configVars,
        bool handleJoysticks,
        bool useCustomDrivers,
        MouseInputSource unifiedMouse,
        KeyboardInputSource unifiedKeyboard
    ) {
        // If anything fails, the catch below disposes whatever was already built and then
        // rethrows.
        try {
            this.configVars = configVars;
            this._updateLoop = configVars.updateLoop;

            _windowWatcher = new ValueWatcher_IntPtr(NativeKeyboardApi.GetActiveWindow(), NativeKeyboardApi.GetActiveWindow, true);
            _windowWatcher.ChangedEvent += OnWindowChanged;
            _windowWatchers = new ValueWatcher[] { _windowWatcher };

            this.supportsJoysticks = handleJoysticks;
            this.supportsAdvancedJoysticks = useCustomDrivers;
            this._unifiedMouse = unifiedMouse;
            this._unifiedKeyboard = unifiedKeyboard;
            // Mouse and keyboard support come only from whether a unified source was passed in.
            // These readonly flags gate registration, subscription and disposal for the instance's
            // whole life.
            this.supportsMouse = unifiedMouse != null;
            this.supportsKeyboard = unifiedKeyboard != null;

            this.isEditor = Rewired.ReInput.isEditor;

            joysticks = new List<IJoystickSetup>();
            joysticksRO = new ReadOnlyCollection<IJoystickSetup>(joysticks);
            _workingJoysticks = new List<IJoystickSetup>();

            // Built once and reused by every QueryRawDeviceCount call. Size holds the marshaled
            // size of the options struct.
            _deviceQueryOptions = new DeviceQuery.Options() {
                Size = (uint)Marshal.SizeOf(typeof(DeviceQuery.Options)),
                PresentOnly = true,
                DeviceInterfaces = true,
                AllClasses = false,
                CurrentProfile = true,
                Parent = IntPtr.Zero
            };
            _deviceQueryHeader = DeviceQuery.Header.Create();
            _deviceQueryBuffer = new NativeBuffer((int)_deviceQueryHeader.Size);
            _deviceQueryBuffer.Write(_deviceQueryHeader.Size, 0);

            // The message window must exist first, because RegisterDevices targets its handle for
            // every registration.
            if(_inputApi == WindowsInputApi.RawInput) {
                CreateMessageWindow(new MessageWindow.WindowProcDelegate(WindowProc));
                RegisterDevices();
            }

            // If the first enumeration fails, the exception is rethrown, so the outer catch
            // disposes the instance.
            if(handleJoysticks) {
                try {
                    Initialize();
                    SetJoysticks(ref joysticks, GetHIDDevices(true));
                } catch(Exception ex) {
                    // Check for sandbox
                    if(ex.Data != null && ex.Data.Contains(1)) {
                        string reason = ex.Data[1] as string;
                        if(reason == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            // Subscribing after the first joystick list is built means OnHidValue lookups have
            // devices to match from the start.
            SubscribeInputEvents();

            // Observe the current application state
            Rewired.ReInput.ApplicationIsFullScreenChangedEvent += OnScreenModeChangedEvent;
            Rewired.ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChangedEvent;

        } catch(Exception ex) {
            // Dispose5 null-checks the message window, the registration buffer and the unified
            // sources, so it can run on a partly built instance.
            Dispose();
            throw ex;
        }
    }

    #endregion

    /// <summary>
    /// Has no body. The constructor calls it just before the first joystick enumeration.
    /// </summary>
    public void Initialize() {
    }

    /// <summary>
    /// Second half of a rescan. It passes _workingJoysticks to SetJoysticks, which disposes live
    /// joysticks that are no longer found. Because SetJoysticks empties the live list when given an
    /// empty list, calling this without a preceding RescanDevices, or calling it twice in a row,
    /// disposes every joystick.
    /// </summary>
    public void FlushPendingJoysticks() {
        if(supportsJoysticks) {
            lock(pollLock) {
                SetJoysticks(ref joysticks, _workingJoysticks);
                _workingJoysticks.Clear();
            }
        }
        if(supportsKeyboard) {
            // The keyboard is re-registered on every flush, even when joysticks are not supported.
            RegisterKeyboard();
        }
        _devicesChanged = false;
    }

    /// <summary>
    /// Enumerates under pollLock and parks the result in _workingJoysticks until
    /// FlushPendingJoysticks applies it. When Raw Input is reported available, it first sleeps 250
    /// ms. It returns true once enumeration completes; an exception escapes instead of returning
    /// false.
    /// </summary>
    public bool RescanDevices() {
        bool result = false;
        lock(pollLock) {
            if(IsRawInputAvailable()) System.Threading.Thread.Sleep(250);
            _workingJoysticks = GetHIDDevices(false);
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Compares a fresh count with the stored one and stores any new value. For example, stored 3
    /// and queried 4 returns true and stores 4; the next call with 4 returns false. A failed query
    /// reads as 0, which counts as a change whenever the stored count is nonzero.
    /// </summary>
    public bool HasRawDeviceCountChanged() {
        int count = QueryRawDeviceCount();
        if(count == _rawDeviceCount) return false;
        _rawDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from ProfileLoader is treated as Raw Input being unavailable.
    /// </summary>
    public bool IsRawInputAvailable() {
        try {
            return ProfileLoader.IsRawInputAvailable();
        } catch {
        }
        return false;
    }

    /// <summary>
    /// Both accessors are empty, so handlers added here are discarded and never called.
    /// </summary>
    public event Action DeviceListChanged {
        add { }
        remove { }
    }

    public void SystemDeviceDisconnected() {
        if(supportsJoysticks) {
            _devicesChanged = true;
        }
    }

    public void SystemDeviceConnected() {
        if(supportsJoysticks) {
            _devicesChanged = true;
        }
    }

    /// <summary>
    /// Ticking the watchers first lets a window change reactivate the mouse and keyboard in the
    /// player before the registration checks run. In the editor, normal registration waits until
    /// the delayed first-frame assignment has finished.
    /// </summary>
    public void Update() {
        for(int i = 0; i < _windowWatchers.Length; i++) {
            _windowWatchers[i].Update();
        }
        if(waitForPickOrderAssignmentTimer >= 0) {
            ProcessDelayedRegistration();
        }
        if(isEditor) {
            if(waitForPickOrderAssignmentTimer >= 0) return;
            if(supportsKeyboard || supportsMouse) UpdateEditorRegistration();
        } else {
            if(supportsKeyboard || supportsMouse) CheckRegistration();
        }
    }

    public void UpdateDevices(UpdateLoopType updateLoop) {
        if(!supportsJoysticks) return;
        // The count is read once, and null slots are skipped.
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            IJoystickInput joystick = joysticks[i];
            if(joystick == null) continue;
            joystick.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if(!supportsJoysticks) return;
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            IJoystickInput joystick = joysticks[i];
            if(joystick == null) continue;
            joystick.UpdateFinished();
        }
    }

    /// <summary>
    /// The `as` cast succeeds only when T is exactly IJoystickSetup. IList&lt;T&gt; is invariant,
    /// so any other T, including a base interface, returns null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return joysticksRO as IList<T>;
    }

    // Gets the list of available HID joysticks
    private List<IJoystickSetup> GetHIDDevices(bool debug) {
        // Without joystick support, this returns a new empty list, which SetJoysticks would treat
        // as "all devices gone".
        if(!supportsJoysticks) return new List<IJoystickSetup>();

        // Registration is refreshed before enumeration, so newly attached controllers are
        // included.
        RegisterHidDevices();

        var tempList = new List<IJoystickSetup>();
        // Updates the stored count, so HasRawDeviceCountChanged compares against the state seen by
        // this scan.
        _rawDeviceCount = GetRawDeviceCount();
        List<RawInputDeviceInfo> rawDevices = RawInputManager.GetDevices(debug);
        if(rawDevices == null) rawDevices = new List<RawInputDeviceInfo>();

        IList<ProfileLoader.HidDeviceEntry> hidInfos;
        try {
            // If the HID entry list cannot be read, the error is logged and enumeration continues
            // with an empty list.
            hidInfos = ProfileLoader.GetHidDeviceEntries();
        } catch(Exception e) {
            hidInfos = new List<ProfileLoader.HidDeviceEntry>();
            Logger.LogError("Exception getting HID device list.\n" + e);
        }

        // Create joysticks for the Raw Input HIDs
        var devicePaths = new List<string>();
        // The index advances only when a joystick is created, so indices stay consecutive across
        // both passes. For example, if three raw devices yield two joysticks, they get 0 and 1,
        // and the next XInput joystick gets 2.
        int unityJoyIndex = 0;
        for(int i = 0; i < rawDevices.Count; i++) {
            try {
                RawInputDeviceInfo rawDevice = rawDevices[i];
                if(rawDevice == null) continue; // skip null entries
                // Only entries of the HID raw device type become joysticks.
                if(rawDevice.Type != FrameNumberKeys.Hid) continue;

                var hidDevice = rawDevice as RawInputHidDeviceInfo;
                if(hidDevice == null) continue;
                IJoystickSetup device = CreateRawInputJoystick(rawDevice.Handle, hidDevice, hidInfos, devicePaths, unityJoyIndex);
                if(device != null) {
                    tempList.Add(device);
                    unityJoyIndex++;
                }
            } catch(Exception ex) {
                // A failing device is logged and skipped; the remaining devices are still
                // enumerated.
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With useXInput set, the HID pass below is skipped entirely.
        if(configVars.useXInput) return tempList;

        // Create joysticks for XInput devices not already handled through Raw Input
        for(int i = 0; i < hidInfos.Count; i++) {
            try {
                // Find returns the matching path or null, so a path already claimed by the Raw
                // Input pass, compared case-insensitively, is skipped.
                if(!string.IsNullOrEmpty(devicePaths.Find(p => p.Equals(hidInfos[i].Path, StringComparison.OrdinalIgnoreCase)))) continue;
                IJoystickSetup device = CreateXInputJoystick(hidInfos[i], unityJoyIndex);
                if(device != null) {
                    tempList.Add(device);
                    unityJoyIndex++;
                }
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }

        return tempList;
    }

    // Replaces the current joysticks with the found ones, disposing those that are gone
    private static void SetJoysticks(ref List<IJoystickSetup> current, List<IJoystickSetup> found) {
        if(current == null) current = new List<IJoystickSetup>();
        if(found == null) found = new List<IJoystickSetup>();

        // An empty result disposes every current joystick and empties the list.
        if(found.Count == 0) {
            current.ForEach(j => j.Dispose());
            current.Clear();
            return;
        }

        int foundCount = found.Count;
        int currentCount = current.Count;
        IJoystickSetup[] sorted = found.ToArray();
        // Sorting makes id assignment depend on port and collection order, not on enumeration
        // order.
        if(sorted.Length > 0) Array.Sort<IJoystickSetup>(sorted, CompareJoysticks);

        for(int i = 0; i < currentCount; i++) {
            IJoystickSetup existing = current[i];
            if(existing == null) continue;
            // A current joystick is disposed only if no found joystick has its DeviceId. Joysticks
            // that CreateHIDJoystick reused appear in both lists and survive.
            if(Array.Find(sorted, j => ((IJoystickInput)j).DeviceId == ((IJoystickInput)existing).DeviceId) == null) {
                existing.Dispose();
            }
        }

        // The list instance is cleared and refilled, not replaced, so joysticksRO keeps viewing
        // it. Ids are reassigned from 0 in sorted order.
        current.Clear();
        for(int i = 0; i < foundCount; i++) {
            if(sorted[i] == null) continue;
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Filters by usage and normalized path, opens the matching HID entry, and turns away page 1,
    /// usage 4 or 5 devices identified as XInput.
    /// </summary>
    private IJoystickSetup CreateRawInputJoystick(IntPtr hDevice, RawInputHidDeviceInfo info, IList<ProfileLoader.HidDeviceEntry> hidInfos, List<string> devicePaths, int unityJoyIndex) {
        ushort usagePage = (ushort)info.UsagePage;
        ushort usage = (ushort)info.Usage;
        string name = info.Name;
        if(!IsSupportedUsage(usagePage, usage)) return null;

        string path = DeviceEventMapper.NormalizePath(name);
        if(string.IsNullOrEmpty(path)) return null;
        // The path is recorded before the device lookup, so the XInput pass skips it even if no
        // device is found here.
        devicePaths.Add(path);

        IHidDevice hidDevice = ProfileLoader.FindDevice(hidInfos, path, StringComparison.OrdinalIgnoreCase);
        if(hidDevice == null) return null;

        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string productName = hidDevice.ReadProductName();
                string serialNumber = hidDevice.SerialNumber;
                Guid productGuid = MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                if(ProfileSerializer.IsXInputDevice(productGuid, productName, serialNumber)) {
                    // Removes the path added just above, so the XInput pass can still create this
                    // device when useXInput is off.
                    devicePaths.RemoveAt(devicePaths.Count - 1);
                    return null;
                }
            }
        }

        return CreateJoystick(JoystickSourceType.RawInput, hidDevice, hDevice, usagePage, usage, unityJoyIndex);
    }

    /// <summary>
    /// Opens the entry and returns a joystick only for a page 1, usage 4 or 5 device identified as
    /// XInput. Every other device returns null.
    /// </summary>
    private IJoystickSetup CreateXInputJoystick(ProfileLoader.HidDeviceEntry hidInfo, int unityJoyIndex) {
        IHidDevice hidDevice = ProfileLoader.OpenDevice(hidInfo);
        if(hidDevice == null) return null;

        ushort usagePage = (ushort)hidDevice.Capabilities.UsagePage;
        ushort usage = (ushort)hidDevice.Capabilities.Usage;
        if(!IsSupportedUsage(usagePage, usage)) return null;

        bool isXInput = false;
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                isXInput = ProfileSerializer.IsXInputDevice(
                    MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId),
                    hidDevice.ReadProductName(),
                    hidDevice.SerialNumber
                );
            }
        }
        if(!isXInput) return null;

        // Created as a Hid source with a zero handle. OnHidValue looks up RawInput sources only,
        // so it never feeds this joystick.
        return CreateJoystick(JoystickSourceType.Hid, hidDevice, IntPtr.Zero, usagePage, usage, unityJoyIndex);
    }

    private IJoystickSetup CreateJoystick(JoystickSourceType sourceType, IHidDevice hidDevice, IntPtr hDevice, ushort usagePage, ushort usage, int unityJoyIndex) {
        // True unless the device is on page 1 with a joystick usage. For example, page 12 usage 1
        // is true, so it is built only through a custom driver.
        bool requiresCustomDriver = usagePage != 1 || !HidUsages.GenericDesktop.IsJoystickUsage(usage);

        // With useXInput on, gamepads that NameMatcher identifies from path, name, serial and
        // product GUID are left out.
        if(configVars.useXInput && usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string productName = hidDevice.ReadProductName();
                string serialNumber = hidDevice.SerialNumber;
                Guid productGuid = MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                bool isXInput = NameMatcher.IsXInputDevice(hidDevice.DevicePath, productName, serialNumber, productGuid);
                if(isXInput) return null;
            }
        }

        IJoystickSetup joystick = CreateHIDJoystick(sourceType, hDevice, unityJoyIndex, hidDevice, joysticks, requiresCustomDriver);
        // A joystick that reports no inputs is disposed and dropped, so callers see null.
        if(joystick == null || !joystick.HasInputs) {
            if(joystick != null && !joystick.HasInputs) joystick.Dispose();
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear scan of _usageFilters that requires both the page and the usage to match exactly.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for(int i = 0; i < _usageFilters.Length; i++) {
            if(_usageFilters[i].usagePage != usagePage || _usageFilters[i].usage != usage) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns 0 when the count cannot be read.
    /// </summary>
    private int GetRawDeviceCount() {
        try {
            int count = ProfileLoader.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Uses the prepared options and buffer. Any failure reads as 0.
    /// </summary>
    private int QueryRawDeviceCount() {
        try {
            int count = ProfileLoader.GetDeviceCount(ref _deviceQueryOptions, _deviceQueryBuffer);
            return count;
        } catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Tries the custom-driver path first when advanced joysticks are enabled, then the plain HID
    /// joystick. Either path reuses an existing joystick with the same InstanceId and re-indexes
    /// it, so a rescan keeps its object and state.
    /// </summary>
    private IJoystickSetup CreateHIDJoystick(JoystickSourceType sourceType, IntPtr hDevice, int unityJoyIndex, IHidDevice d, List<IJoystickSetup> existing, bool requiresCustomDriver) {
        // Devices that need a custom driver are rejected outright when advanced joysticks are
        // disabled.
        if(requiresCustomDriver && !supportsAdvancedJoysticks) return null;

        try {
            if(supportsAdvancedJoysticks) {

                if(existing != null) {
                    for(int i = 0; i < existing.Count; i++) {
                        var dd = existing[i] as WindowsHIDCustomDriverJoystick;
                        if(dd == null || dd.Driver == null) continue;
                        if(d.InstanceId != dd.HidDevice.InstanceId) continue;

                        dd.SetJoystickId(unityJoyIndex);
                        return dd;
                    }
                }

                // Drivers are looked up by vendor and product id; a negative id means no driver
                // matches.
                int driverId = HIDDeviceDriver.FindDriverId(d.Attributes.VendorId, d.Attributes.ProductId);
                if(driverId >= 0) {
                    // The output report handler wraps the device's write method and is passed to
                    // both the driver and the joystick.
                    var outputReportHandler = new HidOutputReportHandler(d.WriteOutputReport);
                    var driver = HIDDeviceDriver.GetDriver(driverId,
                        new HIDDeviceDriver.InitArgs(
                            _updateLoop,
                            d.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.USB,
                            65535,
                            -65535,
                            -1,
                            4500,
                            (int)d.Capabilities.InputReportByteLength,
                            (int)d.Capabilities.OutputReportByteLength,
                            d.WriteOutputReport,
                            outputReportHandler.WriteReport
                        )
                    );
                    // A null driver falls through to the requiresCustomDriver check below.
                    if(driver != null) {
                        var joystick = new WindowsHIDCustomDriverJoystick(
                            unityJoyIndex,
                            sourceType,
                            hDevice,
                            d,
                            driver,
                            outputReportHandler
                        );

                        return joystick;
                    }
                }

                // Devices that need a custom driver don't fall back to the default HID joystick
                if(requiresCustomDriver) return null;
            }
        } catch {
            // Any exception in the custom path, including for devices that require a driver, ends
            // up here and continues to the plain HID path.
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try {

            // Only WindowsHIDJoystick instances with the same InstanceId are reused here.
            if(existing != null) {
                for(int i = 0; i < existing.Count; i++) {
                    var dd = existing[i] as WindowsHIDJoystick;
                    if(dd == null) continue;
                    if(d.InstanceId != dd.HidDevice.InstanceId) continue;
                    dd.SetJoystickId(unityJoyIndex);
                    return dd;
                }
            }

            return new WindowsHIDJoystick(
                unityJoyIndex,
                sourceType,
                hDevice,
                d
            );
        } catch {
            // A failure to construct the plain joystick yields null, which CreateJoystick passes
            // on as "no joystick".
            return null;
        }
    }

    /// <summary>
    /// Returns the first joystick whose source type and source handle both match, or null.
    /// </summary>
    private IJoystickSetup FindJoystick(JoystickSourceType sourceType, IntPtr hDevice) {
        if(joysticks == null) return null;
        for(int i = 0; i < joysticks.Count; i++) {
            IJoystickSetup j = joysticks[i];
            if(j.SourceType != sourceType) continue;
            if(j.SourceHandle != hDevice) continue;
            return j;
        }
        return null;
    }

    /// <summary>
    /// Devices that are not open sort after open ones. Open devices are ordered by port, then by
    /// collection. For example, A on port 0 collection 1 and B on port 0 collection 0 order as B,
    /// then A.
    /// </summary>
    private static int CompareJoysticks(IJoystickSetup a, IJoystickSetup b) {
        if(!((IJoystickInput)a).HidDevice.IsOpen) return 1;
        if(!((IJoystickInput)b).HidDevice.IsOpen) return -1;

        int portA = ((IJoystickInput)a).HidDevice.PortIndex;
        int portB = ((IJoystickInput)b).HidDevice.PortIndex;
        if(portA < portB) return -1;
        if(portA > portB) return 1;

        int collectionA = ((IJoystickInput)a).HidDevice.CollectionIndex;
        int collectionB = ((IJoystickInput)b).HidDevice.CollectionIndex;
        if(collectionA < collectionB) return -1;
        if(collectionA > collectionB) return 1;
        return 0;
    }

    #region Device Registration

    /// <summary>
    /// Registers four usages with InputSink, aimed at the message window, so joystick input arrives
    /// even when the application is not in the foreground. A single try spans all four calls, so a
    /// failure skips the remaining ones and logs one error.
    /// </summary>
    private void RegisterHidDevices() {
        if(_inputApi != WindowsInputApi.RawInput) return;
        bool failed = false;
        InvokeAction(() => {
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, RawInputFlags.InputSink, _messageWindow.WindowHandle);
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, RawInputFlags.InputSink, _messageWindow.WindowHandle);
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, RawInputFlags.InputSink, _messageWindow.WindowHandle);
                RawInputManager.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, RawInputFlags.InputSink, _messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Mirrors RegisterHidDevices. A failure stops the remaining unregistrations and logs once.
    /// </summary>
    private void UnregisterHidDevices() {
        if(_inputApi != WindowsInputApi.RawInput) return;
        bool failed = false;
        InvokeAction(() => {
            try {
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputManager.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// While an allowed editor window has focus, takes the mouse and keyboard back into the message
    /// window whenever they are disabled or another window holds their registration. For example,
    /// if the mouse is enabled but window W holds it, SetMouseWindow(W) re-registers the mouse and
    /// records W. When no editor window has focus, both are disabled, which hands them back.
    /// </summary>
    private void UpdateEditorRegistration() {
        if(Rewired.ReInput.isAllowedEditorWindowFocused) {
            if(_inputApi == WindowsInputApi.RawInput) {
                uint count;
                TryGetRawInputData(_registeredDevices, out count);
                if(supportsMouse) {
                    IntPtr mouseWindow;
                    bool found = FindRegisteredDevice(ControllerType.Mouse, _registeredDevices, count, out mouseWindow);
                    if(!isMouseEnabled || found) {
                        // If no other window holds the registration, the last known window is
                        // kept.
                        if(mouseWindow == IntPtr.Zero) mouseWindow = _mouseWindow;
                        SetMouseWindow(mouseWindow);
                    }
                }
                if(supportsKeyboard) {
                    IntPtr keyboardWindow;
                    bool found = FindRegisteredDevice(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow);
                    if(!iskeyboardEnabled || found) {
                        if(keyboardWindow == IntPtr.Zero) keyboardWindow = _keyboardWindow;
                        SetKeyboardWindow(keyboardWindow);
                    }
                }
            } else {
                if(supportsMouse && !isMouseEnabled) RegisterMouse();
                if(supportsKeyboard && !iskeyboardEnabled) RegisterKeyboard();
            }
        } else {
            if(isMouseEnabled) DisableMouse();
            if(iskeyboardEnabled) DisableKeyboard();
        }
    }

    /// <summary>
    /// Runs at most once per pollTimerWarmup seconds. If the last run was at 10.0, a call at 10.6
    /// returns early; a call at 11.0 runs and stores 11.0.
    /// </summary>
    private void CheckRegistration() {
        double time = Rewired.ReInput.realTime;
        if(time < _lastConnectionPollTime + pollTimerWarmup) return;
        _lastConnectionPollTime = time;

        if(_inputApi == WindowsInputApi.RawInput) {
            uint count;
            TryGetRawInputData(_registeredDevices, out count);
            if(supportsMouse) {
                IntPtr mouseWindow;
                bool found = FindRegisteredDevice(ControllerType.Mouse, _registeredDevices, count, out mouseWindow);
                // Reactivates when the mouse is not enabled or another window has taken its
                // registration.
                if(!isMouseEnabled || found) ActivateMouse();
            }
            if(supportsKeyboard) {
                IntPtr keyboardWindow;
                bool found = FindRegisteredDevice(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow);
                if(!iskeyboardEnabled || found) ActivateKeyboard();
            }
        } else {
            if(supportsMouse && !isMouseEnabled) RegisterMouse();
            if(supportsKeyboard && !iskeyboardEnabled) RegisterKeyboard();
        }
    }

    /// <summary>
    /// Acts only when another window holds the mouse. It clears the enabled state with
    /// HandleAppPause(false); ActivateMouse then sets it again and sends HandleAppPause(true), so
    /// the unified mouse sees a full off and on cycle.
    /// </summary>
    private void ResetMouseRegistration() {
        if(_inputApi == WindowsInputApi.RawInput) {
            uint count;
            TryGetRawInputData(_registeredDevices, out count);
            IntPtr mouseWindow;
            if(!supportsMouse || !FindRegisteredDevice(ControllerType.Mouse, _registeredDevices, count, out mouseWindow)) return;
            if(isMouseEnabled) {
                isMouseEnabled = false;
                _unifiedMouse.HandleAppPause(false);
            }
            ActivateMouse();
        } else {
            if(supportsMouse && !isMouseEnabled) RegisterMouse();
        }
    }

    /// <summary>
    /// Capture is switched off and the registration handed away before the flag is cleared and the
    /// unified mouse is told.
    /// </summary>
    private void DisableMouse() {
        if(_inputApi == WindowsInputApi.RawInput) {
            MouseCaptureManager.SetEnabled(false);
            UnregisterMouse();
        }
        isMouseEnabled = false;
        _unifiedMouse.HandleAppPause(false);
    }

    /// <summary>
    /// In the player, hands the mouse registration to the active window. In the editor, it goes to
    /// the window that now holds it, or else to the last known one. Registering the same usage for
    /// another window moves this process's registration there. A full unregister happens only when
    /// there is no target window and the mouse is enabled.
    /// </summary>
    private void UnregisterMouse() {
        if(!supportsMouse) return;
        if(_inputApi != WindowsInputApi.RawInput) return;

        IntPtr hWnd;
        if(!isEditor) {
            hWnd = NativeKeyboardApi.GetActiveWindow();
        } else {
            uint count;
            TryGetRawInputData(_registeredDevices, out count);
            IntPtr target;
            if(FindRegisteredDevice(ControllerType.Mouse, _registeredDevices, count, out target)) _mouseWindow = target;
            hWnd = _mouseWindow;
        }

        if(hWnd != IntPtr.Zero) {
            // Hand the mouse over to the other window
            bool failed = false;
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputFlags.InputSink, hWnd);
            } catch {
                failed = true;
            }
            if(failed) {
                Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        if(!isMouseEnabled) return;
        bool unregisterFailed = false;
        InvokeAction(() => {
            try {
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if(unregisterFailed) {
            Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// The mouse is always re-registered first. A zero handle or the message window's own handle
    /// leaves the recorded capture target unchanged.
    /// </summary>
    private void SetMouseWindow(IntPtr hWnd) {
        if(_inputApi != WindowsInputApi.RawInput) return;
        RegisterMouse();
        if(hWnd == IntPtr.Zero || hWnd == _messageWindow.WindowHandle) return;
        _mouseWindow = hWnd;
        MouseCaptureManager.SetTargetWindow(_mouseWindow, true);
    }

    /// <summary>
    /// Registers the mouse and points capture at the window the watcher last reported as active.
    /// </summary>
    private void ActivateMouse() {
        if(_inputApi != WindowsInputApi.RawInput) return;
        RegisterMouse();
        MouseCaptureManager.SetTargetWindow(_windowWatcher.value, true);
    }

    /// <summary>
    /// On failure, the mouse ends up disabled and the unified mouse is paused. On success, or with
    /// a non-Raw Input API, the enabled state is set, and HandleAppPause(true) is sent only when
    /// the flag changes.
    /// </summary>
    private void RegisterMouse() {
        if(_inputApi == WindowsInputApi.RawInput) {
            bool failed = false;
            InvokeAction(() => {
                try {
                    RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputFlags.InputSink, _messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register mouse.", true);
                isMouseEnabled = false;
                _unifiedMouse.HandleAppPause(false);
                return;
            }
        }
        if(!isMouseEnabled) {
            isMouseEnabled = true;
            _unifiedMouse.HandleAppPause(true);
        }
    }

    /// <summary>
    /// The buffer's capacity is passed as the size argument, and the element count becomes the
    /// result. This returns false with a count of 0 for a null buffer or when no entries are
    /// reported.
    /// </summary>
    public static bool TryGetRawInputData(RawInputBuffer buffer, out uint count) {
        count = 0;
        if(buffer == null) return false;
        uint size = (uint)buffer.Capacity;
        count = NativeKeyboardApi.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref size, (uint)buffer.ElementSize);
        return count != 0;
    }

    // Finds a registered device of the given type whose target is a window other than the message window
    private unsafe bool FindRegisteredDevice(ControllerType controllerType, RawInputBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if(buffer == null) return false;
        for(int i = 0; i < count; i++) {
            // Entries sit at multiples of ElementSize from the start of the buffer.
            RawInputDevice* device = (RawInputDevice*)buffer.GetPointer(i * buffer.ElementSize).ToPointer();
            switch(controllerType) {
                case ControllerType.Keyboard:
                    if(device->UsagePage != 1 || device->Usage != 6) continue;
                    break;
                case ControllerType.Mouse:
                    if(device->UsagePage != 1 || device->Usage != 2) continue;
                    break;
                // Controller types other than keyboard and mouse never match, so the method
                // returns false for them.
                default:
                    continue;
            }
            // Entries with no target, or aimed at this instance's message window, are skipped. A
            // true result therefore means some other window holds the registration.
            if(device->Target == IntPtr.Zero || device->Target == _messageWindow.WindowHandle) continue;
            target = device->Target;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same pattern as SetMouseWindow, but there is no capture target; only the window is
    /// remembered.
    /// </summary>
    private void SetKeyboardWindow(IntPtr hWnd) {
        if(_inputApi != WindowsInputApi.RawInput) return;
        RegisterKeyboard();
        if(hWnd == IntPtr.Zero) return;
        if(hWnd != _messageWindow.WindowHandle) {
            _keyboardWindow = hWnd;
        }
    }

    private void ActivateKeyboard() {
        if(_inputApi != WindowsInputApi.RawInput) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Mirrors RegisterMouse. The unified keyboard gets OnResetRequested(false) on failure and
    /// OnResetRequested(true) only when the flag turns on.
    /// </summary>
    private void RegisterKeyboard() {
        if(_inputApi == WindowsInputApi.RawInput) {
            bool failed = false;
            InvokeAction(() => {
                try {
                    RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputFlags.InputSink, _messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register keyboard.", true);
                iskeyboardEnabled = false;
                _unifiedKeyboard.OnResetRequested(false);
                return;
            }
        }
        if(!iskeyboardEnabled) {
            iskeyboardEnabled = true;
            _unifiedKeyboard.OnResetRequested(true);
        }
    }

    /// <summary>
    /// Hands the registration away first, then clears the flag and notifies the unified keyboard.
    /// </summary>
    private void DisableKeyboard() {
        if(_inputApi == WindowsInputApi.RawInput) {
            UnregisterKeyboard();
        }
        iskeyboardEnabled = false;
        _unifiedKeyboard.OnResetRequested(false);
    }

    /// <summary>
    /// Same hand-over rules as UnregisterMouse, applied to the keyboard usage and _keyboardWindow.
    /// </summary>
    private void UnregisterKeyboard() {
        if(!supportsKeyboard) return;
        if(_inputApi != WindowsInputApi.RawInput) return;

        IntPtr hWnd;
        if(!isEditor) {
            hWnd = NativeKeyboardApi.GetActiveWindow();
        } else {
            uint count;
            TryGetRawInputData(_registeredDevices, out count);
            IntPtr target;
            if(FindRegisteredDevice(ControllerType.Keyboard, _registeredDevices, count, out target)) _keyboardWindow = target;
            hWnd = _keyboardWindow;
        }

        if(hWnd != IntPtr.Zero) {
            // Hand the keyboard over to the other window
            bool failed = false;
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputFlags.InputSink, hWnd);
            } catch {
                failed = true;
            }
            if(failed) {
                Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if(!iskeyboardEnabled) return;
        bool unregisterFailed = false;
        InvokeAction(() => {
            try {
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if(unregisterFailed) {
            Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// With Raw Input, releases the mouse, then the HID usages, then the keyboard. With any other
    /// API, only the mouse state is cleared.
    /// </summary>
    private void UnregisterAll() {
        if(_inputApi == WindowsInputApi.RawInput) {
            if(supportsMouse) DisableMouse();
            UnregisterHidDevices();
            if(supportsKeyboard) DisableKeyboard();
        } else {
            if(supportsMouse) DisableMouse();
        }
    }

    /// <summary>
    /// MouseCaptureManager is initialized before any registration. In the editor, mouse and
    /// keyboard activation is deferred one frame through the timer; in the player, it happens
    /// immediately. _windowProc is fetched last, so WindowProc forwards nothing before this point.
    /// </summary>
    private void RegisterDevices() {
        if(_inputApi != WindowsInputApi.RawInput) return;

        MouseCaptureManager.Initialize();
        if(supportsJoysticks) {
            RegisterHidDevices();
        }
        if(supportsMouse || supportsKeyboard) {
            // Creates room for 100 registration entries, each of RawInputDevice.Size bytes.
            _registeredDevices = new RawInputBuffer(RawInputDevice.Size, 100);
            if(isEditor) {
                // Wait a frame before taking over devices from the editor windows
                waitForPickOrderAssignmentTimer = 1;
            } else {
                if(supportsMouse) ActivateMouse();
                if(supportsKeyboard) ActivateKeyboard();
            }
        }
        _windowProc = MouseCaptureManager.GetWindowProc();
    }

    /// <summary>
    /// Counts the timer down once per Update, then assigns windows from the current registrations.
    /// If no other window holds a device, the zero handle still triggers re-registration but leaves
    /// the remembered window unchanged.
    /// </summary>
    private void ProcessDelayedRegistration() {
        if(!isEditor) return;
        if(_inputApi != WindowsInputApi.RawInput) return;
        if(waitForPickOrderAssignmentTimer > 0) {
            waitForPickOrderAssignmentTimer--;
            return;
        }

        uint count;
        TryGetRawInputData(_registeredDevices, out count);
        if(supportsMouse) {
            IntPtr mouseWindow;
            FindRegisteredDevice(ControllerType.Mouse, _registeredDevices, count, out mouseWindow);
            SetMouseWindow(mouseWindow);
        }
        if(supportsKeyboard) {
            IntPtr keyboardWindow;
            FindRegisteredDevice(ControllerType.Keyboard, _registeredDevices, count, out keyboardWindow);
            SetKeyboardWindow(keyboardWindow);
        }
        waitForPickOrderAssignmentTimer = -1;
    }

    #endregion

    #region Input Events

    /// <summary>
    /// Uses the same readonly flags as UnsubscribeInputEvents, so every handler added here is
    /// removed there.
    /// </summary>
    private void SubscribeInputEvents() {
        if(supportsJoysticks) {
            RawInputManager.HidValueReceived += OnHidValue;
        }
        if(supportsMouse) {
            RawInputManager.MouseReceived += OnRawMouse;
        }
        if(supportsKeyboard) {
            RawInputManager.KeyboardReceived += OnRawKeyboard;
        }
    }

    private void UnsubscribeInputEvents() {
        if(supportsJoysticks) {
            RawInputManager.HidValueReceived -= OnHidValue;
        }
        if(supportsMouse) {
            RawInputManager.MouseReceived -= OnRawMouse;
        }
        if(supportsKeyboard) {
            RawInputManager.KeyboardReceived -= OnRawKeyboard;
        }
    }

    /// <summary>
    /// Matches the event to a RawInput joystick by device handle and passes the report along.
    /// Exceptions are swallowed, so they do not propagate into RawInputManager's event raise.
    /// </summary>
    private void OnHidValue(RawValueData data) {
        try {
            IJoystickSetup joystick = FindJoystick(JoystickSourceType.RawInput, data.Device);
            if(joystick == null) return;
            joystick.UpdateValue(data.ReportHandle, data.DataLength, data.UsagePage, data.Usage, 0d);
        } catch {
        }
    }

    /// <summary>
    /// Reuses the single _mouseEvent instance for every event instead of allocating a new one.
    /// </summary>
    private void OnRawMouse(RawMouseData data) {
        _mouseEvent.Capture(ref data);
        DispatchMouseEvent(_mouseEvent);
    }

    private void DispatchMouseEvent(MouseInputEvent evt) {
        try {
            _unifiedMouse.ProcessInput(evt);
        } catch(Exception) {
        }
    }

    private void OnRawKeyboard(RawKeyboardData data) {
        _keyboardEvent.Capture(ref data);
        DispatchKeyboardEvent(_keyboardEvent);
    }

    /// <summary>
    /// Exceptions from the unified keyboard are swallowed.
    /// </summary>
    private void DispatchKeyboardEvent(KeyboardInputEvent evt) {
        try {
            _unifiedKeyboard.HandleRawKey(evt);
        } catch {
        }
    }

    #endregion

    #region Message Window

    /// <summary>
    /// Any failure, including a null window, becomes one exception. That exception aborts the
    /// constructor, which then disposes the instance.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.WindowProcDelegate windowProc) {
        bool failed = false;
        InvokeAction(() => {
            try {
                _messageWindow = CreateWindow(windowProc);
                if(_messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            throw new Exception("Error creating message window.");
        }
    }

    /// <summary>
    /// A zero handle means creation failed; the partial window is disposed and null is returned.
    /// </summary>
    private static MessageWindow CreateWindow(MessageWindow.WindowProcDelegate windowProc) {
        var window = new MessageWindow("RewiredMesssageWindow", true, windowProc);
        if(window.WindowHandle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Forwards every message to the MouseCaptureManager procedure while not disposed. It returns
    /// zero whatever that procedure does.
    /// </summary>
    private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(!disposed) {
            if(_windowProc != null) _windowProc(hWnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action at once on the calling thread and ignores a null action.
    /// </summary>
    private void InvokeAction(Action action, bool wait) {
        if(action == null) return;
        action();
    }

    #endregion

    #region Platform Detection

    /// <summary>
    /// A full-screen toggle re-registers the mouse, with a fresh capture target, and the keyboard.
    /// </summary>
    private void OnScreenModeChangedEvent(bool value) {
        if(supportsMouse) ActivateMouse();
        if(supportsKeyboard) RegisterKeyboard();
    }

    private void OnFullScreenModeChangedEvent(FullScreenMode value) {
        if(supportsMouse) {
            ResetMouseRegistration();
        }
    }

    /// <summary>
    /// In the player, a newly active window gets the mouse capture target and keyboard
    /// registration. The editor handles this in UpdateEditorRegistration instead.
    /// </summary>
    private void OnWindowChanged(IntPtr hwnd) {
        if(isEditor) return;
        if(supportsMouse) ActivateMouse();
        if(supportsKeyboard) ActivateKeyboard();
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Runs the teardown with disposing set to true and suppresses the finalizer, which would
    /// otherwise call Dispose5(false).
    /// </summary>
    public void Dispose() {
        Dispose5(true);
        GC.SuppressFinalize(this);
    }

    ~WindowsInputSource() {
        Dispose5(false);
    }

    /// <summary>
    /// Runs only once, guarded by the disposed flag. Events are unsubscribed first, so no callbacks
    /// arrive during teardown. Joysticks are unacquired and disposed only on an explicit Dispose,
    /// not from the finalizer. The rest runs under pollLock, so it cannot overlap a rescan or
    /// flush. The unified mouse and keyboard passed to the constructor are disposed here too.
    /// </summary>
    protected virtual void Dispose5(bool disposing) {
        if(disposed) return;

        UnsubscribeInputEvents();
        Rewired.ReInput.ApplicationIsFullScreenChangedEvent -= OnScreenModeChangedEvent;
        Rewired.ReInput.ApplicationFullScreenModeChangedEvent -= OnFullScreenModeChangedEvent;

        lock(pollLock) {
            if(disposing && joysticks != null) {
                for(int i = 0; i < joysticks.Count; i++) {
                    if(joysticks[i] == null) continue;
                    ((IJoystickInput)joysticks[i]).Unacquire();
                    joysticks[i].Dispose();
                }
            }

            UnregisterAll();

            if(_messageWindow != null) {
                _messageWindow.Dispose();
                _messageWindow = null;
            }
            if(supportsMouse && _unifiedMouse != null) {
                _unifiedMouse.Dispose();
            }
            if(supportsKeyboard && _unifiedKeyboard != null) {
                _unifiedKeyboard.Dispose();
            }
            MouseCaptureManager.Shutdown();
        }

        // The registration buffer is released outside the lock, after MouseCaptureManager has shut
        // down.
        if(_registeredDevices != null) {
            _registeredDevices.Dispose();
        }
        disposed = true;
    }

    #endregion

    // HID usage page / usage pairs handled as joysticks
    private static UsageFilter[] _usageFilters = new UsageFilter[] {
        new UsageFilter(1, 4),
        new UsageFilter(1, 5),
        new UsageFilter(1, 8),
        new UsageFilter(12, 1)
    };

    /// <summary>
    /// A usage page and usage pair that IsSupportedUsage matches exactly. Pairs on page 1 with
    /// usage 4 or 5 then go through the XInput checks.
    /// </summary>
    private class UsageFilter {
        public ushort usagePage;
        public ushort usage;
        public UsageFilter(ushort usagePage, ushort usage) {
            this.usagePage = usagePage;
            this.usage = usage;
        }
    }
}
