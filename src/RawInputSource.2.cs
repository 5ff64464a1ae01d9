/*
 * Runs Windows Raw Input as one input source that builds the joystick list from raw-input HID
 * devices and from HID devices found directly, and sends mouse and keyboard reports to the unified
 * mouse and keyboard. The constructor creates a hidden message window, registers the supported HID
 * usages and the mouse and keyboard with it, and subscribes to the static RawInputApi report
 * events. Each frame, Update keeps the mouse and keyboard registrations current, and EndFrame
 * applies any joystick list that WaitAndRefreshJoysticks built under lockObject. Registration
 * state lives in mouseRegistered, keyboardRegistered and the remembered target windows, and every
 * change to it is reported through OnPauseChanged.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices; // Marshal
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using UnityEngine;

internal class RawInputSource : IDisposable, IInputSource {

    private const float JoystickRefreshDelay = 0.25f;
    private const float RegistrationCheckInterval = 1f;

    /// <summary>
    /// Live list of joysticks. UpdateJoystickList clears and refills it in place, so the read-only
    /// wrapper built over it keeps showing the current contents.
    /// </summary>
    private List<IJoystickDevice> joysticks;
    /// <summary>
    /// List built by WaitAndRefreshJoysticks and waiting for EndFrame to apply it. It is null when
    /// there is nothing to apply, and both sides touch it only while holding lockObject.
    /// </summary>
    private List<IJoystickDevice> pendingJoysticks;
    private ReadOnlyCollection<IJoystickDevice> joysticksReadOnly;
    private UnifiedMouse unifiedMouse;
    private KeyboardSource unifiedKeyboard;
    private ConfigVars configVars;
    private Rewired.Config.UpdateLoopSetting updateLoop;
    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    private readonly bool handleMouse;
    private readonly bool handleKeyboard;
    private readonly bool useCustomDrivers;
    private bool mouseRegistered;
    private bool keyboardRegistered;
    private bool deviceChangePending;
    /// <summary>
    /// Device list version seen last. BuildJoystickList and HasDeviceCountChanged store it, and a
    /// native failure is recorded as 0.
    /// </summary>
    private int deviceListVersion;
    /// <summary>
    /// Buffer of up to 100 registration entries that ReadRawInputData fills. It exists only when
    /// the mouse or keyboard is handled, and Dispose4 frees it.
    /// </summary>
    private DeviceStructBuffer registeredDevices;
    /// <summary>
    /// Window that last held the mouse registration other than the message window. The editor uses
    /// it to give the mouse back when focus is lost.
    /// </summary>
    private IntPtr mouseTargetWindow;
    private IntPtr keyboardTargetWindow;
    private ValueWatcher<IntPtr> windowHandleWatcher;
    private ValueWatcher[] valueWatchers;
    private double lastRegistrationCheckTime;
    private MessageWindow messageWindow;
    private RawInputHandler2 rawInputHandler;
    /// <summary>
    /// Static header that QueryDeviceListVersion passes by ref. Each new instance overwrites it, so
    /// all instances share the last one written.
    /// </summary>
    private static NativeInterop.NativeStateHeader stateHeader;
    private NativeInterop.NativeStateInfo stateInfo;
    private NativeBuffer stateBuffer;
    private static Rewired.Internal.GUIText debugLogText;
    /// <summary>
    /// Page/usage pairs accepted by IsSupportedUsage. In HID usage tables, page 1 usages 4, 5 and 8
    /// are joystick, gamepad and multi-axis controller, and page 12 is the Consumer page.
    /// </summary>
    private static UsageFilter[] supportedUsages = new UsageFilter[] {
        new UsageFilter(1, 4),
        new UsageFilter(1, 5),
        new UsageFilter(1, 8),
        new UsageFilter(12, 1)
    };
    private bool disposed;
    private readonly object lockObject = new object();
    /// <summary>
    /// Countdown for the deferred editor registration poll: -1 means no poll is waiting, 0 means
    /// poll on the next Update, and a positive value means skip that many updates first.
    /// </summary>
    private int editorPollCounter = -1;
    /// <summary>
    /// A single event object reused for every mouse report, so no event is allocated per message.
    /// </summary>
    private readonly JoystickStateEvent mouseEvent = new JoystickStateEvent();
    private readonly RawKeyboardEvent keyboardEvent = new RawKeyboardEvent();

    public static Rewired.Internal.GUIText DebugLog {
        // Looks up the on-screen log object lazily and caches it in a static. If a
        // "DebugScreenLog" object already exists but has no GUIText, the cache stays null and the
        // next call searches again.
        get {
            if (debugLogText != null) return debugLogText;
            GameObject gameObject = GameObject.Find("DebugScreenLog");
            if (gameObject != null) {
                debugLogText = gameObject.GetComponent<Rewired.Internal.GUIText>();
                return debugLogText;
            }
            gameObject = new GameObject("DebugScreenLog");
            gameObject.transform.position = Vector3.zero;
            debugLogText = gameObject.AddComponent<Rewired.Internal.GUIText>();
            debugLogText.anchor = TextAnchor.LowerLeft;
            debugLogText.alignment = TextAlignment.Left;
            return debugLogText;
        }
    }

    public RawInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, UnifiedMouse unifiedMouse, KeyboardSource unifiedKeyboard) {
        try {
            this.configVars = configVars;
            this.updateLoop = configVars.updateLoop;
            // Polls the active window handle. When Update sees the handle change,
            // OnActiveWindowChanged re-registers the mouse and keyboard.
            this.windowHandleWatcher = new ValueWatcher<IntPtr>(NativeInput.GetActiveWindow(), NativeInput.GetActiveWindow, true);
            this.windowHandleWatcher.ChangedEvent += this.OnActiveWindowChanged;
            this.valueWatchers = new ValueWatcher[] {
                this.windowHandleWatcher
            };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this.unifiedMouse = unifiedMouse;
            this.unifiedKeyboard = unifiedKeyboard;
            this.handleMouse = unifiedMouse != null;
            this.handleKeyboard = unifiedKeyboard != null;
            this.isEditor = ReInput.isEditor;
            this.joysticks = new List<IJoystickDevice>();
            this.joysticksReadOnly = new ReadOnlyCollection<IJoystickDevice>(this.joysticks);
            this.pendingJoysticks = null;
            // Fills in the shared native header with its own struct size and the sources to
            // include. QueryDeviceListVersion passes it along with stateBuffer.
            stateHeader = new NativeInterop.NativeStateHeader() {
                Size = (uint) Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
                IncludeHidDevices = true,
                IncludeRawInput = true,
                IncludeXInput = false,
                TrackChanges = true,
                UserData = IntPtr.Zero
            };
            this.stateInfo = NativeInterop.NativeStateInfo.Create();
            this.stateBuffer = new NativeBuffer((int) this.stateInfo.Size);
            this.stateBuffer.Write(this.stateInfo.Size, 0);

            // Initialize message window
            this.CreateMessageWindow(new MessageWindow.WndProcDelegate(this.WndProc));
            this.InitializeRawInput();

            // Joysticks
            if (handleJoysticks) {
                try {
                    this.PrepareDevices();

                    // Get joystick device list
                    UpdateJoystickList(ref this.joysticks, this.BuildJoystickList(true));
                } catch (Exception ex) {
                    // A failure tagged with the string "sandbox" under data key 1 adds a warning
                    // about sandboxed execution before the exception is rethrown to the outer
                    // handler.
                    if (ex.Data != null && ex.Data.Contains(1)) {
                        string val = ex.Data[1] as string;
                        if (val == "sandbox") {
                            Rewired.Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            this.SubscribeInputEvents();

            ReInput.ApplicationIsFullScreenChangedEvent += this.OnFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += this.OnFullScreenModeChanged;
        } catch (Exception ex) {
            // Failed to init, release all native resources allocated so far because dispose will not be called when constructor throws
            Dispose();
            throw ex; // rethrow so the manager will know constructor failed
        }
    }

    public void PrepareDevices() {
    }

    public void EndFrame() {
        // Applies a pending list only while holding the lock. After that, the keyboard is
        // registered again every frame and any device change flagged by SystemDeviceConnected or
        // SystemDeviceDisconnected is cleared.
        if (this.handleJoysticks) {
            lock (this.lockObject) {
                // WaitAndRefreshJoysticks fills pendingJoysticks under the same lock, so this swap
                // never sees a half-built list. Dropping the list afterwards keeps the next frame
                // from applying it twice.
                if (this.pendingJoysticks != null) {
                    UpdateJoystickList(ref this.joysticks, this.pendingJoysticks);
                    this.pendingJoysticks = null;
                }
            }
        }
        // Calls RegisterKeyboard each frame whether or not the registration was lost.
        // OnPauseChanged(true) is raised only on the change from unregistered to registered.
        if (this.handleKeyboard) this.RegisterKeyboard();
        this.deviceChangePending = false;
    }

    public bool WaitAndRefreshJoysticks() {
        // Holds the lock for the whole sleep and rebuild, so an EndFrame on another thread blocks
        // until the new list is ready instead of applying half of it.
        lock (this.lockObject) {
            if (this.IsRawInputAvailable()) {
                // Waits 250 ms, but only when IsRawInputAvailable reports that a native device
                // change is in progress. Otherwise the list is rebuilt at once.
                System.Threading.Thread.Sleep(250);
            }
            this.pendingJoysticks = this.BuildJoystickList(false);
        }
        // Always returns true. Failures for single devices are logged inside BuildJoystickList and
        // are not reported here.
        return true;
    }

    public bool HasDeviceCountChanged() {
        // Compares the native list version with the stored one and stores the new value. For
        // example, stored 3 and queried 4 returns true once, and the next call returns false until
        // the version moves again.
        int r = this.QueryDeviceListVersion();
        if (r == this.deviceListVersion) return false;
        this.deviceListVersion = r;
        return true;
    }

    public bool IsRawInputAvailable() {
        // Returns the native device-change flag. Any exception from the native call is read as
        // false.
        try {
            return NativeJoystickApi.IsDeviceChangeInProgress();
        } catch { }
        return false;
    }

    /// <summary>
    /// Platform native joystick list changed event is not used on Windows.
    /// </summary>
    public event Action JoystickListChanged {
        add { }
        remove { }
    }

    public void SystemDeviceDisconnected() {
        // Only sets a flag that EndFrame clears. The joystick list itself is rebuilt through
        // WaitAndRefreshJoysticks.
        if (this.handleJoysticks) this.deviceChangePending = true;
    }

    public void SystemDeviceConnected() {
        if (this.handleJoysticks) this.deviceChangePending = true;
    }

    // Device updates

    public void Update() {
        // Polls the watchers first, so a window change is handled before the registration checks
        // below run in the same frame.
        for (int i = 0; i < this.valueWatchers.Length; i++) {
            this.valueWatchers[i].Update();
        }

        // Trace from InitializeRawInput, which sets the counter to 1 in the editor: the first
        // Update only lowers it to 0. The second Update polls and sets it to -1, and in that same
        // call UpdateEditorRegistrations runs as well.
        if (this.editorPollCounter >= 0) this.PollEditorRegistration();

        if (this.isEditor) {
            if (this.editorPollCounter < 0 && (this.handleKeyboard || this.handleMouse)) this.UpdateEditorRegistrations();
        } else if (this.handleKeyboard || this.handleMouse) {
            // Outside the editor, registrations are checked on a throttle inside
            // CheckRegistrations.
            this.CheckRegistrations();
        }
    }

    public void UpdateDevices(Rewired.UpdateLoopType updateLoop) {
        if (!this.handleJoysticks) return;
        // Reads the count once and skips null entries. The list is only replaced through EndFrame,
        // so it does not change during this loop.
        int count = this.joysticks.Count;
        for (int i = 0; i < count; i++) {
            IJoystickDevice device = this.joysticks[i];
            if (device == null) continue;
            device.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if (!this.handleJoysticks) return;

        int count = this.joysticks.Count;
        for (int i = 0; i < count; i++) {
            IJoystickDevice device = this.joysticks[i];
            if (device == null) continue;
            device.UpdateFinished();
        }
    }

    /// <summary>
    /// Gets a list of joysticks of the specified type.
    /// </summary>
    /// <typeparam name="T">Type of the joysticks</typeparam>
    /// <returns>List containing the joysticks</returns>
    public IList<T> GetJoysticks<T>() where T : class {
        // The cast gives a non-null list only when T is IJoystickDevice, because IList<T> is
        // invariant and the wrapper implements only IList<IJoystickDevice>.
        return this.joysticksReadOnly as IList<T>;
    }

    #region Privates

    // Joysticks

    private List<IJoystickDevice> BuildJoystickList(bool isInitialization) {
        if (!this.handleJoysticks) return new List<IJoystickDevice>();

        // Registers the HID usages again before each enumeration, so new devices send reports to
        // the message window.
        this.RegisterHidDevices();
        List<IJoystickDevice> result = new List<IJoystickDevice>();
        // Stores the version before enumerating. A device that arrives during enumeration then
        // raises the version after this point, and HasDeviceCountChanged reports it.
        this.deviceListVersion = this.GetDeviceListVersion();
        List<RawDeviceInfo> rawDevices = RawInputApi.GetDeviceList(isInitialization);
        if (rawDevices == null) rawDevices = new List<RawDeviceInfo>();

        // Get a list of all HID devices
        IList<NativeJoystickApi.HidDeviceInfo> hidDevices;
        try {
            // A failed HID enumeration gives an empty list. Raw-input devices are still created,
            // but each lookup in CreateRawInputJoystick fails and returns null.
            hidDevices = NativeJoystickApi.GetHidDeviceList();
        } catch (Exception ex) {
            hidDevices = new List<NativeJoystickApi.HidDeviceInfo>();
            Rewired.Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        // Device paths already handled by the raw-input pass. The second loop skips any HID device
        // whose path is listed here, comparing paths without case.
        List<string> enumeratedPaths = new List<string>();
        int joystickId = 0;
        for (int i = 0; i < rawDevices.Count; i++) {
            try {
                RawDeviceInfo info = rawDevices[i];
                if (info == null || info.DeviceType != RawDeviceType.Hid) continue;
                HidRawDeviceInfo hidInfo = info as HidRawDeviceInfo;
                if (hidInfo == null) continue;

                IJoystickDevice joystick = this.CreateRawInputJoystick(info.Handle, hidInfo, hidDevices, enumeratedPaths, joystickId);
                if (joystick == null) continue;

                result.Add(joystick);
                // The id goes up only for devices actually created, so the ids stay without gaps
                // even when devices are skipped or throw.
                joystickId++;
            } catch (Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // With XInput enabled, the direct-HID pass is skipped completely, because that pass only
        // creates XInput-identified devices and XInput handles those.
        if (this.configVars.useXInput) return result;

        // Add HID devices that were not enumerated through raw input
        for (int i = 0; i < hidDevices.Count; i++) {
            try {
                string enumerated = enumeratedPaths.Find(delegate (string path) {
                    return path.Equals(hidDevices[i].DevicePath, StringComparison.OrdinalIgnoreCase);
                });
                if (!string.IsNullOrEmpty(enumerated)) continue;

                // Reaches only HID devices that raw input did not claim, including XInput-like
                // devices that CreateRawInputJoystick removed from the path list.
                IJoystickDevice joystick = this.CreateHidJoystick(hidDevices[i], joystickId);
                if (joystick == null) continue;

                result.Add(joystick);
                joystickId++;
            } catch (Exception ex) {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }
        return result;
    }

    private static void UpdateJoystickList(ref List<IJoystickDevice> current, List<IJoystickDevice> newJoysticks) {
        // Null arguments are treated as empty lists. An empty new list disposes and removes every
        // current joystick.
        if (current == null) current = new List<IJoystickDevice>();
        if (newJoysticks == null) newJoysticks = new List<IJoystickDevice>();

        if (newJoysticks.Count == 0) {
            // Remove all devices
            current.ForEach(delegate (IJoystickDevice joystick) {
                joystick.Dispose();
            });
            current.Clear();
            return;
        }

        int newCount = newJoysticks.Count;
        int oldCount = current.Count;

        // Sort the devices into an array
        IJoystickDevice[] sorted = newJoysticks.ToArray();
        // Sorts with CompareJoysticks. For example, two present devices with page 1 usage 5 and
        // page 1 usage 4 end up with the usage 4 device at index 0.
        if (sorted.Length > 0) Array.Sort(sorted, CompareJoysticks);

        // Dispose all devices not in the new device list
        for (int i = 0; i < oldCount; i++) {
            IJoystickDevice oldJoystick = current[i];
            if (oldJoystick != null && Array.Find(sorted, delegate (IJoystickDevice joystick) {
                    return joystick.Identifier == oldJoystick.Identifier;
                }) == null) {
                oldJoystick.Dispose();
            }
        }
        current.Clear();

        // Add all the new joysticks
        for (int i = 0; i < newCount; i++) {
            if (sorted[i] == null) continue;
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }

    private List<RawDeviceInfo> GetJoystickDeviceInfos() {
        // Builds raw device info straight from the native HID joystick list with a zero handle. A
        // device whose attributes throw is skipped, and a failure of the whole enumeration gives
        // an empty list.
        List<RawDeviceInfo> result = new List<RawDeviceInfo>();
        try {
            foreach (HidDevice device in NativeJoystickApi.GetJoystickDevices()) {
                try {
                    result.Add(new HidRawDeviceInfo {
                        DeviceName = DeviceChangeKind.NormalizeDevicePath(device.DevicePath),
                        DeviceType = RawDeviceType.Hid,
                        Handle = IntPtr.Zero,
                        ProductId = device.Attributes.ProductId,
                        VendorId = device.Attributes.VendorId,
                        VersionNumber = device.Attributes.VersionNumber,
                        UsagePage = (HidUsagePage) device.Capabilities.UsagePage,
                        Usage = (HidUsage) device.Capabilities.Usage
                    });
                } catch {
                    // Could not get the device information, so just skip this device
                }
            }
        } catch {
        }
        return result;
    }

    private IJoystickDevice CreateRawInputJoystick(IntPtr deviceHandle, HidRawDeviceInfo devinfo, IList<NativeJoystickApi.HidDeviceInfo> hidDevices, List<string> enumeratedPaths, int joystickId) {
        // Converts the enums to ushort through short, so they can be compared with the numeric
        // usage table and with the literals below.
        ushort usagePage = (ushort) (short) devinfo.UsagePage;
        ushort usage = (ushort) (short) devinfo.Usage;
        string deviceName = devinfo.DeviceName;

        if (!this.IsSupportedUsage(usagePage, usage)) return null;

        // Get HID device path
        string devicePath = DeviceChangeKind.NormalizeDevicePath(deviceName);
        if (string.IsNullOrEmpty(devicePath)) return null;
        // The path is recorded before the HID lookup. A device found by raw input but missing from
        // the HID list is therefore still excluded from the direct-HID pass.
        enumeratedPaths.Add(devicePath);

        // find info from HID
        HidDevice hidDevice = NativeJoystickApi.FindDevice(hidDevices, devicePath, StringComparison.OrdinalIgnoreCase);
        if (hidDevice == null) {
            return null;
        }
        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                string productName = hidDevice.ReadProductName();
                string manufacturer = hidDevice.Manufacturer;
                Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                // XInput-identified joysticks and gamepads are handed to the direct-HID pass:
                // their path is taken off the list, and CreateHidJoystick creates them.
                if (ProfileMapper.IsXInputDevice(productGuid, productName, manufacturer)) {
                    // Remove from the enumerated list so it is created from the HID device list instead
                    enumeratedPaths.RemoveAt(enumeratedPaths.Count - 1);
                    return null;
                }
            }
        }

        // Create the joystick
        return this.CreateJoystick(JoystickSourceType.RawInput, hidDevice, deviceHandle, usagePage, usage, joystickId);
    }

    // Creates a joystick from a HID device that was not enumerated through raw input
    private IJoystickDevice CreateHidJoystick(NativeJoystickApi.HidDeviceInfo deviceInfo, int joystickId) {
        // A device that cannot be opened is skipped. A device that opens but has an unsupported
        // usage, or is not XInput-identified, is rejected below.
        HidDevice hidDevice = NativeJoystickApi.OpenDevice(deviceInfo);
        if (hidDevice == null) {
            return null; // Invalid device
        }

        ushort usagePage = (ushort) hidDevice.Capabilities.UsagePage;
        ushort usage = (ushort) hidDevice.Capabilities.Usage;
        if (!this.IsSupportedUsage(usagePage, usage)) return null;

        // Only XInput devices are created from the HID device list
        bool isXInputDevice = false;
        if (usagePage == 1) {
            if (usage == 4 || usage == 5) {
                isXInputDevice = ProfileMapper.IsXInputDevice(Rewired.Utils.MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId), hidDevice.ReadProductName(), hidDevice.Manufacturer);
            }
        }
        if (!isXInputDevice) return null;

        // Direct-HID joysticks get a zero source handle, so FindJoystick never matches them
        // against raw-input reports.
        return this.CreateJoystick(JoystickSourceType.DirectHid, hidDevice, IntPtr.Zero, usagePage, usage, joystickId);
    }

    // Common code for creating a joystick instance
    private IJoystickDevice CreateJoystick(JoystickSourceType sourceType, HidDevice hidDevice, IntPtr sourceHandle, ushort usagePage, ushort usage, int joystickId) {
        // Anything outside Generic Desktop, or not a game-controller usage there, needs a custom
        // driver. That includes every Consumer-page device in the usage table.
        bool requiresCustomDriver = usagePage != 1 || !HidUsageHelper.GenericDesktop.IsGameController(usage);

        // This skip applies to raw-input and direct-HID devices alike. It uses DeviceNameMatcher,
        // while the callers use ProfileMapper.
        if (this.configVars.useXInput && usagePage == 1) {
            if (usage == 4 || usage == 5) {
                // Devices handled by XInput are not created here
                string productName = hidDevice.ReadProductName();
                string manufacturer = hidDevice.Manufacturer;
                Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                bool isXInputDevice = DeviceNameMatcher.IsXInputDevice(hidDevice.DevicePath, productName, manufacturer, productGuid);
                if (isXInputDevice) {
                    return null; // skip it
                }
            }
        }

        // Create the device instance
        IJoystickDevice joystick = this.CreateJoystickInstance(sourceType, sourceHandle, joystickId, hidDevice, this.joysticks, requiresCustomDriver);
        // A created but disconnected instance is disposed here, so the caller never gets an
        // instance it would have to clean up.
        if (joystick == null || !joystick.IsConnected) {
            if (joystick != null && !joystick.IsConnected) {
                joystick.Dispose();
            }
            return null; // not supported
        }
        return joystick;
    }

    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        // Linear search over the usage table. A pair is accepted only when both page and usage
        // match one entry.
        for (int i = 0; i < supportedUsages.Length; i++) {
            if (supportedUsages[i].UsagePage != usagePage) continue;
            if (supportedUsages[i].Usage != usage) continue;
            return true;
        }
        return false;
    }

    private int GetDeviceListVersion() {
        // Parameterless overload used while building the list. Any exception gives version 0.
        try {
            int r = NativeJoystickApi.GetDeviceListVersion();
            return r;
        } catch {
            return 0;
        }
    }

    private int QueryDeviceListVersion() {
        try {
            // Overload that passes the shared header and the state buffer. Any exception gives
            // version 0, the same as GetDeviceListVersion.
            int r = NativeJoystickApi.GetDeviceListVersion(ref stateHeader, this.stateBuffer);
            return r;
        } catch (Exception) {
            return 0;
        }
    }

    private IJoystickDevice CreateJoystickInstance(JoystickSourceType sourceType, IntPtr sourceHandle, int joystickId, HidDevice hidDevice, List<IJoystickDevice> existingJoysticks, bool requiresCustomDriver) {
        // Devices without a standard controller usage can only be handled by a custom driver
        if (requiresCustomDriver && !this.useCustomDrivers) {
            return null;
        }
        try {
            // When custom drivers are on, an existing custom-driver joystick with the same
            // InstanceId is reused with a new id. Otherwise a driver is looked up by vendor and
            // product id.
            if (this.useCustomDrivers) {
                if (existingJoysticks != null) {
                    for (int k = 0; k < existingJoysticks.Count; k++) {
                        var existing = existingJoysticks[k] as HidJoystick;
                        if (existing == null || existing.Driver == null) continue;
                        if (hidDevice.InstanceId != existing.DeviceInfo.InstanceId) continue;

                        existing.SetJoystickId(joystickId);
                        return existing;
                    }
                }

                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                if (driverId >= 0) {
                    var outputReportHandler = new Rewired.HID.HidOutputReportHandler(hidDevice.WriteOutputReport);
                    // The driver gets the update loop, the connection type and the report lengths
                    // from the device capabilities, plus two ways to write output reports:
                    // directly through the device, or through the handler that is also given to
                    // the joystick.
                    var driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(driverId, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(this.updateLoop, hidDevice.IsBluetooth ? Rewired.HID.DeviceConnectionType.Bluetooth : Rewired.HID.DeviceConnectionType.Wired, 65535, -65535, -1, 4500, (int) hidDevice.Capabilities.InputReportByteLength, (int) hidDevice.Capabilities.OutputReportByteLength, hidDevice.WriteOutputReport, outputReportHandler.WriteReport));
                    if (driver != null) {
                        var joystick = new HidJoystick(joystickId, sourceType, sourceHandle, hidDevice, driver, outputReportHandler);
                        return joystick;
                    }
                }

                // no driver, skip it
                if (requiresCustomDriver) {
                    return null;
                }
            }
        } catch {
            // After an exception, control falls through to the HidJoystick2 path even when
            // requiresCustomDriver is set.
            Rewired.Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }
        try {
            // Reuses an existing HidJoystick2 with the same InstanceId, so a device that stays
            // connected keeps its instance and its state across refreshes.
            if (existingJoysticks != null) {
                for (int k = 0; k < existingJoysticks.Count; k++) {
                    var existing = existingJoysticks[k] as HidJoystick2;
                    if (existing == null) continue;
                    if (hidDevice.InstanceId != existing.DeviceInfo.InstanceId) continue;

                    existing.SetJoystickId(joystickId);
                    return existing;
                }
            }
            // Any exception while constructing the joystick is read as an unsupported device and
            // gives null.
            return new HidJoystick2(joystickId, sourceType, sourceHandle, hidDevice);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Finds the joystick whose State equals the source type and whose SourceHandle equals the
    /// report's device handle. It uses a linear search and returns null when nothing matches.
    /// </summary>
    private IJoystickDevice FindJoystick(JoystickSourceType sourceType, IntPtr sourceHandle) {
        if (this.joysticks == null) return null;
        IJoystickDevice r;
        for (int i = 0; i < this.joysticks.Count; i++) {
            r = this.joysticks[i];
            if (r.State != sourceType) continue;
            if (r.SourceHandle != sourceHandle) continue;
            return r;
        }
        return null;
    }

    #endregion

    // Sorts joysticks by presence, usage page and usage
    private static int CompareJoysticks(IJoystickDevice a, IJoystickDevice b) {
        // sort non-present devices to the bottom of the list
        if (!a.DeviceInfo.IsPresent) return 1;
        // Devices that are not present sort after present ones. Present devices are then ordered
        // by ascending usage page, then by ascending usage.
        if (!b.DeviceInfo.IsPresent) return -1;

        int aUsagePage = a.DeviceInfo.UsagePage;
        int bUsagePage = b.DeviceInfo.UsagePage;
        if (aUsagePage < bUsagePage) return -1;
        if (aUsagePage > bUsagePage) return 1;
        int aUsage = a.DeviceInfo.Usage;
        int bUsage = b.DeviceInfo.Usage;
        if (aUsage < bUsage) return -1;
        if (aUsage > bUsage) return 1;

        return 0;
    }

    #region Win32 Message Windows

    /// <summary>
    /// Registers the four controller usages as input sink on the message window, so reports arrive
    /// even when the game window is not in the foreground. The first call that throws stops the
    /// rest, and the failure is logged once.
    /// </summary>
    private void RegisterHidDevices() {
        bool failed = false;
        this.RunOnMessageThread(delegate () {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, InputFlags.InputSink, this.messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, InputFlags.InputSink, this.messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, InputFlags.InputSink, this.messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(HidUsagePage.Consumer, HidUsage.Pointer, InputFlags.InputSink, this.messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) Rewired.Logger.LogError("Failed to register HID devices.", true);
    }

    /// <summary>
    /// Removes the same four usages that RegisterHidDevices adds, in the same order, and logs a
    /// single error if any call throws.
    /// </summary>
    private void UnregisterHidDevices() {
        bool failed = false;
        this.RunOnMessageThread(delegate () {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputApi.UnregisterDevice(HidUsagePage.Consumer, HidUsage.Pointer);
            } catch {
                failed = true;
            }
        }, true);
        if (failed) Rewired.Logger.LogError("Failed to unregister HID devices.", true);
    }

    #endregion

    #region Mouse

    private void UpdateEditorRegistrations() {
        // While the editor window is unfocused, the mouse and keyboard are released so the editor
        // can use them. They are taken back on a later Update once focus returns.
        if (!ReInput.isAllowedEditorWindowFocused) {
            // release the devices so they are not trapped while the editor window is not focused
            if (this.mouseRegistered) this.ReleaseMouse();
            if (this.keyboardRegistered) this.ReleaseKeyboard();
            return;
        }

        uint count;
        // Reads this process's current registrations into the shared buffer. The count sets how
        // many entries FindRegisteredTarget scans.
        ReadRawInputData(this.registeredDevices, out count);
        if (this.handleMouse) {
            IntPtr mouseTarget;
            // The target counts as valid here when no window other than the message window holds
            // the mouse. Registration is redone if the mouse is not registered or another window
            // has taken it, and that window is remembered as the target.
            bool mouseTargetValid = !this.FindRegisteredTarget(ControllerType.Mouse, this.registeredDevices, count, out mouseTarget);
            if (!this.mouseRegistered || !mouseTargetValid) {
                // When no other window holds the registration, falls back to the target remembered
                // from earlier.
                if (mouseTarget == IntPtr.Zero) mouseTarget = this.mouseTargetWindow;
                this.SetMouseTargetWindow(mouseTarget);
            }
        }
        if (this.handleKeyboard) {
            IntPtr keyboardTarget;
            bool keyboardTargetValid = !this.FindRegisteredTarget(ControllerType.Keyboard, this.registeredDevices, count, out keyboardTarget);
            if (!this.keyboardRegistered || !keyboardTargetValid) {
                if (keyboardTarget == IntPtr.Zero) keyboardTarget = this.keyboardTargetWindow;
                this.SetKeyboardTargetWindow(keyboardTarget);
            }
        }
    }

    private void CheckRegistrations() {
        // Don't execute this code more than once a second
        double now = ReInput.realTime;
        // Runs at most once per second of real time. For example, with the last check at 9.8 and
        // now at 10.4, 10.4 < 10.8, so it returns.
        if (now < this.lastRegistrationCheckTime + 1d) return;
        this.lastRegistrationCheckTime = now;

        uint count;
        ReadRawInputData(this.registeredDevices, out count);
        if (this.handleMouse) {
            IntPtr mouseTarget;
            bool mouseTargetValid = !this.FindRegisteredTarget(ControllerType.Mouse, this.registeredDevices, count, out mouseTarget);
            // Outside the editor, the mouse goes back to the message window and the native target
            // follows the handle the window watcher holds.
            if (!this.mouseRegistered || !mouseTargetValid) this.RegisterMouseForActiveWindow();
        }
        if (this.handleKeyboard) {
            IntPtr keyboardTarget;
            bool keyboardTargetValid = !this.FindRegisteredTarget(ControllerType.Keyboard, this.registeredDevices, count, out keyboardTarget);
            if (!this.keyboardRegistered || !keyboardTargetValid) this.EnsureKeyboardRegistered();
        }
    }

    private void RefreshMouseRegistration() {
        uint count;
        // Registrations are read even when the mouse is not handled, because the read comes before
        // that check.
        ReadRawInputData(this.registeredDevices, out count);
        if (!this.handleMouse) return;

        IntPtr mouseTarget;
        // Does nothing unless another window holds the mouse registration. If one does, the mouse
        // is marked as unregistered first so that RegisterMouse raises OnPauseChanged(true) again.
        if (!this.FindRegisteredTarget(ControllerType.Mouse, this.registeredDevices, count, out mouseTarget)) return;
        if (this.mouseRegistered) {
            this.mouseRegistered = false;
            this.unifiedMouse.OnPauseChanged(false);
        }
        this.RegisterMouseForActiveWindow();
    }

    private void ReleaseMouse() {
        // Releases capture before unregistering, and always reports unpaused, even if the
        // unregister fails.
        RawInputPlatform.SetMouseCaptured(false);
        this.UnregisterMouse();
        this.mouseRegistered = false;
        this.unifiedMouse.OnPauseChanged(false);
    }

    private void UnregisterMouse() {
        if (!this.handleMouse) return;

        IntPtr targetWindow;
        // In the editor, the window that currently holds the mouse, or else the remembered one,
        // receives it. In a player, the active window receives it.
        if (this.isEditor) {
            uint count;
            ReadRawInputData(this.registeredDevices, out count);
            IntPtr foundTarget;
            if (this.FindRegisteredTarget(ControllerType.Mouse, this.registeredDevices, count, out foundTarget)) {
                this.mouseTargetWindow = foundTarget;
            }
            targetWindow = this.mouseTargetWindow;
        } else {
            targetWindow = NativeInput.GetActiveWindow();
        }

        if (targetWindow != IntPtr.Zero) {
            // Hand the mouse back to the target window
            bool failed = false;
            try {
                // Registering the same usage again for another window replaces this process's
                // earlier registration, so the target window gets the mouse back without a
                // separate unregister.
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, InputFlags.InputSink, targetWindow);
            } catch {
                failed = true;
            }
            if (failed) Rewired.Logger.LogError("Failed to unregister mouse.", true);
            return;
        }

        // Reached only when there is no target window. The registration is then removed
        // completely, and only if this source holds it.
        if (!this.mouseRegistered) return;

        bool unregisterFailed = false;
        this.RunOnMessageThread(delegate () {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if (unregisterFailed) Rewired.Logger.LogError("Failed to unregister mouse.", true);
    }

    private void SetMouseTargetWindow(IntPtr targetWindow) {
        // Registers with the message window first. A zero target, or the message window itself,
        // keeps the earlier remembered target; any other window is stored and passed to the
        // platform.
        this.RegisterMouse();
        if (targetWindow == IntPtr.Zero) return;
        if (targetWindow == this.messageWindow.WindowHandle) return;
        this.mouseTargetWindow = targetWindow;
        RawInputPlatform.SetTargetWindow(this.mouseTargetWindow, true);
    }

    private void RegisterMouseForActiveWindow() {
        this.RegisterMouse();

        // refresh the native window handle in case it changed
        RawInputPlatform.SetTargetWindow(this.windowHandleWatcher.value, true);
    }

    private void RegisterMouse() {
        bool failed = false;
        this.RunOnMessageThread(delegate () {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, InputFlags.InputSink, this.messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true); // message window thread

        // A failure always reports unpaused. Success reports paused only on the change from
        // unregistered, so calling this every frame does not repeat the notification.
        if (failed) {
            Rewired.Logger.LogError("Failed to register mouse.", true);
            this.mouseRegistered = false;
            this.unifiedMouse.OnPauseChanged(false);
            return;
        }

        if (!this.mouseRegistered) {
            this.mouseRegistered = true;
            this.unifiedMouse.OnPauseChanged(true);
        }
    }

    public static bool ReadRawInputData(DeviceStructBuffer buffer, out uint count) {
        count = 0;
        if (buffer == null) return false;
        // Passes the buffer capacity of 100 entries as the size argument. The returned count is
        // the number of entries written, and the method returns false when none were written.
        uint size = (uint) buffer.MaxDevices;
        count = NativeInput.GetRegisteredRawInputDevices((IntPtr) buffer, ref size, (uint) buffer.StructSize);
        return count != 0;
    }

    // Finds a registration of the device type that targets a window other than the message window
    private unsafe bool FindRegisteredTarget(ControllerType controllerType, DeviceStructBuffer buffer, uint count, out IntPtr result) {
        result = IntPtr.Zero;
        if (buffer == null) return false;

        // Entries are StructSize bytes apart. The first entry for the requested device that names
        // a window other than zero or the message window is returned. In HID usage tables, page 1
        // usage 6 is keyboard and usage 2 is mouse.
        for (int i = 0; i < count; i++) {
            IntPtr pointer = buffer.GetPointer(i * buffer.StructSize);
            RawInputDeviceEntry* entry = (RawInputDeviceEntry*) pointer.ToPointer();
            switch (controllerType) {
                case ControllerType.Keyboard:
                    if (entry->UsagePage != 1 || entry->Usage != 6 || entry->TargetWindow == IntPtr.Zero || entry->TargetWindow == this.messageWindow.WindowHandle) {
                        continue;
                    }
                    result = entry->TargetWindow;
                    return true;
                case ControllerType.Mouse:
                    if (entry->UsagePage != 1 || entry->Usage != 2 || entry->TargetWindow == IntPtr.Zero || entry->TargetWindow == this.messageWindow.WindowHandle) {
                        continue;
                    }
                    result = entry->TargetWindow;
                    return true;
            }
        }
        return false;
    }

    private unsafe IntPtr FindMouseTargetWindow() {
        try {
            // Uses its own 100-entry buffer, freed by using. Every entry it scans is logged until
            // a mouse entry for another window is found. Any exception gives a zero handle.
            using (var ptrBuffer = new DeviceStructBuffer(RawInputDeviceEntry.Size, 100)) {
                uint numBytes = (uint) ptrBuffer.MaxDevices;
                uint numDevices = NativeInput.GetRegisteredRawInputDevices((IntPtr) ptrBuffer, ref numBytes, (uint) ptrBuffer.StructSize);
                if (numDevices == 0) return IntPtr.Zero;
                for (int i = 0; i < numDevices; i++) {
                    IntPtr pointer = ptrBuffer.GetPointer(i * ptrBuffer.StructSize);
                    RawInputDeviceEntry* entry = (RawInputDeviceEntry*) pointer.ToPointer();
                    Rewired.Logger.Log("RI DEVICE " + i);
                    Rewired.Logger.Log("usage = " + entry->Usage);
                    Rewired.Logger.Log("usagePage = " + entry->UsagePage);
                    Rewired.Logger.Log("flags = " + entry->Flags);
                    Rewired.Logger.Log("target = " + entry->TargetWindow);
                    if (entry->UsagePage != 1 || entry->Usage != 2) continue;
                    if (entry->TargetWindow == IntPtr.Zero || entry->TargetWindow == this.messageWindow.WindowHandle) continue;
                    return entry->TargetWindow;
                }
                return IntPtr.Zero;
            }
        } catch { return IntPtr.Zero; }
    }

    #endregion

    #region Keyboard

    private void SetKeyboardTargetWindow(IntPtr targetWindow) {
        // Same steps as SetMouseTargetWindow, except that the platform is not told about the
        // keyboard target.
        this.RegisterKeyboard();
        if (targetWindow == IntPtr.Zero) return;
        if (targetWindow == this.messageWindow.WindowHandle) return;
        this.keyboardTargetWindow = targetWindow;
    }

    private void UnregisterAll() {
        // Releases the mouse, then the HID devices, then the keyboard. Each handled device ends up
        // reported as unpaused.
        if (this.handleMouse) this.ReleaseMouse();
        this.UnregisterHidDevices();
        if (this.handleKeyboard) this.ReleaseKeyboard();
    }

    private void EnsureKeyboardRegistered() {
        this.RegisterKeyboard();
    }

    private void RegisterKeyboard() {
        bool failed = false;
        this.RunOnMessageThread(delegate () {
            try {
                // Sends keyboard input to the message window as input sink, so it arrives even
                // without focus. EndFrame and the window and full-screen handlers call this again
                // to win the registration back.
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, InputFlags.InputSink, this.messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true); // message window thread

        if (failed) {
            Rewired.Logger.LogError("Failed to register keyboard.", true);
            this.keyboardRegistered = false;
            this.unifiedKeyboard.OnPauseChanged(false);
            return;
        }

        if (!this.keyboardRegistered) {
            this.keyboardRegistered = true;
            this.unifiedKeyboard.OnPauseChanged(true);
        }
    }

    // Called to disable the unified keyboard
    private void ReleaseKeyboard() {
        // Clears the flag and reports unpaused whether or not the unregister succeeded, so the
        // unified keyboard stops expecting input either way.
        this.UnregisterKeyboard();
        this.keyboardRegistered = false;
        this.unifiedKeyboard.OnPauseChanged(false);
    }

    private void UnregisterKeyboard() {
        if (!this.handleKeyboard) return;

        IntPtr targetWindow;
        // Picks the window the keyboard is handed back to, following the same rules as
        // UnregisterMouse.
        if (this.isEditor) {
            uint count;
            ReadRawInputData(this.registeredDevices, out count);
            IntPtr foundTarget;
            if (this.FindRegisteredTarget(ControllerType.Keyboard, this.registeredDevices, count, out foundTarget)) {
                this.keyboardTargetWindow = foundTarget;
            }
            targetWindow = this.keyboardTargetWindow;
        } else {
            targetWindow = NativeInput.GetActiveWindow();
        }

        if (targetWindow != IntPtr.Zero) {
            // Hand the keyboard back to the target window
            bool failed = false;
            try {
                // Registering the keyboard again for the target window replaces the message-window
                // registration and hands keyboard input back to that window.
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, InputFlags.InputSink, targetWindow);
            } catch {
                failed = true;
            }
            if (failed) Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            return;
        }

        // Reached only when there is no target window. The keyboard usage is then removed only if
        // this source holds it.
        if (!this.keyboardRegistered) return;

        bool unregisterFailed = false;
        this.RunOnMessageThread(delegate () {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
            } catch {
                unregisterFailed = true;
            }
        }, true);
        if (unregisterFailed) Rewired.Logger.LogError("Failed to unregister keyboard.", true);
    }

    #endregion

    #region Shared RawInput/Device Notification Functions

    private void InitializeRawInput() {
        // The platform is initialized before any registration, and the input handler is created
        // last. Until then, WndProc passes nothing on.
        RawInputPlatform.Initialize();

        if (this.handleJoysticks) this.RegisterHidDevices();

        if (this.handleMouse || this.handleKeyboard) {
            this.registeredDevices = new DeviceStructBuffer(RawInputDeviceEntry.Size, 100);
            // In the editor, registration waits for the poll in Update. In a player, the mouse and
            // keyboard are registered at once.
            if (this.isEditor) {
                // Editor registrations are polled on the next update
                this.editorPollCounter = 1;
            } else {
                if (this.handleMouse) this.RegisterMouseForActiveWindow();
                if (this.handleKeyboard) this.EnsureKeyboardRegistered();
            }
        }

        this.rawInputHandler = RawInputPlatform.CreateRawInputHandler();
    }

    private void PollEditorRegistration() {
        if (!this.isEditor) return;

        // Each call while the counter is positive only counts down. At 0 the poll runs once and
        // sets the counter back to -1.
        if (this.editorPollCounter > 0) {
            this.editorPollCounter--;
            return;
        }

        uint count;
        ReadRawInputData(this.registeredDevices, out count);
        if (this.handleMouse) {
            IntPtr mouseTarget;
            // The found-or-not result is ignored. With no other holder, a zero target is passed,
            // and the setters then register but keep the earlier remembered target.
            this.FindRegisteredTarget(ControllerType.Mouse, this.registeredDevices, count, out mouseTarget);
            this.SetMouseTargetWindow(mouseTarget);
        }
        if (this.handleKeyboard) {
            IntPtr keyboardTarget;
            this.FindRegisteredTarget(ControllerType.Keyboard, this.registeredDevices, count, out keyboardTarget);
            this.SetKeyboardTargetWindow(keyboardTarget);
        }
        this.editorPollCounter = -1;
    }

    private void OnFullScreenChanged(bool isFullScreen) {
        // A full-screen toggle can replace the game window, so both registrations are made again
        // against the current window.
        if (this.handleMouse) this.RegisterMouseForActiveWindow();
        if (this.handleKeyboard) this.RegisterKeyboard();
    }

    private void OnFullScreenModeChanged(FullScreenMode fullScreenMode) {
        if (!this.handleMouse) return;
        // A mode change re-registers the mouse only if another window has taken the registration,
        // through RefreshMouseRegistration.
        this.RefreshMouseRegistration();
    }

    private void OnActiveWindowChanged(IntPtr windowHandle) {
        // In the editor, window changes are handled by UpdateEditorRegistrations instead, based on
        // focus.
        if (this.isEditor) return;
        if (this.handleMouse) this.RegisterMouseForActiveWindow();
        if (this.handleKeyboard) this.EnsureKeyboardRegistered();
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // Messages that arrive after disposal, or before the handler exists, are dropped. The
        // procedure always returns zero.
        if (this.disposed) {
            return IntPtr.Zero;
        }

        if (this.rawInputHandler != null) {
            this.rawInputHandler(hWnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    private void RunOnMessageThread(Action action, bool waitForCompletion) {
        if (action == null) return;
        // Runs the action straight away on the calling thread, so the failure flags set inside the
        // delegates can be read as soon as this returns.
        action();
    }

    private static MessageWindow NewMessageWindow(MessageWindow.WndProcDelegate wndProc) {
        MessageWindow window = new MessageWindow("RewiredMesssageWindow", true, wndProc);
        // A window with a zero handle counts as a failure. It is disposed at once, and the caller
        // receives null.
        if (window.WindowHandle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    private void CreateMessageWindow(MessageWindow.WndProcDelegate wndProc) {
        bool failed = false;
        this.RunOnMessageThread(delegate () {
            try {
                this.messageWindow = NewMessageWindow(wndProc);
                // A null window is turned into an exception, so the failure is recorded and the
                // constructor's cleanup runs.
                if (this.messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true); // message window thread
        if (failed) {
            throw new Exception("Error creating message window.");
        }
    }

    private void SubscribeInputEvents() {
        // The events are static, so each subscription must be matched in UnsubscribeInputEvents.
        // Otherwise a disposed instance would stay reachable and keep receiving reports. The
        // handle flags are readonly, so both methods see the same set.
        if (this.handleJoysticks) {
            RawInputApi.HidInputReceived += this.OnHidInputReport;
        }
        if (this.handleMouse) {
            RawInputApi.MouseInputReceived += this.OnMouseInput;
        }
        if (this.handleKeyboard) {
            RawInputApi.KeyboardInputReceived += this.OnKeyboardInput;
        }
    }

    private void UnsubscribeInputEvents() {
        if (this.handleJoysticks) {
            RawInputApi.HidInputReceived -= this.OnHidInputReport;
        }
        if (this.handleMouse) {
            RawInputApi.MouseInputReceived -= this.OnMouseInput;
        }
        if (this.handleKeyboard) {
            RawInputApi.KeyboardInputReceived -= this.OnKeyboardInput;
        }
    }

    private void OnHidInputReport(RawHidInputReport report) {
        try {
            // Only raw-input joysticks are matched, by device handle. Reports for unknown devices
            // are dropped, and exceptions are swallowed so one bad report does not stop event
            // dispatch.
            IJoystickDevice joystick = this.FindJoystick(JoystickSourceType.RawInput, report.DeviceHandle);
            if (joystick == null) return;
            joystick.UpdateValue(
                report.NativeHandle,
                report.ElementIndex,
                report.UsagePage,
                report.Usage,
                0d
                );
        } catch {
        }
    }

    private void OnHidDeviceEvent(HidDeviceEvent inputData) {
        try {
            IJoystickDevice joystick = this.FindJoystick(JoystickSourceType.RawInput, inputData.DeviceHandle);
            if (joystick == null) return;
            joystick.UpdateValue(
                inputData.NativeHandle,
                inputData.ElementIndex,
                inputData.UsagePage,
                inputData.Usage,
                inputData.Timestamp
                );
        } catch {
        }
    }

    private void OnMouseInput(JoystickInputReport inputData) {
        // Captures the report into the shared event before passing it on, so every dispatch
        // receives the same instance.
        this.mouseEvent.CaptureState(ref inputData);
        this.DispatchMouseEvent(this.mouseEvent);
    }

    private void DispatchMouseEvent(JoystickStateEvent stateEvent) {
        try {
            // Exceptions thrown by the mouse consumer are swallowed, so they never reach the raw
            // input event that called this.
            this.unifiedMouse.DispatchEvent(stateEvent);
        } catch (Exception) { }
    }

    private void OnKeyboardInput(KeyboardInputReport inputData) {
        // Same pattern as the mouse: the single keyboard event object is filled from the report
        // and dispatched, and consumer exceptions are swallowed.
        this.keyboardEvent.CaptureState(ref inputData);
        this.DispatchKeyboardEvent(this.keyboardEvent);
    }

    private void DispatchKeyboardEvent(RawKeyboardEvent keyEvent) {
        try {
            this.unifiedKeyboard.DispatchKeyEvent(keyEvent);
        } catch { }
    }

    #endregion

    #region Dispose

    public void Dispose() {
        // Suppresses finalization only after Dispose4 returns without throwing.
        this.Dispose4(true);
        GC.SuppressFinalize(this);
    }

    ~RawInputSource() {
        // The finalizer path skips disposing the joysticks but still unsubscribes, unregisters and
        // shuts down the platform.
        this.Dispose4(false);
    }

    protected virtual void Dispose4(bool disposing) {
        // Repeat calls do nothing once disposal has finished. Because the flag is set last, an
        // exception partway through leaves it false.
        if (this.disposed) return;

        // Stops the static input events first, so no reports reach devices while they are being
        // torn down.
        this.UnsubscribeInputEvents();

        ReInput.ApplicationIsFullScreenChangedEvent -= this.OnFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= this.OnFullScreenModeChanged;

        // Taking the lock makes disposal wait for a running WaitAndRefreshJoysticks. Joysticks are
        // unacquired before they are disposed.
        lock (this.lockObject) { // in case a joystick packet is in the process of being sent, wait for it to complete
            // Dispose of joysticks
            if (disposing && this.joysticks != null) {
                for (int i = 0; i < this.joysticks.Count; i++) {
                    if (this.joysticks[i] == null) continue;
                    this.joysticks[i].Unacquire();
                    this.joysticks[i].Dispose();
                }
            }

            this.UnregisterAll();

            if (this.messageWindow != null) {
                this.messageWindow.Dispose();
                this.messageWindow = null;
            }

            if (this.handleMouse && this.unifiedMouse != null) this.unifiedMouse.Dispose();
            if (this.handleKeyboard && this.unifiedKeyboard != null) this.unifiedKeyboard.Dispose();

            // The platform shuts down only after registrations are removed and the message window
            // is destroyed.
            RawInputPlatform.Shutdown();
        }

        // The registration buffer is freed outside the lock, after UnregisterAll, which may still
        // read it in the editor.
        if (this.registeredDevices != null) this.registeredDevices.Dispose();

        this.disposed = true;
    }

    #endregion

    /// <summary>
    /// Immutable-in-practice page/usage pair used only by the supportedUsages table.
    /// </summary>
    private class UsageFilter {
        public ushort UsagePage;
        public ushort Usage;
        public UsageFilter(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }
}
