/*
 * Connects Windows Raw Input and HID enumeration to Rewired's joystick, mouse and keyboard
 * sources. The constructor creates a hidden message window, registers raw input usages, builds the
 * first joystick list and subscribes handlers to RawInputHub events. After that, Update polls the
 * foreground window and re-registers mouse and keyboard on a timer or on editor focus.
 * TryRefreshJoysticks fills a pending list under syncRoot, and ClearDeviceCache swaps it into the
 * live list, disposing devices that are gone. The nested HidDevice wraps a raw input handle or a
 * HID path and exposes capabilities, identity, strings and feature reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal partial class WindowsInputSource : IDisposable, IInputSource {

    /// <summary>
    /// Live joystick list. UpdateJoystickList clears and refills this same instance, so the
    /// read-only wrapper in joysticksReadOnly stays in step with it.
    /// </summary>
    private List<IInputController> joysticks;
    /// <summary>
    /// Filled by TryRefreshJoysticks and applied and emptied by ClearDeviceCache, both under
    /// syncRoot.
    /// </summary>
    private List<IInputController> pendingJoysticks;
    private ReadOnlyCollection<IInputController> joysticksReadOnly;
    private IMouseSource mouseSource;
    private KeyboardSource keyboardSource;
    private ConfigVars configVars;
    private UpdateLoopSetting updateLoop;
    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    private readonly bool useMouse;
    private readonly bool useKeyboard;
    private readonly bool useCustomDrivers;
    private bool mouseRegistered;
    private bool keyboardRegistered;
    /// <summary>
    /// Set by the connect and disconnect notifications when joysticks are handled, and cleared by
    /// ClearDeviceCache.
    /// </summary>
    private bool deviceListDirty;
    /// <summary>
    /// Set by the RawInputHub device handlers and read, with optional reset, through
    /// ConsumeDeviceChanged.
    /// </summary>
    private bool deviceChanged;
    /// <summary>
    /// Baseline for HasDeviceCountChanged. EnumerateJoysticks also resets it from GetDeviceCount.
    /// </summary>
    private int lastDeviceCount;
    /// <summary>
    /// Guards joysticks and pendingJoysticks between TryRefreshJoysticks, ClearDeviceCache and
    /// disposal.
    /// </summary>
    private readonly object syncRoot;
    private readonly NoneKind inputMode;
    /// <summary>
    /// -1 means no pending editor focus check. InitializeRawInput sets it to 1 in the editor, and
    /// CheckFocusCountdown counts it down and then sets it back to -1.
    /// </summary>
    private int focusCheckCountdown;
    /// <summary>
    /// Scratch buffer for GetRawInputDeviceList. It is only created when the mouse or keyboard is
    /// used, so FindRawDevice and GetRawInputDeviceList return false while it is null.
    /// </summary>
    private DeviceStateBuffer deviceListBuffer;
    private IntPtr mouseTargetHandle;
    private IntPtr keyboardTargetHandle;
    /// <summary>
    /// Tracks the foreground window handle. Update polls it through watchers, and a change raises
    /// OnForegroundWindowChanged.
    /// </summary>
    private ValueWatcher<IntPtr> foregroundWindowWatcher;
    private ValueWatcher[] watchers;
    private double lastDeviceCheckTime;
    private HiddenMessageWindow messageWindow;
    private WindowProcedure windowProcedure;
    /// <summary>
    /// Static, so each new instance overwrites the same struct in its constructor, and it is passed
    /// by ref to the device count query.
    /// </summary>
    private static NativeStructs.WindowClassInfo deviceQueryInfo;
    private NativeStructs.RawInputInfo rawInputInfo;
    /// <summary>
    /// Native copy of rawInputInfo whose first field is set to the struct size in the constructor.
    /// It is passed to QueryDeviceCount.
    /// </summary>
    private NativeBuffer rawInputInfoBuffer;
    /// <summary>
    /// The usage page and usage pairs accepted by IsSupportedUsage. They match the four pairs
    /// registered in RegisterHidDevices, so changing one list without the other lets devices be
    /// registered but never created, or the reverse.
    /// </summary>
    private static UsagePair[] supportedUsages = new UsagePair[] {
        new UsagePair(1, 4),
        new UsagePair(1, 5),
        new UsagePair(1, 8),
        new UsagePair(12, 1)
    };
    /// <summary>
    /// Single reusable event objects. Each raw event is copied into them before forwarding, so a
    /// forwarded object is overwritten by the next event and must not be kept.
    /// </summary>
    private readonly JoystickInputEvent mouseInputEvent;
    private readonly KeyboardInputEvent keyboardInputEvent;
    private bool disposed;

    #region Constructors

    /// <summary>
    /// Builds the whole source, and any exception inside the outer try disposes the partly built
    /// object before being rethrown. Dispose2 copes with the missing pieces because it checks
    /// joysticks, the message window, the sources and deviceListBuffer for null. Joysticks are
    /// enumerated only after the message window and raw input registration exist, because
    /// RegisterHidDevices targets the message window handle.
    /// </summary>
    public WindowsInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, IMouseSource unifiedMouse, KeyboardSource unifiedKeyboard) {
        syncRoot = new object();
        // Starts with no focus check pending. InitializeRawInput may change this below.
        focusCheckCountdown = -1;
        mouseInputEvent = new JoystickInputEvent();
        keyboardInputEvent = new KeyboardInputEvent();

        try {
            this.configVars = configVars;
            updateLoop = configVars.updateLoop;
            // The watcher is seeded with the current foreground window, so only later changes fire
            // OnForegroundWindowChanged.
            foregroundWindowWatcher = new ValueWatcher<IntPtr>(NativeKeyboard.GetForegroundWindow(), NativeKeyboard.GetForegroundWindow, true);
            foregroundWindowWatcher.ChangedEvent += OnForegroundWindowChanged;
            watchers = new ValueWatcher[] { foregroundWindowWatcher };

            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            mouseSource = unifiedMouse;
            keyboardSource = unifiedKeyboard;

            useMouse = (unifiedMouse != null);
            useKeyboard = (unifiedKeyboard != null);
            isEditor = ReInput.isEditor;

            joysticks = new List<IInputController>();
            // A view over joysticks, returned by GetJoysticks so callers cannot change the list.
            joysticksReadOnly = new ReadOnlyCollection<IInputController>(joysticks);
            pendingJoysticks = new List<IInputController>();
            deviceQueryInfo = new NativeStructs.WindowClassInfo { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeStructs.WindowClassInfo)), Present = true, DeviceInterface = true, AllClasses = false, Profile = true, ParentWindow = IntPtr.Zero };
            rawInputInfo = NativeStructs.RawInputInfo.Create();
            rawInputInfoBuffer = new NativeBuffer((int)rawInputInfo.Size);
            // Writes the structure size into the start of the native buffer before the buffer is
            // handed to the device count query.
            rawInputInfoBuffer.Write(rawInputInfo.Size, 0);

            // The message window must exist before InitializeRawInput, which registers devices
            // against messageWindow.Handle.
            if(inputMode == NoneKind.None) {
                CreateMessageWindow(ProcessWindowMessage);
                InitializeRawInput();
            }

            // Enumerate HID joysticks
            if(handleJoysticks) {
                try {
                    PrepareRawJoysticks();
                    // The first enumeration forces a refresh of the raw device list and replaces
                    // the empty joysticks list with the result.
                    UpdateJoystickList(ref joysticks, EnumerateJoysticks(true));
                } catch(Exception ex) {
                    // An exception carrying the string "sandbox" under the integer key 1 in its
                    // Data only adds a warning. The bare throw rethrows the original exception to
                    // the outer handler.
                    if(ex.Data != null && ex.Data.Contains((int)1)) {
                        string tmp = ex.Data[(int)1] as string;
                        if(tmp == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            SubscribeEvents();

            // Subscribe to events
            ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChanged;
        } catch(Exception ex) {
            // Undoes whatever was already set up, such as event subscriptions, registrations and
            // the message window, before the exception leaves the constructor.
            Dispose();
            throw ex;
        }
    }

    #endregion

    #region IInputSource

    #region Methods

    /// <summary>
    /// Called once per frame. Outside the editor it runs the once-per-second device check and
    /// returns. In the editor, focus handling waits until the startup countdown ends. For example,
    /// with a countdown of 1, the first call lowers it to 0 and returns. The second call registers
    /// mouse and keyboard, sets it to -1, and then runs CheckEditorFocus in that same call.
    /// </summary>
    public void Update() {
        for(int i = 0; i < watchers.Length; i++) {
            watchers[i].Update();
        }

        if(focusCheckCountdown >= 0) CheckFocusCountdown();

        if(!isEditor) {
            if(useKeyboard || useMouse) CheckDevicesPeriodically();
            return;
        }

        // While a focus check is still pending, the editor focus logic is skipped so it does not
        // register devices before CheckFocusCountdown has chosen targets.
        if(focusCheckCountdown >= 0) return;
        if(useKeyboard || useMouse) CheckEditorFocus();
    }

    public void PrepareRawJoysticks() { }

    /// <summary>
    /// The `as` cast succeeds only when T is IInputController, since the wrapper implements IList
    /// of that type alone. Any other T returns null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return joysticksReadOnly as IList<T>;
    }

    #endregion

    #endregion

    #region ExternalTools

    #region Methods

    /// <summary>
    /// Only marks the list as dirty. No enumeration happens here, and nothing is marked when
    /// joysticks are not handled.
    /// </summary>
    public void SystemDeviceConnected() {
        if(handleJoysticks) {
            deviceListDirty = true;
        }
    }

    public void SystemDeviceDisconnected() {
        if(handleJoysticks) {
            deviceListDirty = true;
        }
    }

    /// <summary>
    /// Applies the list built by TryRefreshJoysticks. If the pending list is empty, for example
    /// when no refresh has run since the last call, UpdateJoystickList disposes every current
    /// joystick and clears the list. Keyboard registration is renewed and the dirty flag cleared
    /// whether or not joysticks are handled.
    /// </summary>
    public void ClearDeviceCache() {
        if(handleJoysticks) {
            lock(syncRoot) {
                UpdateJoystickList(ref joysticks, pendingJoysticks);
                pendingJoysticks.Clear();
            }
        }
        if(useKeyboard) {
            RegisterKeyboard();
        }
        deviceListDirty = false;
    }

    /// <summary>
    /// Compares the count from QueryDeviceCount with the last stored count and stores the new one.
    /// For example, with 3 stored and 4 returned, it returns true and stores 4, so an immediate
    /// second call returns false. A failed query counts as 0.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int num = QueryDeviceCount();
        if(num == lastDeviceCount) return false; // no change
        lastDeviceCount = num;
        return true;
    }

    // Polls for HID device changes
    public bool TryRefreshJoysticks() {
        // Holding syncRoot keeps ClearDeviceCache from applying a half-built list. The lock is
        // held through the sleep and the enumeration, so ClearDeviceCache and Dispose2 wait for
        // both.
        lock(syncRoot) {
            if(IsRawInputAvailable()) {
                System.Threading.Thread.Sleep(250);
            }

            // Builds the pending list with forceRefresh false. The live list is untouched until
            // ClearDeviceCache. Existing joysticks with the same instance ID are reused by
            // GetOrCreateJoystick rather than created again.
            pendingJoysticks = EnumerateJoysticks(false);
            return true;
        }
    }

    /// <summary>
    /// Counts the joysticks once before looping and skips null entries. Each device gets the update
    /// loop type of the current pass.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop) {
        if(!handleJoysticks) return;
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            IInputDevice device = joysticks[i];
            if(device == null) continue;

            device.ProcessUpdate(updateLoop);
        }
    }

    /// <summary>
    /// After an update pass, calls Initialize on each non-null joystick in list order.
    /// </summary>
    public void UpdateFinished() {
        if(!handleJoysticks) return;
        int count = joysticks.Count;
        for(int i = 0; i < count; i++) {
            IInputDevice device = joysticks[i];
            if(device == null) continue;

            device.Initialize();
        }
    }

    public event Action JoystickListChanged {
        add { }
        remove { }
    }

    /// <summary>
    /// Any exception from the availability check is treated as not available.
    /// </summary>
    public bool IsRawInputAvailable() {
        try {
            return HidEnumerator.IsRawInputAvailable();
        } catch { }
        return false;
    }

    /// <summary>
    /// With reset false the flag is only read, and with reset true it is read and cleared in one
    /// call.
    /// </summary>
    public bool ConsumeDeviceChanged(bool reset) {
        bool changed = deviceChanged;
        if(reset) deviceChanged = false;
        return changed;
    }

    #endregion

    #endregion

    #region DeviceEnumeration

    /// <summary>
    /// Builds a fresh list of joystick objects in two passes. The Raw Input pass comes first, then,
    /// when XInput is off, a HID pass for devices the first pass did not claim. The index k counts
    /// only devices actually created, so indices stay dense. For example, with raw entries
    /// [unsupported, gamepad, gamepad], the two gamepads get 0 and 1. Each device is wrapped in its
    /// own try, so one failing device is logged and skipped without ending the loop.
    /// </summary>
    private List<IInputController> EnumerateJoysticks(bool forceRefresh) {
        if(!handleJoysticks) return new List<IInputController>(); // controllers disabled

        // Registration is renewed on every enumeration, before devices are listed.
        RegisterHidDevices();

        List<IInputController> devices = new List<IInputController>();

        // Get a list of Raw Input devices
        lastDeviceCount = GetDeviceCount();
        List<RawDeviceEntry> rawDevices = RawInputHub.GetDevices(forceRefresh);
        // A null list from the hub is treated as no raw devices. A failed HID query below becomes
        // an empty list plus a logged error.
        if(rawDevices == null) rawDevices = new List<RawDeviceEntry>();

        // Get a list of HID devices
        IList<HidEnumerator.HidDeviceRecord> hidDevices;
        try {
            hidDevices = HidEnumerator.GetDeviceRecords();
        } catch(Exception ex) {
            hidDevices = new List<HidEnumerator.HidDeviceRecord>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        // Instance IDs claimed in the Raw Input pass, so the HID pass can skip the same physical
        // device.
        List<string> detectedDevices = new List<string>();

        // Create device objects
        int k = 0;
        for(int i = 0; i < rawDevices.Count; i++) {
            IInputController device = null;
            try {
                RawDeviceEntry entry = rawDevices[i];
                if(entry == null) continue;
                // Only entries whose RawDeviceType is LoadLevel.High and that are
                // HidDeviceDescriptor instances are turned into joysticks.
                if(entry.RawDeviceType != LoadLevel.High) continue;
                HidDeviceDescriptor descriptor = entry as HidDeviceDescriptor;
                if(descriptor == null) continue;
                device = CreateRawInputJoystick(entry.Handle, descriptor, hidDevices, detectedDevices, k);
                if(device != null) {
                    devices.Add(device);
                    k++;
                }
            } catch(Exception ex) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        // HID devices not seen through Raw Input
        if(!configVars.useXInput) {
            for(int i = 0; i < hidDevices.Count; i++) {
                IInputController device = null;
                try {
                    // The comparison ignores case, since the IDs come from different sources: the
                    // raw pass takes the file name of a device path, while the HID records supply
                    // their own InstanceId.
                    if(!string.IsNullOrEmpty(detectedDevices.Find(delegate (string x) { return x.Equals(hidDevices[i].InstanceId, StringComparison.OrdinalIgnoreCase); }))) continue; // skip devices that were already added through Raw Input

                    device = CreateHidJoystick(hidDevices[i], k);
                    if(device != null) {
                        devices.Add(device);
                        k++;
                    }
                } catch(Exception ex) {
                    Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
                }
            }
        }
        return devices;
    }

    /// <summary>
    /// Makes a joystick from a Raw Input descriptor, or returns null. The instance ID is the file
    /// name part of the device path, and it is recorded in detectedDeviceList before the blacklist
    /// check so the HID pass skips it. It is removed again when the device is blacklisted. A
    /// matching HID record is reused when one exists. Otherwise a HidDevice is built straight from
    /// the raw handle.
    /// </summary>
    private IInputController CreateRawInputJoystick(IntPtr rawDeviceHandle, HidDeviceDescriptor descriptor, IList<HidEnumerator.HidDeviceRecord> hidDevices, List<string> detectedDeviceList, int i) {

        ushort usagePage = (ushort)descriptor.UsagePage;
        ushort usage = (ushort)descriptor.Usage;
        string devicePath = descriptor.DevicePath;

        // Is it a supported device?
        bool supported = IsSupportedUsage(usagePage, usage);
        if(!supported) return null;

        // Get instance ID
        string instanceId = PathUtility.GetFileName(devicePath);
        // No usable instance ID means no way to match the device later, so it is dropped without
        // being recorded.
        if(string.IsNullOrEmpty(instanceId)) return null;

        detectedDeviceList.Add(instanceId);

        // Get the HID device if it already exists
        IHidDevice hidDevice = HidEnumerator.FindDevice(hidDevices, instanceId, StringComparison.OrdinalIgnoreCase);
        if(hidDevice == null) {
            hidDevice = HidDevice.CreateFromPath(rawDeviceHandle, devicePath);
        }

        // Only the joystick (1, 4) and gamepad (1, 5) usages are checked against
        // ControllerBlacklist.
        if(usagePage == 1 && (usage == 4 || usage == 5)) {
            string product = hidDevice.ReadProductString();
            string bluetoothName = hidDevice.BluetoothDeviceName;

            Guid productGuid = MiscTools.CreateHIDProductGuid(hidDevice.Identity.VendorId, hidDevice.Identity.ProductId);
            if(ControllerBlacklist.Contains(productGuid, product, bluetoothName)) {
                // Removes the last entry, which is the ID added just above in this same call.
                detectedDeviceList.RemoveAt(detectedDeviceList.Count - 1);
                return null; // skip this device
            }
        }

        return CreateJoystick(DeviceDescriptor.RawInput, hidDevice, rawDeviceHandle, usagePage, usage, i);
    }

    /// <summary>
    /// Makes a joystick from a HID record found by enumeration, passing IntPtr.Zero as the raw
    /// handle. Its result also depends on the usage pair and on ControllerBlacklist.Contains for
    /// the joystick and gamepad usages, as computed below.
    /// </summary>
    private IInputController CreateHidJoystick(HidEnumerator.HidDeviceRecord record, int deviceIndex) {

        HidApi hidDevice = HidEnumerator.CreateDevice(record);
        if(hidDevice == null) return null;

        ushort usagePage = (ushort)hidDevice.Capabilities.UsagePage;
        ushort usage = (ushort)hidDevice.Capabilities.Usage;

        // Is it a supported device?
        bool supported = IsSupportedUsage(usagePage, usage);
        if(!supported) return null;

        bool isListed = false;
        if(usagePage == 1 && (usage == 4 || usage == 5)) {
            isListed = ControllerBlacklist.Contains(MiscTools.CreateHIDProductGuid(hidDevice.Identity.VendorId, hidDevice.Identity.ProductId), hidDevice.ReadProductString(), hidDevice.BluetoothDeviceName);
        }
        if(!isListed) return null;

        return CreateJoystick(DeviceDescriptor.Hid, hidDevice, IntPtr.Zero, usagePage, usage, deviceIndex);
    }

    private IInputController CreateJoystick(DeviceDescriptor descriptor, IHidDevice hidDevice, IntPtr rawDeviceHandle, ushort usagePage, ushort usage, int deviceIndex) {

        // Any usage outside page 1, or a page 1 usage that HidUsageHelper does not class as a game
        // controller, such as the consumer control pair (12, 1), can only be served by a custom
        // driver.
        bool customDriverOnly = usagePage != 1 || !HidUsageHelper.Default.IsGameControllerUsage(usage);

        string product;
        string bluetoothName;
        Guid productGuid;

        // Skip devices that will be handled by XInput
        if(configVars.useXInput && usagePage == 1) {
            if(usage == 4 || usage == 5) {
                product = hidDevice.ReadProductString();
                bluetoothName = hidDevice.BluetoothDeviceName;
                productGuid = MiscTools.CreateHIDProductGuid(hidDevice.Identity.VendorId, hidDevice.Identity.ProductId);
                if(JoystickFilter.IsHandledByXInput(hidDevice.DevicePath, product, bluetoothName, productGuid)) {
                    return null; // skip this device
                }
            }
        }

        // Passes the live joysticks list so a device already known by instance ID is reused, not
        // rebuilt.
        IInputController device = GetOrCreateJoystick(descriptor, rawDeviceHandle, deviceIndex, hidDevice, joysticks, customDriverOnly);
        // A device that reports not connected is disposed and dropped, whether it was just created
        // or reused from the list.
        if(device == null || !device.IsConnected2) {
            if(device != null && !device.IsConnected2) {
                device.Dispose();
            }
            return null;
        }
        return device;
    }

    /// <summary>
    /// Linear scan of supportedUsages. It needs both page and usage to match, so (1, 4) passes
    /// while (1, 6) and (12, 4) do not.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for(int i = 0; i < supportedUsages.Length; i++) {
            if(supportedUsages[i].UsagePage != usagePage) continue;
            if(supportedUsages[i].Usage != usage) continue;
            return true;
        }
        return false;
    }

    private class UsagePair {
        public ushort UsagePage;
        public ushort Usage;
        public UsagePair(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }

    /// <summary>
    /// Returns 0 when the device count query throws.
    /// </summary>
    private int GetDeviceCount() {
        try {
            int k = HidEnumerator.GetDeviceCount();
            return k;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Same count query as GetDeviceCount, but through the shared class info and native buffer. Any
    /// exception counts as 0.
    /// </summary>
    private int QueryDeviceCount() {
        try {
            int k = HidEnumerator.GetDeviceCount(ref deviceQueryInfo, rawInputInfoBuffer);
            return k;
        } catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Picks the joystick object for a HID device. With custom drivers enabled, it first reuses an
    /// existing HidJoystick with a driver and the same instance ID, then tries to build a driver
    /// from vendor and product IDs. Otherwise, or when no driver matches, it reuses or creates a
    /// GenericHidJoystick. A reused joystick gets the new index through SetPollRate. Devices that
    /// only a custom driver can serve get null when custom drivers are off or no driver is found.
    /// </summary>
    private IInputController GetOrCreateJoystick(DeviceDescriptor descriptor, IntPtr rawDeviceHandle, int deviceIndex, IHidDevice hidDevice, List<IInputController> existingDevices, bool customDriverOnly) {

        if(customDriverOnly && !useCustomDrivers) return null;

        HIDDeviceDriver.DriverType driverType;
        HidOutputReportHandler outputReportHandler;
        HIDDeviceDriver driver;

        // Search for a compatible custom driver
        try {
            if(useCustomDrivers) {
                if(existingDevices != null) {
                    for(int i = 0; i < existingDevices.Count; i++) {
                        HidJoystick existingJoystick = existingDevices[i] as HidJoystick;
                        if(existingJoystick == null) continue;
                        if(existingJoystick.HidDriver == null) continue;
                        if(hidDevice.InstanceId != existingJoystick.DeviceInfo.InstanceId) continue; // no match

                        // Found a match. Attribute it to this joystick and exit.
                        existingJoystick.SetPollRate(deviceIndex);
                        return existingJoystick;
                    }
                }

                // A default DriverType means no custom driver is known for this vendor and product
                // pair.
                driverType = HIDDeviceDriver.FindDriverId(hidDevice.Identity.VendorId, hidDevice.Identity.ProductId);
                if(driverType != default(HIDDeviceDriver.DriverType)) {
                    outputReportHandler = new HidOutputReportHandler(hidDevice.SendOutputReport);

                    HIDDeviceDriver.DriverType tmpDriverType = driverType;
                    UpdateLoopSetting tmpUpdateLoopSetting = updateLoop;
                    // The connection type comes from the device's Bluetooth flag: BT when set, USB
                    // otherwise.
                    int tmpDeviceConnectionType = hidDevice.IsBluetooth ? (int)DeviceConnectionType.BT : (int)DeviceConnectionType.USB;
                    int tmpInputReportByteLength = 65535;
                    int tmpOutputReportByteLength = -65535;
                    int tmpFeatureReportByteLength = -1;
                    int tmpOutputReportRateMS = 4500;
                    int tmpVendorId = (int)hidDevice.Capabilities.VendorId;
                    int tmpProductId = (int)hidDevice.Capabilities.ProductId;
                    Func<OutputReport, bool> tmpSendOutputReport = hidDevice.SendOutputReport;
                    Action<OutputReport> tmpWriteOutputReport = outputReportHandler.WriteReport;
                    // The feature report callback returns whatever TryGetFeatureData gives: null
                    // for raw input devices, an empty array when the device has no feature
                    // reports.
                    HIDDeviceDriver.GetHidFeatureData tmpGetFeatureReport = delegate (byte reportId) {
                        byte[] data;
                        hidDevice.TryGetFeatureData(out data, reportId);
                        return data;
                    };

                    driver = HIDDeviceDriver.GetDriver(tmpDriverType, new HIDDeviceDriver.InitArgs(tmpUpdateLoopSetting, (DeviceConnectionType)tmpDeviceConnectionType, tmpInputReportByteLength, tmpOutputReportByteLength, tmpFeatureReportByteLength, tmpOutputReportRateMS, tmpVendorId, tmpProductId, tmpSendOutputReport, tmpWriteOutputReport, tmpGetFeatureReport));
                    if(driver != null) {
                        HidJoystick createdDevice = new HidJoystick(deviceIndex, descriptor, rawDeviceHandle, hidDevice, driver, outputReportHandler);
                        return createdDevice;
                    }
                }
                if(customDriverOnly) return null; // no driver and no generic support
            }
        } catch {
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        // Use default driver if no custom driver is available
        try {
            if(existingDevices != null) {
                for(int i = 0; i < existingDevices.Count; i++) {
                    GenericHidJoystick existingJoystick = existingDevices[i] as GenericHidJoystick;
                    if(existingJoystick == null) continue;
                    if(hidDevice.InstanceId != existingJoystick.DeviceInfo.InstanceId) continue; // no match

                    // Found a match. Attribute it to this joystick and exit.
                    existingJoystick.SetPollRate(deviceIndex);
                    return existingJoystick;
                }
            }

            GenericHidJoystick createdDevice = new GenericHidJoystick(deviceIndex, descriptor, rawDeviceHandle, hidDevice);
            return createdDevice;
        } catch {
            return null;
        }
    }

    // Check if the device already exists in the joystick list
    private IInputController FindJoystick(DeviceDescriptor descriptor, IntPtr handle) {
        if(joysticks == null) return null;
        for(int i = 0; i < joysticks.Count; i++) {
            IInputController device = joysticks[i];
            if(device.Descriptor != descriptor) continue;
            if(device.NativeHandle != handle) continue;
            return device;
        }
        return null;
    }

    /// <summary>
    /// Sort comparer for new devices. It returns 1 at once when x is not a placeholder, and -1 when
    /// only y is not. Only when both are placeholders does it order by HubId and then PortId. For
    /// example, two placeholders on hub 2 with ports 5 and 3 sort port 3 first.
    /// </summary>
    private static int CompareDevices(IInputController x, IInputController y) {
        if(!x.DeviceInfo.IsPlaceholder) return 1;
        if(!y.DeviceInfo.IsPlaceholder) return -1;
        int x1, x2;
        x1 = x.DeviceInfo.HubId;
        x2 = y.DeviceInfo.HubId;
        if(x1 < x2) return -1;
        if(x1 > x2) return 1;
        x1 = x.DeviceInfo.PortId;
        x2 = y.DeviceInfo.PortId;
        if(x1 < x2) return -1;
        if(x1 > x2) return 1;
        return 0;
    }

    /// <summary>
    /// Replaces the contents of deviceList with the sorted new devices. Old devices whose ClassGuid
    /// matches none of the new ones are disposed. Matching ones survive, which covers objects that
    /// GetOrCreateJoystick reused. Each kept device gets its position in the sorted order through
    /// SetPollRate. An empty new list disposes everything and leaves deviceList empty.
    /// </summary>
    private static void UpdateJoystickList(ref List<IInputController> deviceList, List<IInputController> newDevicesList) {
        if(deviceList == null) deviceList = new List<IInputController>();
        if(newDevicesList == null) newDevicesList = new List<IInputController>();

        // No devices anymore, dispose all of them
        if(newDevicesList.Count == 0) {
            // Every old device is disposed before the list is cleared, so no device object
            // outlives its removal from the list.
            deviceList.ForEach(delegate (IInputController item) { item.Dispose(); });
            deviceList.Clear();
            return;
        }

        int newDevicesList_Count = newDevicesList.Count;
        int deviceList_Count = deviceList.Count;

        // Sort new devices
        IInputController[] ndArray = newDevicesList.ToArray();
        if(ndArray.Length > 0) Array.Sort(ndArray, CompareDevices);

        // Find devices in list that aren't in the new devices and dispose them.
        for(int i = 0; i < deviceList_Count; i++) {
            IInputController device = deviceList[i];
            if(device == null) continue;
            // Objects are matched by ClassGuid, not by reference, so a rebuilt object with the
            // same ClassGuid keeps the old one from being disposed.
            if(Array.Find(ndArray, delegate (IInputController e) { return ((IInputDevice)e).ClassGuid == ((IInputDevice)device).ClassGuid; }) != null) continue; // found it
            device.Dispose();
        }

        // Rebuild the list from ndArray
        deviceList.Clear();
        for(int i = 0; i < newDevicesList_Count; i++) {
            if(ndArray[i] == null) continue;
            ndArray[i].SetPollRate(i);
            deviceList.Add(ndArray[i]);
        }
    }

    #endregion DeviceEnumeration

    #region PerClassMethods

    /// <summary>
    /// Registers the four HID usages against the hidden message window. InputSink delivers their
    /// input even when the window is not in the foreground, and DeviceNotify asks for arrival and
    /// removal notices. A failure is logged once, not thrown, and enumeration goes on.
    /// </summary>
    private void RegisterHidDevices() {
        if(inputMode != NoneKind.None) return;

        bool failed = false;
        // RunOnMessageThread runs the delegate before it returns, so failed is already set when
        // checked below.
        RunOnMessageThread(delegate () { // Must be done in message thread
            try {
                RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.Joystick, CaptureFlags.InputSink | CaptureFlags.DeviceNotify, messageWindow.Handle); // usage page 1, usage 4 (joystick)
                RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.Gamepad, CaptureFlags.InputSink | CaptureFlags.DeviceNotify, messageWindow.Handle); // usage page 1, usage 5 (gamepad)
                RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.MultiAxisController, CaptureFlags.InputSink | CaptureFlags.DeviceNotify, messageWindow.Handle); // usage page 1, usage 8 (multi-axis controller)
                RawInputHub.RegisterDevice(UsagePage.Consumer, Usage.ConsumerControl, CaptureFlags.InputSink | CaptureFlags.DeviceNotify, messageWindow.Handle); // usage page 12, usage 1 (consumer control)
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Mirror of RegisterHidDevices for the same four usages. It is used during disposal through
    /// UnregisterAll.
    /// </summary>
    private void UnregisterHidDevices() {
        if(inputMode != NoneKind.None) return;

        bool failed = false;
        RunOnMessageThread(delegate () { // Must be done in message thread
            try {
                RawInputHub.UnregisterDevice(UsagePage.GenericDesktop, Usage.Joystick); // joystick
                RawInputHub.UnregisterDevice(UsagePage.GenericDesktop, Usage.Gamepad); // gamepad
                RawInputHub.UnregisterDevice(UsagePage.GenericDesktop, Usage.MultiAxisController); // multi-axis controller
                RawInputHub.UnregisterDevice(UsagePage.Consumer, Usage.ConsumerControl); // consumer control
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// Editor-only focus handling. When the allowed editor window loses focus, the mouse and
    /// keyboard registrations are dropped. When it has focus, they are renewed against the current
    /// raw device, or the last stored target when none is found.
    /// </summary>
    private void CheckEditorFocus() {
        // Unregister mouse and keyboard while the window is not focused
        if(!ReInput.isAllowedEditorWindowFocused) {
            if(mouseRegistered) {
                UnregisterMouse();
            }
            if(keyboardRegistered) {
                UnregisterKeyboard();
            }
            return;
        }

        if(inputMode != NoneKind.None) {
            if(useMouse && !mouseRegistered) RegisterMouseCore();
            if(useKeyboard && !keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint deviceCount;
        GetRawInputDeviceList(deviceListBuffer, out deviceCount);

        if(useMouse) {
            IntPtr hMouse;
            bool mouseMissing = !FindRawDevice(ControllerType.Mouse, deviceListBuffer, deviceCount, out hMouse);
            // The mouse is registered whenever it is not yet registered or a mouse device is
            // present. A registered mouse with no device found is left alone.
            if(!mouseRegistered || !mouseMissing) {
                if(hMouse == IntPtr.Zero) hMouse = mouseTargetHandle;
                RegisterMouse(hMouse);
            }
        }

        if(useKeyboard) {
            IntPtr hKeyboard;
            bool keyboardMissing = !FindRawDevice(ControllerType.Keyboard, deviceListBuffer, deviceCount, out hKeyboard);
            // A registered keyboard with no keyboard device found is left as it is. Because this
            // is a return, nothing after the keyboard step runs either.
            if(keyboardRegistered && keyboardMissing) return;
            if(hKeyboard == IntPtr.Zero) hKeyboard = keyboardTargetHandle;
            SetKeyboardTarget(hKeyboard);
        }
    }

    /// <summary>
    /// Throttled to one pass per second of ReInput.realTime. For example, with the last check at
    /// 10.2, calls at 10.9 return at once and the next pass runs at 11.2 or later. Outside the
    /// editor the mouse is aimed at the foreground window instead of a device handle.
    /// </summary>
    private void CheckDevicesPeriodically() {
        double realTime = ReInput.realTime;
        if(realTime < lastDeviceCheckTime + 1.0) return; // update once per sec
        lastDeviceCheckTime = realTime;

        if(inputMode != NoneKind.None) {
            if(useMouse && !mouseRegistered) RegisterMouseCore();
            if(useKeyboard && !keyboardRegistered) RegisterKeyboard();
            return;
        }

        uint deviceCount;
        GetRawInputDeviceList(deviceListBuffer, out deviceCount); // Get raw device list

        if(useMouse) {
            IntPtr hMouse;
            bool mouseMissing = !FindRawDevice(ControllerType.Mouse, deviceListBuffer, deviceCount, out hMouse);
            if(!mouseRegistered || !mouseMissing) {
                RegisterMouseOnForeground();
            }
        }

        if(useKeyboard) {
            IntPtr hKeyboard;
            bool keyboardMissing = !FindRawDevice(ControllerType.Keyboard, deviceListBuffer, deviceCount, out hKeyboard);
            if(keyboardRegistered && keyboardMissing) return;
            EnsureKeyboardRegistered();
        }
    }

    /// <summary>
    /// Forces a fresh mouse registration after a full-screen mode change. Clearing mouseRegistered
    /// first makes RegisterMouseCore send ResetOnPause(true) again. Nothing changes when no mouse
    /// device is found.
    /// </summary>
    private void RefreshMouseRegistration() {
        if(inputMode != NoneKind.None) {
            if(useMouse && !mouseRegistered) RegisterMouseCore();
            return;
        }

        uint deviceCount;
        GetRawInputDeviceList(deviceListBuffer, out deviceCount);
        if(!useMouse) return;

        IntPtr hMouse;
        if(!FindRawDevice(ControllerType.Mouse, deviceListBuffer, deviceCount, out hMouse)) return;
        if(mouseRegistered) {
            mouseRegistered = false;
            mouseSource.ResetOnPause(false);
        }
        RegisterMouseOnForeground();
    }

    /// <summary>
    /// Runs the delayed editor registration. While the countdown is above zero it only decrements.
    /// At zero it registers mouse and keyboard against whatever devices are found, which may be
    /// none, and then marks the check as done with -1.
    /// </summary>
    private void CheckFocusCountdown() {
        if(!isEditor) return;
        if(inputMode != NoneKind.None) return;

        if(focusCheckCountdown > 0) {
            focusCheckCountdown--;
            return;
        }

        uint deviceCount;
        GetRawInputDeviceList(deviceListBuffer, out deviceCount);

        if(useMouse) {
            IntPtr hMouse;
            FindRawDevice(ControllerType.Mouse, deviceListBuffer, deviceCount, out hMouse);
            RegisterMouse(hMouse);
        }

        if(useKeyboard) {
            IntPtr hKeyboard;
            FindRawDevice(ControllerType.Keyboard, deviceListBuffer, deviceCount, out hKeyboard);
            SetKeyboardTarget(hKeyboard);
        }

        focusCheckCountdown = -1;
    }

    #endregion

    #region Registration

    /// <summary>
    /// Fills the buffer with raw device entries and reports how many were written. Both a null
    /// buffer and a zero count return false with deviceCount 0.
    /// </summary>
    public static bool GetRawInputDeviceList(DeviceStateBuffer deviceListBuffer, out uint deviceCount) {
        deviceCount = 0;
        if(deviceListBuffer == null) return false;
        uint pcbSize = (uint)deviceListBuffer.MaxDevices;
        // The buffer's MaxDevices value is passed as the size argument, along with the per-entry
        // size.
        deviceCount = NativeKeyboard.GetRawInputDeviceList((IntPtr)deviceListBuffer, ref pcbSize, (uint)deviceListBuffer.ElementSize);
        return deviceCount != 0;
    }

    /// <summary>
    /// Walks deviceCount fixed-size entries and returns the handle of the first keyboard entry
    /// (values 1 and 6) or mouse entry (1 and 2). These are the same page and usage pairs
    /// RegisterKeyboard and RegisterMouseCore use. Entries with a zero handle or the message
    /// window's handle are skipped. Any other controller type returns false at the first entry, and
    /// a count of 0 returns false with a zero handle.
    /// </summary>
    private unsafe bool FindRawDevice(ControllerType controllerType, DeviceStateBuffer deviceListBuffer, uint deviceCount, out IntPtr hDevice) {
        IntPtr devicePtr = IntPtr.Zero;
        hDevice = IntPtr.Zero;
        if(deviceListBuffer == null) return false;

        for(int i = 0; i < deviceCount; i++) {
            devicePtr = deviceListBuffer.GetPointer(i * deviceListBuffer.ElementSize);
            PacketHeader* deviceListNode = (PacketHeader*)devicePtr.ToPointer();

            switch(controllerType) {
                case ControllerType.Keyboard:
                    if(deviceListNode->FirstWord != 1 || deviceListNode->SecondWord != 6 || deviceListNode->Handle == IntPtr.Zero || deviceListNode->Handle == messageWindow.Handle) {
                        break;
                    }
                    hDevice = deviceListNode->Handle;
                    return true;
                case ControllerType.Mouse:
                    if(deviceListNode->FirstWord != 1 || deviceListNode->SecondWord != 2 || deviceListNode->Handle == IntPtr.Zero || deviceListNode->Handle == messageWindow.Handle) {
                        break;
                    }
                    hDevice = deviceListNode->Handle;
                    return true;
                default:
                    return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears the registered flag and notifies the mouse source in every input mode. The native
    /// release steps run only in the None mode.
    /// </summary>
    private void UnregisterMouse() {
        if(inputMode == NoneKind.None) {
            WindowHook.SetMouseCapture(false);
            UnregisterMouseDevice();
        }
        mouseRegistered = false;
        mouseSource.ResetOnPause(false);
    }

    /// <summary>
    /// Outside the editor the target is the current foreground window. In the editor it is the
    /// found mouse device, or the last stored one. With a nonzero target, the mouse usage is
    /// registered for that target and the method returns. The plain usage removal below runs only
    /// when no target exists and the mouse was registered.
    /// </summary>
    private void UnregisterMouseDevice() {
        if(!useMouse) return;
        if(inputMode != NoneKind.None) return;

        IntPtr hTarget;
        if(isEditor) {
            uint deviceCount;
            GetRawInputDeviceList(deviceListBuffer, out deviceCount);
            IntPtr hMouse;
            if(FindRawDevice(ControllerType.Mouse, deviceListBuffer, deviceCount, out hMouse)) {
                mouseTargetHandle = hMouse;
            }
            hTarget = mouseTargetHandle;
        } else {
            hTarget = NativeKeyboard.GetForegroundWindow();
        }

        if(hTarget != IntPtr.Zero) {
            bool exception = false;
            try {
                RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.Mouse, CaptureFlags.InputSink, hTarget);
            } catch {
                exception = true;
            }
            if(exception) {
                Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        if(!mouseRegistered) return;
        bool failed = false;
        RunOnMessageThread(delegate () { // Must be done in message thread
            try {
                RawInputHub.UnregisterDevice(UsagePage.GenericDesktop, Usage.Mouse); // mouse
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// Registers the mouse usage on the message window, then points WindowHook at the given handle.
    /// The call is skipped for a zero handle or the message window itself, so the previous
    /// mouseTargetHandle stays in effect.
    /// </summary>
    private void RegisterMouse(IntPtr hDevice) {
        if(inputMode != NoneKind.None) return;
        RegisterMouseCore();
        if(hDevice == IntPtr.Zero || hDevice == messageWindow.Handle) return;
        mouseTargetHandle = hDevice;
        WindowHook.SetMouseTarget(mouseTargetHandle, true);
    }

    /// <summary>
    /// Points the hook at the watcher's last foreground value, which is only as current as the
    /// latest Update.
    /// </summary>
    private void RegisterMouseOnForeground() {
        if(inputMode != NoneKind.None) return;
        RegisterMouseCore();
        WindowHook.SetMouseTarget(foregroundWindowWatcher.value, true);
    }

    /// <summary>
    /// Makes the registration and sends ResetOnPause(true) only on the change from unregistered to
    /// registered. For example, calling it twice in a row notifies once. A failure logs, clears the
    /// flag and sends ResetOnPause(false), even if the mouse was registered before.
    /// </summary>
    private void RegisterMouseCore() {
        if(inputMode == NoneKind.None) {
            bool failed = false;
            RunOnMessageThread(delegate () { // Must be done in message thread
                try {
                    RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.Mouse, CaptureFlags.InputSink, messageWindow.Handle); // usage page 1, usage 2 (mouse)
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register mouse.", true);
                mouseRegistered = false;
                mouseSource.ResetOnPause(false);
                return;
            }
        }
        if(mouseRegistered) return;
        mouseRegistered = true;
        mouseSource.ResetOnPause(true);
    }

    /// <summary>
    /// Keyboard counterpart of RegisterMouse. It registers, then stores the handle unless it is
    /// zero or the message window, but never passes it to WindowHook.
    /// </summary>
    private void SetKeyboardTarget(IntPtr hDevice) {
        if(inputMode != NoneKind.None) return;
        RegisterKeyboard();
        if(hDevice == IntPtr.Zero || hDevice == messageWindow.Handle) return;
        keyboardTargetHandle = hDevice;
    }

    private void EnsureKeyboardRegistered() {
        if(inputMode != NoneKind.None) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Same state rules as RegisterMouseCore, applied to the keyboard usage and keyboardSource.
    /// </summary>
    private void RegisterKeyboard() {
        if(inputMode == NoneKind.None) {
            bool failed = false;
            RunOnMessageThread(delegate () { // Must be done in message thread
                try {
                    RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.Keyboard, CaptureFlags.InputSink, messageWindow.Handle); // usage page 1, usage 6 (keyboard)
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register keyboard.", true);
                keyboardRegistered = false;
                keyboardSource.ResetOnPause(false);
                return;
            }
        }
        if(keyboardRegistered) return;
        keyboardRegistered = true;
        keyboardSource.ResetOnPause(true);
    }

    /// <summary>
    /// Always clears keyboardRegistered and notifies the keyboard source. The native step runs only
    /// in the None mode.
    /// </summary>
    private void UnregisterKeyboard() {
        if(inputMode == NoneKind.None) UnregisterKeyboardDevice();
        keyboardRegistered = false;
        keyboardSource.ResetOnPause(false);
    }

    /// <summary>
    /// Keyboard counterpart of UnregisterMouseDevice, with the same choice of target: the
    /// foreground window outside the editor, the found or stored keyboard handle inside it.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if(!useKeyboard) return;
        if(inputMode != NoneKind.None) return;

        IntPtr hTarget;
        if(isEditor) {
            uint deviceCount;
            GetRawInputDeviceList(deviceListBuffer, out deviceCount);
            IntPtr hKeyboard;
            if(FindRawDevice(ControllerType.Keyboard, deviceListBuffer, deviceCount, out hKeyboard)) {
                keyboardTargetHandle = hKeyboard;
            }
            hTarget = keyboardTargetHandle;
        } else {
            hTarget = NativeKeyboard.GetForegroundWindow();
        }

        if(hTarget != IntPtr.Zero) {
            bool exception = false;
            try {
                RawInputHub.RegisterDevice(UsagePage.GenericDesktop, Usage.Keyboard, CaptureFlags.InputSink, hTarget);
            } catch {
                exception = true;
            }
            if(exception) {
                Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if(!keyboardRegistered) return;
        bool failed = false;
        RunOnMessageThread(delegate () { // Must be done in message thread
            try {
                RawInputHub.UnregisterDevice(UsagePage.GenericDesktop, Usage.Keyboard); // keyboard
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// In a mode other than None, only the mouse step runs. Otherwise the order is mouse, HID
    /// usages, then keyboard.
    /// </summary>
    private void UnregisterAll() { // unregister raw mouse, keyboard and HID devices
        if(inputMode != NoneKind.None) {
            if(useMouse) UnregisterMouse();
            return;
        }
        if(useMouse) UnregisterMouse();
        UnregisterHidDevices();
        if(useKeyboard) UnregisterKeyboard();
    }

    /// <summary>
    /// Subscribes by the same readonly flags that UnsubscribeEvents checks, so the two stay
    /// matched. The device-change handlers are added when any input kind is enabled.
    /// </summary>
    private void SubscribeEvents() {
        if(handleJoysticks) {
            RawInputHub.HidInputReceived += OnRawJoystickInput;
        }
        if(useMouse) {
            RawInputHub.MouseInputReceived += OnRawMouseInput;
        }
        if(useKeyboard) {
            RawInputHub.KeyboardInputReceived += OnRawKeyboardInput;
        }
        if(handleJoysticks || useMouse || useKeyboard) {
            RawInputHub.DeviceAdded += OnDeviceAdded;
            RawInputHub.DevicesChanged += OnDevicesChanged;
        }
    }

    private void UnsubscribeEvents() {
        if(handleJoysticks) {
            RawInputHub.HidInputReceived -= OnRawJoystickInput;
        }
        if(useMouse) {
            RawInputHub.MouseInputReceived -= OnRawMouseInput;
        }
        if(useKeyboard) {
            RawInputHub.KeyboardInputReceived -= OnRawKeyboardInput;
        }
        if(handleJoysticks || useMouse || useKeyboard) {
            RawInputHub.DeviceAdded -= OnDeviceAdded;
            RawInputHub.DevicesChanged -= OnDevicesChanged;
        }
    }

    #endregion Registration

    #region RawInput

    /// <summary>
    /// Window procedure for the hidden message window. It forwards each message to the procedure
    /// taken from WindowHook once InitializeRawInput has run and always returns zero. After
    /// disposal, messages are ignored.
    /// </summary>
    private IntPtr ProcessWindowMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(disposed) return IntPtr.Zero;

        if(windowProcedure != null) {
            windowProcedure(hWnd, msg, wParam, lParam);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Calls the action on the calling thread before returning. The nonblocking argument is not
    /// read, so callers can check their failure flags right after the call.
    /// </summary>
    private void RunOnMessageThread(Action action, bool nonblocking) {
        if(action == null) return;
        action();
    }

    /// <summary>
    /// Routes a raw HID report to the joystick created with the RawInput descriptor and the same
    /// handle. Reports from unknown handles are dropped, and exceptions are swallowed so one bad
    /// report does not reach the dispatcher.
    /// </summary>
    private void OnRawJoystickInput(RawMouseInput rawData, double timestamp) {
        try {
            IInputController device = FindJoystick(DeviceDescriptor.RawInput, rawData.DeviceHandle);
            if(device == null) return;
            device.UpdateAxis(rawData.ReportData, rawData.ReportSize, rawData.ReportCount, rawData.ReportId, timestamp);
        } catch { }
    }

    /// <summary>
    /// Outside the editor, each foreground change aims the mouse at the new window and makes sure
    /// the keyboard stays registered. The editor handles this through CheckEditorFocus.
    /// </summary>
    private void OnForegroundWindowChanged(IntPtr windowHandle) {
        if(!isEditor) {
            if(useMouse) RegisterMouseOnForeground();
            if(useKeyboard) EnsureKeyboardRegistered();
        }
    }

    /// <summary>
    /// Copies the event into the reused mouseInputEvent to avoid an allocation per event. The
    /// timestamp is passed along but not given to the mouse source.
    /// </summary>
    private void OnRawMouseInput(MouseEvent rawMouseData, double timestamp) {
        mouseInputEvent.CaptureFrom(ref rawMouseData); // Clone to persistant variable
        ForwardMouseInput(mouseInputEvent, timestamp);
    }

    /// <summary>
    /// Exceptions from the mouse source are swallowed so they do not reach the raw input
    /// dispatcher.
    /// </summary>
    private void ForwardMouseInput(JoystickInputEvent data, double timestamp) {
        try {
            mouseSource.ProcessRawEvent(data);
        } catch(Exception) {
        }
    }

    private void OnRawKeyboardInput(KeyboardEvent keyboardData, double timestamp) {
        keyboardInputEvent.CaptureFrom(ref keyboardData); // Clone to persistant variable
        ForwardKeyboardInput(keyboardInputEvent, timestamp);
    }

    /// <summary>
    /// Exceptions from the keyboard source are swallowed for the same reason as for the mouse.
    /// </summary>
    private void ForwardKeyboardInput(KeyboardInputEvent data, double timestamp) {
        try {
            keyboardSource.ProcessRawEvent(data);
        } catch { }
    }

    /// <summary>
    /// Both device notifications only set the flag. The joystick list is rebuilt elsewhere, through
    /// TryRefreshJoysticks and ClearDeviceCache.
    /// </summary>
    private void OnDeviceAdded(IntPtr deviceHandle) {
        deviceChanged = true;
    }

    private void OnDevicesChanged() {
        deviceChanged = true;
    }

    #endregion RawInput

    #region Misc

    // Must be done in message thread
    private void CreateMessageWindow(HiddenMessageWindow.WindowProc callback) {
        // A null window or any exception while creating it becomes one exception. It ends
        // construction, and the constructor then disposes the object.
        bool failed = false;
        RunOnMessageThread(delegate () {
            try {
                messageWindow = CreateWindowInstance(callback);
                if(messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true);
        if(failed) {
            throw new Exception("Error creating message window.");
        }
    }

    // Must be done in message thread
    private static HiddenMessageWindow CreateWindowInstance(HiddenMessageWindow.WindowProc callback) {
        const string Name = "RewiredMesssageWindow";
        HiddenMessageWindow self = new HiddenMessageWindow(Name, true, callback);
        // A zero handle means the window was not created, so the object is disposed and null is
        // returned.
        if(self.Handle == IntPtr.Zero) {
            self.Dispose();
            return null;
        }
        return self;
    }

    // Must be done in message thread
    private void InitializeRawInput() {
        // Setup order: hook, HID usages, the device list buffer, then mouse and keyboard. The
        // editor postpones mouse and keyboard to the focus countdown, while a player build
        // registers them on the foreground window at once. The window procedure is fetched last,
        // and ProcessWindowMessage forwards nothing until it is set.
        if(inputMode != NoneKind.None) return;
        WindowHook.Initialize();
        if(handleJoysticks) RegisterHidDevices();
        if(useMouse || useKeyboard) {
            deviceListBuffer = new DeviceStateBuffer(PacketHeader.HeaderSize, 100);
            if(isEditor) {
                // A value of 1 delays the editor registration by one Update, as traced in Update.
                focusCheckCountdown = 1;
            } else {
                if(useMouse) RegisterMouseOnForeground();
                if(useKeyboard) EnsureKeyboardRegistered();
            }
        }
        windowProcedure = WindowHook.GetWindowProcedure();
    }

    /// <summary>
    /// Full-screen switches renew both registrations, with the mouse aimed again at the foreground
    /// window.
    /// </summary>
    private void OnFullScreenChanged(bool value) {
        if(useMouse) RegisterMouseOnForeground();
        if(useKeyboard) RegisterKeyboard();
    }

    private void OnFullScreenModeChanged(UnityEngine.FullScreenMode value) {
        if(useMouse) RefreshMouseRegistration();
    }

    #endregion Misc

    #region IDisposable Implementation

    /// <summary>
    /// Runs the managed cleanup and stops the finalizer from running it a second time.
    /// </summary>
    public void Dispose() {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// From the finalizer, disposing is false, so joysticks are not reset or disposed.
    /// Registrations, the window and the sources are still released.
    /// </summary>
    ~WindowsInputSource() {
        Dispose2(false);
    }

    /// <summary>
    /// Releases in order: event subscriptions, then, under syncRoot, joysticks, registrations, the
    /// message window, the mouse and keyboard sources and the hook, and finally the device list
    /// buffer. Registrations are removed while the message window still exists. The disposed flag
    /// is set last and makes later calls return at once.
    /// </summary>
    protected virtual void Dispose2(bool disposing) {
        if(disposed) return; // already disposed, prevent double disposal
        UnsubscribeEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= OnFullScreenModeChanged;
        lock(syncRoot) {
            if(disposing && joysticks != null) {
                for(int i = 0; i < joysticks.Count; i++) {
                    if(joysticks[i] == null) continue;
                    joysticks[i].Reset();
                    joysticks[i].Dispose();
                }
            }
            UnregisterAll(); // try to unregister from mouse and keyboard before disposing them
            if(messageWindow != null) {
                messageWindow.Dispose();
                messageWindow = null;
            }
            if(useMouse && mouseSource != null) mouseSource.Dispose();
            if(useKeyboard && keyboardSource != null) keyboardSource.Dispose();
            WindowHook.Release();
        }
        if(deviceListBuffer != null) deviceListBuffer.Dispose();
        disposed = true;
    }

    #endregion IDisposable Implementation

    internal partial class HidDevice : IDisposable, IHidDevice {

        /// <summary>
        /// Nested HID wrapper. It can be built from a raw input handle, in which case it queries
        /// through that handle and returns empty strings and no feature data, or it can be opened
        /// by device path.
        /// </summary>
        private IntPtr rawInputDeviceHandle;
        private IntPtr handle;
        private HidCapabilities capabilities;
        private readonly string description;
        private readonly string devicePath;
        private readonly string fileName;
        private readonly string instanceId;
        private readonly HidIdentity identity;
        private readonly string manufacturer;
        private readonly int hubId;
        private readonly int portId;
        private readonly bool isBluetooth;
        private readonly string bluetoothDeviceName;
        private readonly bool isRawInputDevice;
        private readonly HidCapabilities reportCapabilities;
        private readonly HidButtonCaps[] buttonCaps;
        private readonly CapabilityProfile[] valueCaps;
        private ToggleState readMode;
        private ToggleState writeMode;
        private bool isOpen;

        /// <summary>
        /// Uses the path as both the device path and the instance ID, with empty description and
        /// names, hub and port 0, and not Bluetooth.
        /// </summary>
        public static HidDevice CreateFromPath(IntPtr rawInputDeviceHandle, string devicePath) {
            return new HidDevice(rawInputDeviceHandle, devicePath, devicePath, "", "", 0, 0, false, "");
        }

        /// <summary>
        /// Because IsOpen starts false, construction always takes the raw input path: it marks the
        /// device as a raw input device and queries capabilities, identity and button and value
        /// caps through the raw handle. Any query failure is rethrown with the path and handle in
        /// the message. The finally always calls Close, and errors from Close are ignored.
        /// </summary>
        public HidDevice(IntPtr rawInputDeviceHandle, string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName) {
            this.rawInputDeviceHandle = rawInputDeviceHandle;
            try {
                try {
                    this.devicePath = devicePath;
                    fileName = PathUtility.GetFileName(devicePath);
                    this.instanceId = instanceId;
                    this.description = StringTools.SanitizeDeviceString(description);
                    this.manufacturer = StringTools.SanitizeDeviceString(manufacturer);
                    this.hubId = hubId;
                    this.portId = portId;
                    isBluetooth = isBluetoothDevice;
                    this.bluetoothDeviceName = StringTools.SanitizeDeviceString(bluetoothDeviceName);
                    if(!IsOpen) {
                        isRawInputDevice = true;
                        handle = rawInputDeviceHandle;
                        IsOpen = true;
                    }
                    IntPtr hDevice = handle;
                    capabilities = HidApi.OpenHidDevice(hDevice);
                    identity = HidApi.GetIdentity(hDevice);
                    reportCapabilities = HidApi.OpenHidDevice(hDevice);
                    buttonCaps = HidApi.GetButtonCaps(hDevice, 0, reportCapabilities.NumberInputButtonCaps);
                    valueCaps = HidApi.GetValueCaps(hDevice, 0, reportCapabilities.NumberInputValueCaps);
                } catch(Exception ex) {
                    throw new Exception(string.Format("Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}", devicePath, handle, ex.Message, ex.StackTrace), ex);
                }
            } finally {
                try {
                    Close();
                } catch { }
            }
        }

        public IntPtr Handle {
            get { return handle; }
        }

        public bool IsOpen {
            get { return isOpen; }
            private set { isOpen = value; }
        }

        public HidCapabilities Capabilities {
            get { return capabilities; }
        }

        public HidIdentity Identity {
            get { return identity; }
        }

        public string DevicePath {
            get { return devicePath; }
        }

        public void Open() {
            Open(ToggleState.Off, ToggleState.Off, DeviceAccess.Read);
        }

        /// <summary>
        /// Raw input devices are only marked open and never get a file handle. Otherwise the device
        /// is opened by path, and a returned handle of -1 leaves IsOpen false without throwing.
        /// </summary>
        public void Open(ToggleState readMode, ToggleState writeMode, DeviceAccess access) {
            if(isRawInputDevice) {
                IsOpen = true;
                return;
            }
            this.readMode = readMode;
            this.writeMode = writeMode;
            try {
                handle = HidApi.OpenDevice(devicePath, readMode, 0x80000000u, access);
            } catch(Exception ex) {
                IsOpen = false;
                throw new Exception("Error opening HID device.", ex);
            }
            IsOpen = handle.ToInt32() != -1;
        }

        /// <summary>
        /// Raw input devices only clear the flag, because their handle is the raw input handle and
        /// is not closed here. Path-opened devices close a nonzero handle and reset it to zero.
        /// </summary>
        public void Close() {
            if(isRawInputDevice) {
                IsOpen = false;
                return;
            }
            if(!IsOpen) return;
            if(handle != IntPtr.Zero) {
                HidApi.CloseHandle(handle);
            }
            IsOpen = false;
            handle = IntPtr.Zero;
        }

        /// <summary>
        /// Reads one feature report. The buffer is FeatureReportByteLength bytes long with the
        /// report ID in byte 0. If the device is not open, a handle is opened for this call only
        /// and closed in the finally. For example, a length of 64 gives a 64-byte buffer, and on
        /// success up to 64 bytes are copied into data. Raw input devices return false with null
        /// data, and devices without feature reports return false with an empty array.
        /// </summary>
        public bool TryGetFeatureData(out byte[] data, byte reportId = 0) {
            if(isRawInputDevice) {
                data = null;
                return false;
            }
            if(reportCapabilities.FeatureReportByteLength <= 0) {
                data = new byte[0];
                return false;
            }

            data = new byte[(int)reportCapabilities.FeatureReportByteLength];
            byte[] buffer = CreateFeatureReportBuffer();
            buffer[0] = reportId;
            IntPtr hDevice = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if(IsOpen) {
                        hDevice = Handle;
                    } else {
                        hDevice = HidApi.OpenDevice(devicePath, 0u);
                        if(hDevice.ToInt32() == -1) return false;
                    }
                    success = Devices.GetFeature(hDevice, buffer, buffer.Length);
                    if(success) {
                        Array.Copy(buffer, 0, data, 0, Math.Min(data.Length, (int)reportCapabilities.FeatureReportByteLength));
                    }
                } catch(Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", devicePath), ex);
                }
            } finally {
                // The temporary handle is closed only if this call opened it, that is, when the
                // device was not already open.
                if(!IsOpen && hDevice.ToInt32() != -1) {
                    HidApi.CloseHandle(hDevice);
                }
            }
            return success;
        }

        /// <summary>
        /// Returns an empty string for raw input devices, for a failed read and for any exception.
        /// Otherwise it decodes the bytes as a null-terminated Unicode string and passes it through
        /// SanitizeDeviceString.
        /// </summary>
        public string ReadProductString() {
            if(isRawInputDevice) return string.Empty;
            try {
                byte[] data;
                if(!ReadProductString(out data)) return string.Empty;
                return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
            } catch(Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike ReadProductString, exceptions are not caught here, and the result of the byte
        /// read is not checked before decoding.
        /// </summary>
        public string ReadManufacturerString() {
            if(isRawInputDevice) return string.Empty;
            byte[] data;
            ReadManufacturerString(out data);
            return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Same temporary open-and-close handling as TryGetFeatureData: the existing handle is used
        /// when open, and a temporary handle is opened and closed otherwise. An open failure
        /// returns false with null data.
        /// </summary>
        public bool ReadManufacturerString(out byte[] data) {
            if(isRawInputDevice) {
                data = null;
                return false;
            }
            IntPtr hDevice = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if(IsOpen) {
                        hDevice = Handle;
                    } else {
                        hDevice = HidApi.OpenDevice(devicePath, 0u);
                        if(hDevice.ToInt32() == -1) {
                            data = null;
                            return false;
                        }
                    }
                    success = HidApi.ReadManufacturerString(hDevice, out data);
                } catch(Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", devicePath), ex);
                }
            } finally {
                if(!IsOpen && hDevice.ToInt32() != -1) {
                    HidApi.CloseHandle(hDevice);
                }
            }
            return success;
        }

        public HidButtonCaps[] ButtonCaps {
            get { return buttonCaps; }
        }

        public CapabilityProfile[] ValueCaps {
            get { return valueCaps; }
        }

        public string InstanceId {
            get { return instanceId; }
        }

        public int HubId {
            get { return hubId; }
        }

        public int PortId {
            get { return portId; }
        }

        public bool IsBluetooth {
            get { return isBluetooth; }
        }

        public string BluetoothDeviceName {
            get { return bluetoothDeviceName; }
        }

        public bool IsPlaceholder {
            get { return false; }
        }

        public void Dispose() {
        }

        public bool SendOutputReport(OutputReport report) {
            return false;
        }

        /// <summary>
        /// CreateBuffer adds one to its argument, so the result is exactly FeatureReportByteLength
        /// bytes. For example, a length of 64 gives 64 bytes.
        /// </summary>
        private byte[] CreateFeatureReportBuffer() {
            return CreateBuffer(Capabilities.FeatureReportByteLength - 1);
        }

        private static byte[] CreateBuffer(int length) {
            byte[] buffer = null;
            // Resizing a null array allocates a new zero-filled array of length + 1, so
            // CreateBuffer(63) returns 64 bytes.
            Array.Resize(ref buffer, length + 1);
            return buffer;
        }
    }
}
