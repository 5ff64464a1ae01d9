/*
 * Discovers game controllers through Raw Input and HID, turns them into joystick objects, and
 * routes raw joystick, mouse and keyboard events to them and to the supplied mouse and keyboard
 * sources. The constructor creates a hidden message window, registers the HID usages plus mouse
 * and keyboard with Raw Input, and enumerates devices into the live joystick list. Later
 * enumerations go into a pending list under syncRoot, and ResetDeviceState merges them into the
 * live list, reusing, renumbering and disposing joystick objects as needed. Update polls the
 * foreground window and keeps the mouse and keyboard registrations pointed at a usable window.
 * Dispose unhooks events, releases registrations, joysticks, the window and the sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Owns the live joystick list and every Raw Input registration made here; nearly all native work
/// is gated on threadingMode equalling MainThread, and everything mouse or keyboard related is
/// gated on handleMouse or handleKeyboard.
/// </summary>
internal class InputSourceManager : IDisposable, Rewired.Interfaces.IInputSource {

    /// <summary>
    /// Pairs of HID usage page and usage accepted by IsSupportedUsage: page 1 with usages 4, 5 and
    /// 8, and page 12 with usage 1. A device whose top-level collection matches no pair is skipped
    /// in both enumeration passes.
    /// </summary>
    private static UsagePageFilter[] supportedUsages = new UsagePageFilter[] {
        new UsagePageFilter(1, 4),
        new UsagePageFilter(1, 5),
        new UsagePageFilter(1, 8),
        new UsagePageFilter(12, 1)
    };

    /// <summary>
    /// Static, so each new instance's constructor overwrites it; it is passed by reference to the
    /// device count query in GetCurrentHidDeviceCount.
    /// </summary>
    private static NativeStructs.NativeDeviceInfo deviceInfo;
    /// <summary>
    /// Cached component behind DebugLog, filled on first access.
    /// </summary>
    private static Rewired.Internal.GUIText debugLog;

    /// <summary>
    /// Live joystick list. MergeJoysticks only replaces it when it is null, so the same instance
    /// persists and the read-only wrapper keeps viewing it.
    /// </summary>
    private List<IJoystick> joysticks;
    /// <summary>
    /// Built by RefreshJoysticks and applied by ResetDeviceState; both touch it only while holding
    /// syncRoot.
    /// </summary>
    private List<IJoystick> pendingJoysticks;
    private ReadOnlyCollection<IJoystick> joysticksReadOnly;
    private MouseInputSource mouseSource;
    private IKeyboardSource keyboardSource;
    private Rewired.Data.ConfigVars configVars;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    private readonly bool handleMouse;
    private readonly bool handleKeyboard;
    private readonly bool useCustomDrivers;
    /// <summary>
    /// Tracks whether mouseSource has been told OnInputReset(true); only RegisterMouse and
    /// UnregisterMouse change it.
    /// </summary>
    private bool mouseRegistered;
    /// <summary>
    /// Keyboard counterpart of mouseRegistered, changed only by RegisterKeyboard and
    /// UnregisterKeyboard.
    /// </summary>
    private bool keyboardRegistered;
    /// <summary>
    /// Set on system connect or disconnect when joysticks are handled, and cleared by
    /// ResetDeviceState.
    /// </summary>
    private bool deviceChangePending;
    /// <summary>
    /// Baseline for HasHidCountChanged; CreateJoysticks resets it from GetHidDeviceCount on every
    /// enumeration.
    /// </summary>
    private int lastHidDeviceCount;
    /// <summary>
    /// Every window, hook and Raw Input call is made only when this equals MainThread; other modes
    /// only flip the registered flags and notify the sources.
    /// </summary>
    private readonly ThreadingMode threadingMode;
    /// <summary>
    /// Holds up to 100 entries from the registered-device query; created only when the mouse or
    /// keyboard is handled, otherwise null, in which case the helpers report no entries.
    /// </summary>
    private RawDeviceBuffer registeredDevicesBuffer;
    /// <summary>
    /// Last window other than the message window seen as the mouse target; used in the editor as
    /// the fallback target when no other owner is found.
    /// </summary>
    private IntPtr mouseTargetWindow;
    private IntPtr keyboardTargetWindow;
    /// <summary>
    /// Seeded with the current foreground window; its getter is re-queried on each Update and a
    /// change raises OnForegroundWindowChanged.
    /// </summary>
    private Rewired.Utils.Classes.Utility.ValueWatcher<IntPtr> foregroundWindowWatcher;
    private Rewired.Utils.Classes.Utility.ValueWatcher[] valueWatchers;
    /// <summary>
    /// ReInput.realTime of the last CheckRegistration pass, used to run that check at most once per
    /// second.
    /// </summary>
    private double lastRegistrationCheckTime;
    private MessageWindow messageWindow;
    /// <summary>
    /// Receives every message reaching WindowProc until disposal.
    /// </summary>
    private TimeSource messageHandler;
    private NativeStructs.NativeStructLayout structLayout;
    /// <summary>
    /// Native buffer sized from structLayout whose first field holds that size, written once in the
    /// constructor before any count query uses it.
    /// </summary>
    private Rewired.Utils.Classes.Data.NativeBuffer deviceInfoBuffer;
    /// <summary>
    /// Set at the end of ReleaseResources; makes a second release a no-op and makes WindowProc
    /// ignore later messages.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Guards swapping and merging the joystick lists and the teardown in ReleaseResources.
    /// </summary>
    private readonly object syncRoot = new object();
    /// <summary>
    /// -1 means no pending editor registration. InitializeRawInput sets it to 1 in the editor: the
    /// first Update lowers it to 0, the second performs UpdateEditorRegistration and sets it back
    /// to -1.
    /// </summary>
    private int editorRegistrationDelay = -1;
    /// <summary>
    /// Reused for every mouse event; Set overwrites its contents before each dispatch.
    /// </summary>
    private readonly MouseEventData mouseEventData = new MouseEventData();
    private readonly KeyboardEventData keyboardEventData = new KeyboardEventData();

    /// <summary>
    /// Lookup order: the cached component, then an existing GameObject named DebugScreenLog, then a
    /// new one at the origin with lower-left anchoring. If the found object has no GUIText,
    /// GetComponent yields null, nothing is cached, and the next access searches again.
    /// </summary>
    public static Rewired.Internal.GUIText DebugLog {
        get {
            if (debugLog != null) {
                return debugLog;
            }
            UnityEngine.GameObject gameObject = UnityEngine.GameObject.Find("DebugScreenLog");
            if (gameObject != null) {
                debugLog = gameObject.GetComponent<Rewired.Internal.GUIText>();
                return debugLog;
            }
            gameObject = new UnityEngine.GameObject("DebugScreenLog");
            gameObject.transform.position = UnityEngine.Vector3.zero;
            debugLog = gameObject.AddComponent<Rewired.Internal.GUIText>();
            debugLog.anchor = UnityEngine.TextAnchor.LowerLeft;
            debugLog.alignment = UnityEngine.TextAlignment.Left;
            return debugLog;
        }
    }

    /// <summary>
    /// Order matters: watchers and flags first, then the lists, native structs, message window and
    /// Raw Input registration, then joystick enumeration, and only then event subscription. Any
    /// exception triggers Dispose before it is rethrown, so partial registrations and the window
    /// are released.
    /// </summary>
    public InputSourceManager(Rewired.Data.ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseInputSource unifiedMouse, IKeyboardSource unifiedKeyboard) {
        try {
            this.configVars = configVars;
            updateLoopSetting = configVars.updateLoop;
            // The getter passed as the second argument is what the watcher calls on each Update to
            // detect a foreground change.
            foregroundWindowWatcher = new Rewired.Utils.Classes.Utility.ValueWatcher<IntPtr>(NativeMouse.GetForegroundWindow(), NativeMouse.GetForegroundWindow, true);
            foregroundWindowWatcher.ChangedEvent += OnForegroundWindowChanged;
            valueWatchers = new Rewired.Utils.Classes.Utility.ValueWatcher[] { foregroundWindowWatcher };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            mouseSource = unifiedMouse;
            keyboardSource = unifiedKeyboard;
            // A null source turns handling off; every mouse or keyboard path checks these flags
            // before touching the source.
            handleMouse = unifiedMouse != null;
            handleKeyboard = unifiedKeyboard != null;
            isEditor = Rewired.ReInput.isEditor;
            joysticks = new List<IJoystick>();
            // The wrapper is handed out by GetJoysticks and reflects later merges because it views
            // the same list instance.
            joysticksReadOnly = new ReadOnlyCollection<IJoystick>(joysticks);
            pendingJoysticks = new List<IJoystick>();
            // Describes the query used by GetCurrentHidDeviceCount: present HID device interfaces
            // only, not all classes, with no parent filter.
            deviceInfo = new NativeStructs.NativeDeviceInfo {
                Size = (uint)Marshal.SizeOf(typeof(NativeStructs.NativeDeviceInfo)),
                PresentOnly = true,
                DeviceInterface = true,
                AllClasses = false,
                HidOnly = true,
                Parent = IntPtr.Zero
            };
            structLayout = NativeStructs.NativeStructLayout.Create();
            deviceInfoBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)structLayout.Size);
            // Stores the layout size at offset 0 of the buffer so the native side can read the
            // structure size.
            deviceInfoBuffer.Write(structLayout.Size, 0);
            // The message window must exist before InitializeRawInput, because every registration
            // there targets messageWindow.Handle.
            if (threadingMode == ThreadingMode.MainThread) {
                CreateMessageWindow(WindowProc);
                InitializeRawInput();
            }
            if (handleJoysticks) {
                try {
                    Initialize();
                    // The first enumeration passes includeAll true and merges into the empty list,
                    // so each created joystick is kept and numbered by sorted location.
                    MergeJoysticks(ref joysticks, CreateJoysticks(true));
                } catch (Exception ex) {
                    // An exception tagged under data key 1 with the string "sandbox" only adds a
                    // warning; the exception is still rethrown and reaches the outer catch.
                    if (ex.Data != null && ex.Data.Contains(1)) {
                        string reason = ex.Data[1] as string;
                        if (reason == "sandbox") {
                            Rewired.Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }
            // Events are hooked only after the joystick list exists, so OnHidInput always has a
            // list to search.
            SubscribeEvents();
            Rewired.ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
        } catch (Exception ex) {
            // Releases whatever was set up before the failure; ReleaseResources copes with a null
            // message window and buffer.
            Dispose();
            throw ex;
        }
    }

    /// <summary>
    /// Has no body; the constructor calls it before the first enumeration.
    /// </summary>
    public void Initialize() {
    }

    /// <summary>
    /// Applies the list built by RefreshJoysticks, then re-registers the keyboard and clears the
    /// pending flag. If pendingJoysticks is empty when this runs, MergeJoysticks disposes and
    /// removes every current joystick.
    /// </summary>
    public void ResetDeviceState() {
        if (handleJoysticks) {
            lock (syncRoot) {
                MergeJoysticks(ref joysticks, pendingJoysticks);
                pendingJoysticks.Clear();
            }
        }
        if (handleKeyboard) {
            RegisterKeyboard();
        }
        deviceChangePending = false;
    }

    /// <summary>
    /// Holds syncRoot for the whole call, including a 250 ms sleep when the device list is
    /// available, then enumerates only present devices (includeAll false) into pendingJoysticks,
    /// replacing the previous pending list. Always returns true.
    /// </summary>
    public bool RefreshJoysticks() {
        lock (syncRoot) {
            if (IsDeviceListAvailable()) {
                Thread.Sleep(250);
            }
            pendingJoysticks = CreateJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Reports a change at most once per new count. Example: baseline 3, query returns 4, so it
    /// returns true and the baseline becomes 4; a second call with 4 returns false. A failing query
    /// reads as 0, which counts as a change from any non-zero baseline.
    /// </summary>
    public bool HasHidCountChanged() {
        int count = GetCurrentHidDeviceCount();
        if (count == lastHidDeviceCount) {
            return false;
        }
        lastHidDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from the loader is swallowed and read as not available.
    /// </summary>
    public bool IsDeviceListAvailable() {
        try {
            return ControllerMappingLoader.IsDeviceListAvailable();
        } catch {
        }
        return false;
    }

    /// <summary>
    /// Only marks the pending flag; enumeration happens later through RefreshJoysticks and
    /// ResetDeviceState.
    /// </summary>
    public void SystemDeviceDisconnected() {
        if (handleJoysticks) {
            deviceChangePending = true;
        }
    }

    public void SystemDeviceConnected() {
        if (handleJoysticks) {
            deviceChangePending = true;
        }
    }

    /// <summary>
    /// Watchers run first so a foreground change re-registers before the checks below. In the
    /// editor nothing more happens while the delayed registration is pending, after which
    /// UpdateRegistration runs every call; in a player CheckRegistration runs, throttled to once
    /// per second.
    /// </summary>
    public void Update() {
        for (int i = 0; i < valueWatchers.Length; i++) {
            valueWatchers[i].Update();
        }
        if (editorRegistrationDelay >= 0) {
            UpdateEditorRegistration();
        }
        if (isEditor) {
            if (editorRegistrationDelay >= 0) {
                return;
            }
            if (handleKeyboard || handleMouse) {
                UpdateRegistration();
            }
        } else {
            if (handleKeyboard || handleMouse) {
                CheckRegistration();
            }
        }
    }

    /// <summary>
    /// Each list entry must be a DirectInputJoystick or the cast throws; null entries are skipped.
    /// The count is read once before the loop.
    /// </summary>
    public void UpdateDevices(Rewired.UpdateLoopType updateLoop) {
        if (!handleJoysticks) {
            return;
        }
        int count = joysticks.Count;
        for (int i = 0; i < count; i++) {
            DirectInputJoystick joystick = (DirectInputJoystick)joysticks[i];
            if (joystick == null) {
                continue;
            }
            joystick.Update(updateLoop);
        }
    }

    /// <summary>
    /// Same traversal and cast rule as UpdateDevices, signalling the end of the update to each
    /// joystick.
    /// </summary>
    public void UpdateFinished() {
        if (!handleJoysticks) {
            return;
        }
        int count = joysticks.Count;
        for (int i = 0; i < count; i++) {
            DirectInputJoystick joystick = (DirectInputJoystick)joysticks[i];
            if (joystick == null) {
                continue;
            }
            joystick.UpdateFinished();
        }
    }

    /// <summary>
    /// The wrapper implements IList&lt;IJoystick&gt; only and IList&lt;T&gt; is invariant, so the
    /// as cast yields null for any T other than IJoystick.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return joysticksReadOnly as IList<T>;
    }

    /// <summary>
    /// Two passes. The first walks the Raw Input device list, keeps HID entries and records each
    /// normalized path. Unless XInput is enabled, the second walks HID paths not recorded in the
    /// first. joystickId advances only on success, so with devices A unsupported, B and C, B gets 0
    /// and C gets 1; MergeJoysticks renumbers afterwards anyway.
    /// </summary>
    private List<IJoystick> CreateJoysticks(bool includeAll) {
        if (!handleJoysticks) {
            return new List<IJoystick>();
        }
        // Registers the HID usages with Raw Input before enumerating; does nothing outside
        // MainThread mode.
        RegisterHidDevices();
        List<IHidDeviceInfo> devices = null;
        List<IJoystick> newJoysticks = new List<IJoystick>();
        lastHidDeviceCount = GetHidDeviceCount();
        devices = RawInputDevice.GetDevices(includeAll);
        if (devices == null) {
            devices = new List<IHidDeviceInfo>();
        }

        IList<ControllerMappingLoader.HidDevicePath> hidDevices;
        try {
            // On failure the HID path list is empty, so the second pass has nothing to add.
            hidDevices = ControllerMappingLoader.GetHidDevicePaths();
        } catch (Exception ex) {
            hidDevices = new List<ControllerMappingLoader.HidDevicePath>();
            Rewired.Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        List<string> rawInputPaths = new List<string>();
        int joystickId = 0;
        for (int i = 0; i < devices.Count; i++) {
            IJoystick joystick = null;
            try {
                IHidDeviceInfo info = devices[i];
                if (devices[i] == null) {
                    continue;
                }
                // Non-HID entries such as mice and keyboards in the Raw Input list are skipped.
                if (info.DeviceType != SystemSettingKeys.Hid) {
                    continue;
                }
                HidDeviceEntry entry = info as HidDeviceEntry;
                if (entry == null) {
                    continue;
                }
                joystick = CreateRawInputJoystick(info.Handle, entry, hidDevices, rawInputPaths, joystickId);
                if (joystick == null) {
                    continue;
                }
                newJoysticks.Add(joystick);
                joystickId++;
            } catch (Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput enabled only Raw Input joysticks are returned, and the HID pass is skipped.
        if (configVars.useXInput) {
            return newJoysticks;
        }

        for (int i = 0; i < hidDevices.Count; i++) {
            IJoystick joystick = null;
            try {
                // Find returns null when the path was not recorded, so only unrecorded paths go
                // on. CreateRawInputJoystick drops the paths of special devices, so those reach
                // this pass, and CreateHidJoystick accepts only special devices.
                if (!string.IsNullOrEmpty(rawInputPaths.Find(path => path.Equals(hidDevices[i].Path, StringComparison.OrdinalIgnoreCase)))) {
                    continue;
                }
                joystick = CreateHidJoystick(hidDevices[i], joystickId);
                if (joystick != null) {
                    newJoysticks.Add(joystick);
                    joystickId++;
                }
            } catch (Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }
        return newJoysticks;
    }

    /// <summary>
    /// Null incoming counts as empty, and empty disposes and clears every current joystick.
    /// Otherwise incoming is sorted by location, current entries whose InstanceGuid appears nowhere
    /// in incoming are disposed, and current is refilled in sorted order with each joystick's id
    /// set to its sorted index. Example: current A(g1), B(g2) with incoming C(g3), B(g2): A is
    /// disposed, and if C sorts before B, C gets 0 and B gets 1.
    /// </summary>
    private static void MergeJoysticks(ref List<IJoystick> current, List<IJoystick> incoming) {
        // The list is replaced only when null, so callers holding the existing instance or its
        // read-only wrapper keep seeing the merged result.
        if (current == null) {
            current = new List<IJoystick>();
        }
        if (incoming == null) {
            incoming = new List<IJoystick>();
        }
        if (incoming.Count == 0) {
            current.ForEach(joystick => joystick.Dispose());
            current.Clear();
            return;
        }
        int incomingCount = incoming.Count;
        int currentCount = current.Count;
        IJoystick[] sorted = incoming.ToArray();
        if (sorted.Length > 0) {
            Array.Sort(sorted, CompareJoysticks);
        }
        for (int i = 0; i < currentCount; i++) {
            IJoystick existing = current[i];
            if (existing == null) {
                continue;
            }
            // Matching is by InstanceGuid, so an object reused by CreateJoystickDevice is not
            // disposed; every entry must be a DirectInputJoystick for the casts.
            if (Array.Find(sorted, joystick => ((DirectInputJoystick)joystick).InstanceGuid == ((DirectInputJoystick)existing).InstanceGuid) == null) {
                existing.Dispose();
            }
        }
        current.Clear();
        for (int i = 0; i < incomingCount; i++) {
            if (sorted[i] == null) {
                continue;
            }
            // Ids follow the loop index, so a null entry leaves a gap in the numbering.
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }

    /// <summary>
    /// Filters by usage, normalizes the Raw Input device name into a path, records it and looks the
    /// device up among the HID paths. A joystick or gamepad that MappingInterpreter marks as
    /// special is left to the HID pass; anything else becomes a RawInput joystick keyed by the Raw
    /// Input handle.
    /// </summary>
    private IJoystick CreateRawInputJoystick(IntPtr handle, HidDeviceEntry entry, IList<ControllerMappingLoader.HidDevicePath> hidDevices, List<string> rawInputPaths, int joystickId) {
        ushort usagePage = (ushort)entry.UsagePage;
        ushort usage = (ushort)entry.Usage;
        string deviceName = entry.DeviceName;
        if (!IsSupportedUsage(usagePage, usage)) {
            return null;
        }
        string path = DevicePathHelper.NormalizePath(deviceName);
        if (string.IsNullOrEmpty(path)) {
            return null;
        }
        // Recorded before the lookup, so even a device that fails to resolve is kept out of the
        // HID pass.
        rawInputPaths.Add(path);
        ControllerMappingFile device = ControllerMappingLoader.FindDevice(hidDevices, path, StringComparison.OrdinalIgnoreCase);
        if (device == null) {
            return null;
        }
        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string manufacturerName = device.ManufacturerName;
                Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                if (MappingInterpreter.IsSpecialDevice(productGuid, productName, manufacturerName)) {
                    // Removes the path just added, handing this device to CreateHidJoystick in the
                    // second pass.
                    rawInputPaths.RemoveAt(rawInputPaths.Count - 1);
                    return null;
                }
            }
        }
        return CreateJoystick(JoystickSourceType.RawInput, device, handle, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Opens the HID path directly and accepts only joysticks or gamepads that MappingInterpreter
    /// marks as special. The joystick gets source type Hid and a zero handle, so FindJoystick for
    /// Raw Input reports never matches it.
    /// </summary>
    private IJoystick CreateHidJoystick(ControllerMappingLoader.HidDevicePath hidDevice, int joystickId) {
        ControllerMappingFile device = ControllerMappingLoader.OpenDevice(hidDevice);
        if (device == null) {
            return null;
        }
        ushort usagePage = (ushort)device.Capabilities.UsagePage;
        ushort usage = (ushort)device.Capabilities.Usage;
        if (!IsSupportedUsage(usagePage, usage)) {
            return null;
        }
        bool isSpecialDevice = false;
        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                isSpecialDevice = MappingInterpreter.IsSpecialDevice(Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.ManufacturerName);
            }
        }
        if (!isSpecialDevice) {
            return null;
        }
        return CreateJoystick(JoystickSourceType.Hid, device, IntPtr.Zero, usagePage, usage, joystickId);
    }

    private IJoystick CreateJoystick(JoystickSourceType sourceType, ControllerMappingFile device, IntPtr handle, ushort usagePage, ushort usage, int joystickId) {
        // Anything on a page other than 1, or a page-1 usage HidUsageHelper does not treat as a
        // joystick, can only work through a custom driver.
        bool requiresCustomDriver = usagePage != 1 || !HidUsageHelper.GenericDesktop.IsJoystickUsage(usage);
        // With XInput enabled, joysticks and gamepads recognized as XInput devices are skipped
        // here, presumably handled elsewhere.
        if (configVars.useXInput && usagePage == 1) {
            if (usage == 4 || usage == 5) {
                string productName = device.ReadProductName();
                string manufacturerName = device.ManufacturerName;
                Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                if (SpecialDeviceMatcher.IsXInputDevice(device.DevicePath, productName, manufacturerName, productGuid)) {
                    return null;
                }
            }
        }
        // Passes the live list so existing objects for the same device are reused instead of
        // recreated.
        IJoystick joystick = CreateJoystickDevice(sourceType, handle, joystickId, device, joysticks, requiresCustomDriver);
        // A device with no controls is disposed and dropped.
        if (joystick == null || !joystick.HasAnyControls) {
            if (joystick != null && !joystick.HasAnyControls) {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear scan of the four usage pairs; both the page and the usage must match.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for (int i = 0; i < supportedUsages.Length; i++) {
            if (supportedUsages[i].UsagePage == usagePage && supportedUsages[i].Usage == usage) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any failure reads as zero devices.
    /// </summary>
    private int GetHidDeviceCount() {
        try {
            return ControllerMappingLoader.GetDeviceCount();
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Uses the static deviceInfo and the pre-sized buffer; any exception reads as zero.
    /// </summary>
    private int GetCurrentHidDeviceCount() {
        try {
            return ControllerMappingLoader.GetDeviceCount(ref deviceInfo, deviceInfoBuffer);
        } catch (Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Custom driver path first when enabled: reuse an existing CustomDriverJoystick with the same
    /// device Identifier, else look up a driver by vendor and product ids. A device that requires a
    /// custom driver gets null when drivers are off or none is found. An exception in that path
    /// only logs and falls through to the generic HID joystick, which also reuses an existing
    /// object by Identifier; any failure there yields null.
    /// </summary>
    private IJoystick CreateJoystickDevice(JoystickSourceType sourceType, IntPtr handle, int joystickId, ControllerMappingFile device, List<IJoystick> existingJoysticks, bool requiresCustomDriver) {
        if (requiresCustomDriver && !useCustomDrivers) {
            return null;
        }
        try {
            if (useCustomDrivers) {
                if (existingJoysticks != null) {
                    for (int i = 0; i < existingJoysticks.Count; i++) {
                        CustomDriverJoystick customJoystick = existingJoysticks[i] as CustomDriverJoystick;
                        if (customJoystick != null && customJoystick.Driver != null && device.Identifier == customJoystick.Device.Identifier) {
                            // Reused objects only get the new id; MergeJoysticks keeps them
                            // because their InstanceGuid reappears.
                            customJoystick.SetJoystickId(joystickId);
                            return customJoystick;
                        }
                    }
                }
                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
                if (driverId >= 0) {
                    // Wraps the device's output report writer; the same handler goes both to the
                    // driver's init arguments and to the new joystick.
                    Rewired.HID.HidOutputReportHandler outputReportHandler = new Rewired.HID.HidOutputReportHandler(new Rewired.HID.HidOutputReportHandler.WriteReportDelegate(device.WriteOutputReport));
                    Rewired.HID.Drivers.HIDDeviceDriver driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(
                        driverId,
                        new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(
                            updateLoopSetting,
                            device.IsBluetooth ? Rewired.HID.DeviceConnectionType.Bluetooth : Rewired.HID.DeviceConnectionType.Wired,
                            65535,
                            -65535,
                            -1,
                            4500,
                            (int)device.Capabilities.InputReportByteLength,
                            (int)device.Capabilities.OutputReportByteLength,
                            device.WriteOutputReport,
                            outputReportHandler.WriteReport));
                    if (driver != null) {
                        return new CustomDriverJoystick(joystickId, sourceType, handle, device, driver, outputReportHandler);
                    }
                }
                // Reached when no driver matched or creation returned null; devices that are not
                // joysticks by usage cannot fall back.
                if (requiresCustomDriver) {
                    return null;
                }
            }
        } catch {
            Rewired.Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }
        try {
            if (existingJoysticks != null) {
                for (int i = 0; i < existingJoysticks.Count; i++) {
                    HidJoystickDevice hidJoystick = existingJoysticks[i] as HidJoystickDevice;
                    if (hidJoystick != null && device.Identifier == hidJoystick.Device.Identifier) {
                        hidJoystick.SetJoystickId(joystickId);
                        return hidJoystick;
                    }
                }
            }
            return new HidJoystickDevice(joystickId, sourceType, handle, device);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Linear search on source type and source handle; the first match wins. OnHidInput calls it
    /// for every report.
    /// </summary>
    private IJoystick FindJoystick(JoystickSourceType sourceType, IntPtr sourceHandle) {
        if (joysticks == null) {
            return null;
        }
        for (int i = 0; i < joysticks.Count; i++) {
            IJoystick joystick = joysticks[i];
            if (joystick.JoystickSourceType != sourceType || joystick.JoystickSourceHandle != sourceHandle) {
                continue;
            }
            return joystick;
        }
        return null;
    }

    /// <summary>
    /// Orders joysticks by physical location: LocationIndex first, then LocationSubIndex. A device
    /// without location info compares greater than any located device, so it sorts
    /// after located devices. Two unlocated devices compare equal.
    /// </summary>
    private static int CompareJoysticks(IJoystick a, IJoystick b) {
        if (!((DirectInputJoystick)a).Device.HasLocationInfo) {
            return ((DirectInputJoystick)b).Device.HasLocationInfo ? 1 : 0;
        }
        if (!((DirectInputJoystick)b).Device.HasLocationInfo) {
            return -1;
        }
        int locationA = ((DirectInputJoystick)a).Device.LocationIndex;
        int locationB = ((DirectInputJoystick)b).Device.LocationIndex;
        if (locationA < locationB) {
            return -1;
        }
        if (locationA > locationB) {
            return 1;
        }
        int subIndexA = ((DirectInputJoystick)a).Device.LocationSubIndex;
        int subIndexB = ((DirectInputJoystick)b).Device.LocationSubIndex;
        if (subIndexA < subIndexB) {
            return -1;
        }
        if (subIndexA > subIndexB) {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Registers the four HID usages with the message window as target. One try covers all four, so
    /// a failure skips the remaining ones and logs a single error.
    /// </summary>
    private void RegisterHidDevices() {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        bool failed = false;
        InvokeAction(() => {
            try {
                RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, DeviceRegistrationFlags.Default, messageWindow.Handle);
                RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, DeviceRegistrationFlags.Default, messageWindow.Handle);
                RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, DeviceRegistrationFlags.Default, messageWindow.Handle);
                RawInputDevice.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, DeviceRegistrationFlags.Default, messageWindow.Handle);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            Rewired.Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Mirrors RegisterHidDevices; a failure in any removal skips the rest and logs once.
    /// </summary>
    private void UnregisterHidDevices() {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        bool failed = false;
        InvokeAction(() => {
            try {
                RawInputDevice.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputDevice.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputDevice.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputDevice.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) {
            Rewired.Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// Editor path, run every Update. When the allowed editor window loses focus both registrations
    /// are dropped and the sources notified. Otherwise each device is registered again when not yet
    /// registered or when some window other than the message window now owns its usage, falling
    /// back to the remembered window when no owner is found.
    /// </summary>
    private void UpdateRegistration() {
        if (!Rewired.ReInput.isAllowedEditorWindowFocused) {
            if (mouseRegistered) {
                UnregisterMouse();
            }
            if (keyboardRegistered) {
                UnregisterKeyboard();
            }
            return;
        }
        if (threadingMode == ThreadingMode.MainThread) {
            uint count;
            // The return value is ignored; a zero count makes the target searches below find
            // nothing.
            TryGetRawInputDeviceListSize(registeredDevicesBuffer, out count);
            if (handleMouse) {
                IntPtr mouseTarget;
                bool mouseTargetFound = TryFindRegisteredTarget(Rewired.ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
                // A found target means another window holds the registration, so it is taken back
                // to the message window and that window is remembered.
                if (!mouseRegistered || mouseTargetFound) {
                    if (mouseTarget == IntPtr.Zero) {
                        mouseTarget = mouseTargetWindow;
                    }
                    RegisterMouseToWindow(mouseTarget);
                }
            }
            if (handleKeyboard) {
                IntPtr keyboardTarget;
                bool keyboardTargetFound = TryFindRegisteredTarget(Rewired.ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
                if (!keyboardRegistered || keyboardTargetFound) {
                    if (keyboardTarget == IntPtr.Zero) {
                        keyboardTarget = keyboardTargetWindow;
                    }
                    RegisterKeyboardToWindow(keyboardTarget);
                }
            }
            return;
        }
        // Outside MainThread mode registration only flips the flags and notifies the sources.
        if (handleMouse && !mouseRegistered) {
            RegisterMouse();
        }
        if (handleKeyboard && !keyboardRegistered) {
            RegisterKeyboard();
        }
    }

    /// <summary>
    /// Player counterpart of UpdateRegistration. Example: last check at 10.0 s, a call at 10.5 s
    /// returns early and one at 11.0 s runs. The mouse is re-registered with the hook pointed at
    /// the foreground window.
    /// </summary>
    private void CheckRegistration() {
        double now = Rewired.ReInput.realTime;
        if (now < lastRegistrationCheckTime + 1d) {
            return;
        }
        lastRegistrationCheckTime = now;
        if (threadingMode == ThreadingMode.MainThread) {
            uint count;
            TryGetRawInputDeviceListSize(registeredDevicesBuffer, out count);
            if (handleMouse) {
                IntPtr mouseTarget;
                bool mouseTargetFound = TryFindRegisteredTarget(Rewired.ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
                if (!mouseRegistered || mouseTargetFound) {
                    RegisterMouseToForegroundWindow();
                }
            }
            if (handleKeyboard) {
                IntPtr keyboardTarget;
                bool keyboardTargetFound = TryFindRegisteredTarget(Rewired.ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
                if (!keyboardRegistered || keyboardTargetFound) {
                    RefreshKeyboardRegistration();
                }
            }
            return;
        }
        if (handleMouse && !mouseRegistered) {
            RegisterMouse();
        }
        if (handleKeyboard && !keyboardRegistered) {
            RegisterKeyboard();
        }
    }

    /// <summary>
    /// The source is notified and the flag cleared in every threading mode; the hook and native
    /// release happen only in MainThread mode.
    /// </summary>
    private void UnregisterMouse() {
        if (threadingMode == ThreadingMode.MainThread) {
            WindowHook.SetActive(false);
            UnregisterMouseDevice();
        }
        mouseRegistered = false;
        mouseSource.OnInputReset(false);
    }

    /// <summary>
    /// Picks a target: in the editor the current other owner if one is registered, else the
    /// remembered window; in a player the foreground window. With a non-zero target the mouse is
    /// registered to that window and the method returns; only with no target is the usage removed
    /// outright, and only if it was marked registered.
    /// </summary>
    private void UnregisterMouseDevice() {
        if (!handleMouse) {
            return;
        }
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        IntPtr targetWindow;
        if (isEditor) {
            uint count;
            TryGetRawInputDeviceListSize(registeredDevicesBuffer, out count);
            IntPtr registeredTarget;
            if (TryFindRegisteredTarget(Rewired.ControllerType.Mouse, registeredDevicesBuffer, count, out registeredTarget)) {
                mouseTargetWindow = registeredTarget;
            }
            targetWindow = mouseTargetWindow;
        } else {
            targetWindow = NativeMouse.GetForegroundWindow();
        }
        if (targetWindow != IntPtr.Zero) {
            bool registerFailed = false;
            try {
                RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, DeviceRegistrationFlags.Default, targetWindow);
            } catch {
                registerFailed = true;
            }
            if (registerFailed) {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }
        if (mouseRegistered) {
            bool failed = false;
            InvokeAction(() => {
                try {
                    RawInputDevice.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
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
    /// Registration always targets the message window; a real other window is additionally
    /// remembered and given to WindowHook as the mouse target.
    /// </summary>
    private void RegisterMouseToWindow(IntPtr window) {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        RegisterMouse();
        if (window != IntPtr.Zero && window != messageWindow.Handle) {
            mouseTargetWindow = window;
            WindowHook.SetTargetWindow(mouseTargetWindow, true);
        }
    }

    /// <summary>
    /// Uses the watcher's cached value, which is as current as the last Update.
    /// </summary>
    private void RegisterMouseToForegroundWindow() {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        RegisterMouse();
        WindowHook.SetTargetWindow(foregroundWindowWatcher.value, true);
    }

    /// <summary>
    /// On failure the flag is cleared and the source told OnInputReset(false). On success the
    /// source is told OnInputReset(true) only on the transition from unregistered, so repeated
    /// calls do not re-notify.
    /// </summary>
    private void RegisterMouse() {
        if (threadingMode == ThreadingMode.MainThread) {
            bool failed = false;
            InvokeAction(() => {
                try {
                    RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, DeviceRegistrationFlags.Default, messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to register mouse.", true);
                mouseRegistered = false;
                mouseSource.OnInputReset(false);
                return;
            }
        }
        if (!mouseRegistered) {
            mouseRegistered = true;
            mouseSource.OnInputReset(true);
        }
    }

    /// <summary>
    /// Capacity is the buffer's entry count and the stride its element size; the count written to
    /// count is returned by the native query. Returns false when that count is zero, including for
    /// a null buffer.
    /// </summary>
    public static bool TryGetRawInputDeviceListSize(RawDeviceBuffer buffer, out uint count) {
        count = 0u;
        if (buffer == null) {
            return false;
        }
        uint capacity = (uint)buffer.Count;
        count = NativeMouse.GetRegisteredRawInputDevices((IntPtr)(Rewired.Utils.Classes.Data.NativeBuffer)buffer, ref capacity, (uint)buffer.ElementSize);
        return count != 0u;
    }

    /// <summary>
    /// Walks the first count entries at ElementSize strides. Keyboard matches usage page 1 usage 6
    /// and mouse page 1 usage 2; entries with no target or targeting the message window are
    /// skipped, and the first remaining match is returned. Any other controller type never matches.
    /// </summary>
    private unsafe bool TryFindRegisteredTarget(Rewired.ControllerType controllerType, RawDeviceBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if (buffer == null) {
            return false;
        }
        for (int i = 0; i < count; i++) {
            RawInputDeviceEntry* device = (RawInputDeviceEntry*)buffer.GetPointer(i * buffer.ElementSize).ToPointer();
            switch (controllerType) {
                case Rewired.ControllerType.Keyboard:
                    if (device->UsagePage != 1 || device->Usage != 6) {
                        continue;
                    }
                    if (device->Target == IntPtr.Zero || device->Target == messageWindow.Handle) {
                        continue;
                    }
                    target = device->Target;
                    return true;
                case Rewired.ControllerType.Mouse:
                    if (device->UsagePage != 1) {
                        continue;
                    }
                    if (device->Usage != 2 || device->Target == IntPtr.Zero || device->Target == messageWindow.Handle) {
                        continue;
                    }
                    target = device->Target;
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike the mouse, the keyboard has no hook target; a real other window is only remembered.
    /// </summary>
    private void RegisterKeyboardToWindow(IntPtr window) {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        RegisterKeyboard();
        if (window != IntPtr.Zero && window != messageWindow.Handle) {
            keyboardTargetWindow = window;
        }
    }

    private void RefreshKeyboardRegistration() {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        RegisterKeyboard();
    }

    /// <summary>
    /// Same state rules as RegisterMouse, applied to the keyboard and keyboardSource.
    /// </summary>
    private void RegisterKeyboard() {
        if (threadingMode == ThreadingMode.MainThread) {
            bool failed = false;
            InvokeAction(() => {
                try {
                    RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, DeviceRegistrationFlags.Default, messageWindow.Handle);
                } catch {
                    failed = true;
                }
            }, true);
            if (failed) {
                Rewired.Logger.LogError("Failed to register keyboard.", true);
                keyboardRegistered = false;
                keyboardSource.OnInputReset(false);
                return;
            }
        }
        if (!keyboardRegistered) {
            keyboardRegistered = true;
            keyboardSource.OnInputReset(true);
        }
    }

    /// <summary>
    /// Flag and source notification happen in every threading mode; the native release only in
    /// MainThread mode.
    /// </summary>
    private void UnregisterKeyboard() {
        if (threadingMode == ThreadingMode.MainThread) {
            UnregisterKeyboardDevice();
        }
        keyboardRegistered = false;
        keyboardSource.OnInputReset(false);
    }

    /// <summary>
    /// Mirrors UnregisterMouseDevice for the keyboard: re-register to a chosen window when one
    /// exists, otherwise remove the usage if it was registered.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if (!handleKeyboard) {
            return;
        }
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        IntPtr targetWindow;
        if (isEditor) {
            uint count;
            TryGetRawInputDeviceListSize(registeredDevicesBuffer, out count);
            IntPtr registeredTarget;
            if (TryFindRegisteredTarget(Rewired.ControllerType.Keyboard, registeredDevicesBuffer, count, out registeredTarget)) {
                keyboardTargetWindow = registeredTarget;
            }
            targetWindow = keyboardTargetWindow;
        } else {
            targetWindow = NativeMouse.GetForegroundWindow();
        }
        if (targetWindow != IntPtr.Zero) {
            bool registerFailed = false;
            try {
                RawInputDevice.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, DeviceRegistrationFlags.Default, targetWindow);
            } catch {
                registerFailed = true;
            }
            if (registerFailed) {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }
        if (keyboardRegistered) {
            bool failed = false;
            InvokeAction(() => {
                try {
                    RawInputDevice.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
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
    /// Outside MainThread mode only the mouse state is reset. In MainThread mode the order is
    /// mouse, the HID usages, then keyboard.
    /// </summary>
    private void UnregisterAll() {
        if (threadingMode != ThreadingMode.MainThread) {
            if (handleMouse) {
                UnregisterMouse();
            }
            return;
        }
        if (handleMouse) {
            UnregisterMouse();
        }
        UnregisterHidDevices();
        if (handleKeyboard) {
            UnregisterKeyboard();
        }
    }

    /// <summary>
    /// Uses the same flags as UnsubscribeEvents, so each handler added here is removed there.
    /// </summary>
    private void SubscribeEvents() {
        if (handleJoysticks) {
            RawInputDevice.HidInput += OnHidInput;
        }
        if (handleMouse) {
            RawInputDevice.MouseInput += OnMouseInput;
        }
        if (handleKeyboard) {
            RawInputDevice.KeyboardInput += OnKeyboardInput;
        }
    }

    private void UnsubscribeEvents() {
        if (handleJoysticks) {
            RawInputDevice.HidInput -= OnHidInput;
        }
        if (handleMouse) {
            RawInputDevice.MouseInput -= OnMouseInput;
        }
        if (handleKeyboard) {
            RawInputDevice.KeyboardInput -= OnKeyboardInput;
        }
    }

    /// <summary>
    /// A null window is turned into an exception inside the action so the captured flag reports it;
    /// the caller then throws, and the constructor's catch disposes and rethrows.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.WindowProcDelegate windowProc) {
        bool failed = false;
        InvokeAction(() => {
            try {
                messageWindow = CreateMessageWindowInstance(windowProc);
                if (messageWindow == null) {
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
    /// A window whose handle is zero is disposed and reported as null.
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
    /// Initializes the hook, registers the HID usages and allocates the registration buffer when
    /// mouse or keyboard are handled. In the editor registration is deferred through
    /// editorRegistrationDelay; in a player mouse and keyboard are registered immediately. The
    /// message handler is created last.
    /// </summary>
    private void InitializeRawInput() {
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        WindowHook.Initialize();
        if (handleJoysticks) {
            RegisterHidDevices();
        }
        if (handleMouse || handleKeyboard) {
            registeredDevicesBuffer = new RawDeviceBuffer(RawInputDeviceEntry.Size, 100);
            if (isEditor) {
                editorRegistrationDelay = 1;
            } else {
                if (handleMouse) {
                    RegisterMouseToForegroundWindow();
                }
                if (handleKeyboard) {
                    RefreshKeyboardRegistration();
                }
            }
        }
        messageHandler = WindowHook.CreateMessageHandler();
    }

    /// <summary>
    /// Runs on the second Update after construction in the editor (see editorRegistrationDelay).
    /// Targets are read from current registrations; a missing one stays zero, and the
    /// RegisterToWindow methods then only register to the message window.
    /// </summary>
    private void UpdateEditorRegistration() {
        if (!isEditor) {
            return;
        }
        if (threadingMode != ThreadingMode.MainThread) {
            return;
        }
        if (editorRegistrationDelay > 0) {
            editorRegistrationDelay--;
            return;
        }
        uint count;
        TryGetRawInputDeviceListSize(registeredDevicesBuffer, out count);
        if (handleMouse) {
            IntPtr mouseTarget;
            TryFindRegisteredTarget(Rewired.ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
            RegisterMouseToWindow(mouseTarget);
        }
        if (handleKeyboard) {
            IntPtr keyboardTarget;
            TryFindRegisteredTarget(Rewired.ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
            RegisterKeyboardToWindow(keyboardTarget);
        }
        editorRegistrationDelay = -1;
    }

    /// <summary>
    /// Re-points the mouse hook at the foreground window and re-registers the keyboard; the
    /// foreground value is the watcher's last reading.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen) {
        if (handleMouse) {
            RegisterMouseToForegroundWindow();
        }
        if (handleKeyboard) {
            RegisterKeyboard();
        }
    }

    /// <summary>
    /// Ignored in the editor, where UpdateRegistration already re-checks every Update.
    /// </summary>
    private void OnForegroundWindowChanged(IntPtr window) {
        if (isEditor) {
            return;
        }
        if (handleMouse) {
            RegisterMouseToForegroundWindow();
        }
        if (handleKeyboard) {
            RefreshKeyboardRegistration();
        }
    }

    /// <summary>
    /// Always returns zero; messages are forwarded only while not disposed and a handler exists.
    /// </summary>
    private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam) {
        if (disposed) {
            return IntPtr.Zero;
        }
        if (messageHandler != null) {
            messageHandler.Invoke(hWnd, message, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action directly on the calling thread; callers read their captured failure flags
    /// right after this returns, which relies on the action having already run. A null action does
    /// nothing.
    /// </summary>
    private void InvokeAction(Action action, bool synchronous) {
        if (action == null) {
            return;
        }
        action.Invoke();
    }

    /// <summary>
    /// Reports are matched by Raw Input handle, so HID-sourced joysticks with a zero handle never
    /// receive them. Exceptions are swallowed so a bad report does not escape into the event
    /// raiser.
    /// </summary>
    private void OnHidInput(RawHidInputEventArgs args) {
        try {
            IJoystick joystick = FindJoystick(JoystickSourceType.RawInput, args.Device);
            if (joystick == null) {
                return;
            }
            joystick.UpdateValue(args.Data, args.DataSize, args.ReportCount, args.ReportSize, 0d);
        } catch {
        }
    }

    /// <summary>
    /// The shared data object is overwritten with this event before dispatch.
    /// </summary>
    private void OnMouseInput(RawMouseInputEventArgs args) {
        mouseEventData.Set(ref args);
        ProcessMouseEvent(mouseEventData);
    }

    /// <summary>
    /// Exceptions from the source are swallowed.
    /// </summary>
    private void ProcessMouseEvent(MouseEventData data) {
        try {
            mouseSource.DispatchRawEvent(data);
        } catch (Exception) {
        }
    }

    private void OnKeyboardInput(RawKeyboardInputEventArgs args) {
        keyboardEventData.Set(ref args);
        ProcessKeyboardEvent(keyboardEventData);
    }

    /// <summary>
    /// Exceptions from the source are swallowed.
    /// </summary>
    private void ProcessKeyboardEvent(KeyboardEventData data) {
        try {
            keyboardSource.DispatchRawEvent(data);
        } catch {
        }
    }

    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~InputSourceManager() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Events are unhooked first so no input arrives during teardown. Joysticks are unacquired and
    /// disposed only when disposing, following the dispose pattern for managed objects;
    /// registrations, the window, the sources and the hook are released under syncRoot, and the
    /// buffer after it. disposed is set last.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if (disposed) {
            return;
        }
        UnsubscribeEvents();
        Rewired.ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
        lock (syncRoot) {
            if (disposing && joysticks != null) {
                for (int i = 0; i < joysticks.Count; i++) {
                    if (joysticks[i] == null) {
                        continue;
                    }
                    ((DirectInputJoystick)joysticks[i]).Unacquire();
                    joysticks[i].Dispose();
                }
            }
            UnregisterAll();
            if (messageWindow != null) {
                messageWindow.Dispose();
                messageWindow = null;
            }
            if (handleMouse && mouseSource != null) {
                mouseSource.Dispose();
            }
            if (handleKeyboard && keyboardSource != null) {
                keyboardSource.Dispose();
            }
            WindowHook.ReleaseResources();
        }
        if (registeredDevicesBuffer != null) {
            registeredDevicesBuffer.Dispose();
        }
        disposed = true;
    }

    /// <summary>
    /// A plain usage page and usage pair; the int literals in supportedUsages convert to ushort
    /// implicitly as constants.
    /// </summary>
    private class UsagePageFilter {
        public ushort UsagePage;
        public ushort Usage;

        public UsagePageFilter(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }
}
