/*
 * Exposes DirectInput joysticks to the Rewired input manager by scanning attached devices,
 * wrapping each in a JoystickDevice and serving per-device input data on request. Initialize
 * creates the id assigner and a check timer, then builds the first device list; each Update then
 * runs PollDeviceChanges, UpdateDeviceTracking and UpdateDevices in that order. PollDeviceChanges
 * uses the timer and two deferred values to decide when a rescan is due, setting pendingUpdate.
 * The devices list is shared state: reads and writes go through syncLock, since data requests and
 * device scans may touch it while the other is in progress.
 */
using System;
using System.Collections.Generic;
using SystemGuid = System.Guid;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.HID;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class BufferedPlatformInput : Rewired.PlatformInputManager, IToggleable {

    private const ManagerFlags DefaultPollingMode = ManagerFlags.Default;
    private const PollingMode DefaultManagerFlags = PollingMode.Default;

    private IntPtr windowHandle;
    private DirectInput directInput;
    private List<JoystickDevice> devices;
    private int deviceCount2;
    private DeviceIdAssigner cache;
    private bool pendingUpdate;
    private bool isPolling;
    private UpdateLoopSetting updateLoopSetting;
    private Action<int, Rewired.ControllerDataUpdater> inputDataUpdateDelegate;
    private Rewired.PlatformInputManager primaryManager;
    private TimerRealTime pollTimer;
    /// <summary>
    /// Deferred check built in the constructor around CheckDeviceCountChanged; a true result after
    /// it completes sets pendingUpdate.
    /// </summary>
    private DeferredValue<bool> dirtyFlag;
    private int pendingAddCount;
    private int pendingRemoveCount;
    /// <summary>
    /// Deferred producer of the controller list via FetchDeviceList; PollDeviceChanges waits while
    /// it is running before re-arming the timer.
    /// </summary>
    private DeferredValue<List<ControllerRecord>> deferredDeviceList;
    private DeviceTracker deviceTracker;
    private readonly object syncLock = new object();
    private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getJoystickMap;
    private Func<int> getNewJoystickId;

    /// <summary>
    /// Writes the same flag that the constructor seeds from useXInput and that BuildDeviceList
    /// reads to decide whether XInput-matched devices are skipped.
    /// </summary>
    public bool IsEnabled {
        set {
            isPolling = value;
        }
    }

    public BufferedPlatformInput(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        // Any failure during setup calls OnDestroy before rethrowing, so deferred values and
        // devices created so far are released; OnDestroy null-checks each field because some may
        // not be assigned yet.
        try {
            // Copy values to fields
            this.updateLoopSetting = updateLoopSetting;
            this.isPolling = useXInput;
            this.windowHandle = windowHandle;
            this.getJoystickMap = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;

            // Save a reference to this object
            this.primaryManager = this;

            // Create the DirectInput object
            this.directInput = new DirectInput();

            // Create cached delegates
            this.inputDataUpdateDelegate = this.UpdateControllerData;

            // Create the device tracker
            this.deviceTracker = new DeviceTracker();

            // Create deferred values
            this.dirtyFlag = new DeferredValue<bool>(true, this.CheckDeviceCountChanged);
            this.deferredDeviceList = new DeferredValue<List<ControllerRecord>>(true, this.FetchDeviceList);

            this.InitializeState();
        } catch(Exception ex) {
            this.OnDestroy();
            throw ex;
        }
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override int deviceCount {
        get {
            // Backing count used as the upper bound when UpdateControllerData scans the devices
            // list.
            return this.deviceCount2;
        }
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override Rewired.PlatformInputManager primaryInputManager {
        get { return this.primaryManager; }
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override Rewired.Interfaces.IInputSource inputSource {
        get {
            // A new wrapper around the shared DirectInput object is built on each access.
            return new Rewired.InputSourceWrapper<DirectInput>(this.directInput);
        }
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override Rewired.InputSource inputSourceType {
        get {
            return Rewired.InputSource.DirectInput;
        }
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void Initialize() {
        // Must run before any rescan, and the timer is started before InitializeDevices so the
        // periodic device check begins right away.
        this.cache = new DeviceIdAssigner();

        this.pollTimer = new TimerRealTime(1.0f);
        this.pollTimer.Start(); // start the device check timer
        this.InitializeDevices();
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // Change detection runs first so tracking and per-device updates in the same frame act on
        // any new pendingUpdate state.
        this.PollDeviceChanges();
        this.UpdateDeviceTracking();
        this.UpdateDevices();
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void OnDestroy() {
        // Deferred values drop their references first, then each device is resumed and disposed
        // under the lock so no data request reads a device mid-disposal.
        if(this.deferredDeviceList != null) this.deferredDeviceList.ReleaseReferences();
        if(this.dirtyFlag != null) this.dirtyFlag.ReleaseReferences();

        if(this.devices != null) {
            lock(this.syncLock) {
                for(int i = 0; i < this.devices.Count; i++) {
                    if(this.devices[i] == null) continue;
                    this.devices[i].ResumeDevice();
                    this.devices[i].Dispose3();
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return this.inputDataUpdateDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        // Linear search over the first deviceCount2 entries; the first device whose inputManagerId
        // matches fills the data and the method returns. For ids 3, 5, 7 and a request for 5, the
        // second entry is used; a request for 9 finds nothing and falls through to the error log.
        lock(this.syncLock) {
            for(int i = 0; i < this.deviceCount2; i++) {
                if(this.devices[i].inputManagerId != inputManagerId) continue;
                this.devices[i].FillData(data);
                return;
            }
        }
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void SystemDeviceConnected() {
        // Marks a rescan as pending and restarts the check timer before raising the connected
        // event to subscribers.
        this.pendingUpdate = true;
        this.pollTimer.Start();
        if(this._SystemDeviceConnectedEvent != null) this._SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void SystemDeviceDisconnected() {
        // Same sequence as a connection: flag a rescan, restart the timer, then raise the
        // disconnected event.
        this.pendingUpdate = true;
        this.pollTimer.Start();
        if(this._SystemDeviceDisconnectedEvent != null) this._SystemDeviceDisconnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [Rewired.CustomObfuscation(rename = false)] // prevent rename by obfuscator
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    #region Events

    /// <summary>
    /// Two phases: while the dirty check is idle, wait for the timer to elapse and then start the
    /// check; while it runs, wait until it completes, the timer has stopped and the device list
    /// fetch is idle, then record its result and restart the timer.
    /// </summary>
    private void PollDeviceChanges() {
        if(this.dirtyFlag.IsRunning) {
            if(!this.dirtyFlag.CheckComplete()) return;
            // Completion alone is not enough; a running timer or a running list fetch defers
            // handling to a later frame.
            if(this.pollTimer.running) return;
            if(this.deferredDeviceList.IsRunning) return;

            if(this.dirtyFlag.Value) {
                this.pendingUpdate = true;
            }

            // Start the timer again
            this.pollTimer.Start();
        } else {
            // Start the timer if it has stopped
            if(!this.pollTimer.running) {
                // A stopped timer is restarted and this frame does no check, so the earliest check
                // is one timer interval later.
                this.pollTimer.Start();
                return;
            }
            // Return if timer has not elapsed
            if(!this.pollTimer.Update()) return;
            // Starts the deferred CheckDeviceCountChanged; its result is read on a later call once
            // CheckComplete returns true.
            this.dirtyFlag.Run();
        }
    }

    #endregion

    #region Platform-Specific

    /// <summary>
    /// Builds a fresh list of controller records from the current DirectInput devices, reusing the
    /// open device handle of any device already known. Each device is processed in its own try
    /// block, so one failing device is dropped without stopping the scan.
    /// </summary>
    private List<ControllerRecord> BuildDeviceList() {
        var joysticks = new List<ControllerRecord>();

        // Get the attached devices
        IList<IDirectInputDevice> hids = this.FetchDirectInputDevices();
        int hidCount = hids.Count;

            for(int i = 0; i < hidCount; i++) {
                if(hids[i] == null) continue;
                try {
                    IDirectInputDevice hid = hids[i];
                    SystemGuid instanceGuid = hid.InstanceGuid;
                    var joystick = new DeviceInput(this.directInput, instanceGuid);
                    DeviceInfo info = joystick.DeviceInformation;

                    // Check if this device is handled through XInput
                    bool isXInput = false;
                    if(this.isPolling) {
                        // Only checked when the flag is set; a device matched as XInput is left
                        // out of the list entirely.
                        isXInput = DeviceMatcher.IsXInputDevice(info.InterfacePath, StringTools.SanitizeDeviceString(hid.ProductName), String.Empty, hid.ProductGuid);
                        if(isXInput) continue;
                    }

                    // Get a unique hash from the interface path
                    SystemGuid productGuidHash = !String.IsNullOrEmpty(info.InterfacePath) ? MiscTools.CreateGuidHashSHA256(info.InterfacePath) : hid.InstanceGuid;

                    // Check if the device is already known
                    bool existing = false;

                    // The lock is held only for the lookup; a match swaps in the existing device's
                    // report sink so the already acquired handle is reused instead of the newly
                    // created one.
                    lock(this.syncLock) {
                        if(this.devices != null) {
                            for(int j = 0; j < this.devices.Count; j++) {
                                if(this.devices[j] == null) continue;
                                if(this.devices[j].instanceGuidValue != productGuidHash) continue;
                                joystick = this.devices[j].ButtonReader.ReportSink;
                                existing = true;
                                break;
                            }
                        }
                    }

                    // A new wrapper is built for every device, existing or not; only the
                    // underlying joystick handle is shared.
                    var hidDeviceInfo = new JoystickDevice(new ButtonReportPump(joystick, this.updateLoopSetting), this.getJoystickMap);
                    hidDeviceInfo.hardwareDescriptor = hid;
                    hidDeviceInfo.InstanceName = hid.InstanceName;

                    // set device info
                    hidDeviceInfo.instanceGuidValue = productGuidHash;
                    hidDeviceInfo.ProductName = StringTools.SanitizeDeviceString(hid.ProductName);
                    hidDeviceInfo.PidVidGuid = hid.ProductGuid;
                    hidDeviceInfo.DeviceKind = (DeviceKind)hid.DeviceType;
                    DeviceLimits capabilities = joystick.Capabilities;
                    hidDeviceInfo.ProductId = info.ProductId;
                    hidDeviceInfo.IsXInput = isXInput;
                    try {
                        // Reading the joystick id can throw; such devices get hardware index 0
                        // instead of being dropped.
                        hidDeviceInfo.HardwareIndex = info.JoystickId;
                    }
                    catch (Exception) {
                        hidDeviceInfo.HardwareIndex = 0;
                    }
                    hidDeviceInfo.HardwareAxisCount = capabilities.AxeCount;
                    hidDeviceInfo.ButtonStateLimit = capabilities.ButtonCount;
                    hidDeviceInfo.HardwareHatCount = capabilities.PovCount;
                    // The definition tag is written straight into the wrapper through the out
                    // parameter.
                    this.ApplyDeviceInfo(hidDeviceInfo, info, out hidDeviceInfo.DefinitionTag);

                    try {
                        string deviceProductName;
                        try {
                            deviceProductName = info.ProductName;
                        }
                        catch {
                            deviceProductName = hidDeviceInfo.ProductName;
                        }

                        // Check if it's a special HID imitating a different device and requires relative to absolute axis conversion
                        int min, max, deadzone;
                        // Relative-to-absolute conversion is enabled only when the device needs it
                        // and its axis ranges are found; the timeout is then fetched and passed
                        // with min, max and deadzone. Errors here are swallowed so the device is
                        // still added without conversion.
                        if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)info.VendorId, (ushort)info.ProductId, deviceProductName) &&
                           SpecialDevices.GetRelativeAxisRanges((ushort)info.VendorId, (ushort)info.ProductId, deviceProductName, out min, out max, out deadzone)) {
                            float timeout = SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)info.VendorId, (ushort)info.ProductId, deviceProductName);
                            hidDeviceInfo.ButtonReader.BeginAxisEvent(min, max, deadzone, timeout);
                        }
                    }
                    catch (Exception) { }

                    // Set up newly found devices
                    if(!existing) {
                        IList<HidAxisInfo> objects = joystick.GetObjects();
                        if(objects != null) {
                            for(int j = 0; j < objects.Count; j++) {
                                // For each object whose flags include Value3, the range on the
                                // device information is set to -65535 through 65535.
                                if((objects[j].ObjectId.Flags & ModeFlags.Value3) == 0) continue;
                                joystick.DeviceInformation.Range = new AxisRange(-65535, 65535);
                            }
                        }
                        joystick.DeviceInformation.Status = ConnectionStatus.Connected;
                        // Background plus non-exclusive access lets input be read when the window
                        // is not focused and without blocking other applications from the device.
                        joystick.SetCooperativeLevel(this.windowHandle, DeviceOptions.Background | DeviceOptions.NonExclusive);
                        joystick.Acquire();
                    }

                    // Add device to the joystick list
                    joysticks.Add(new ControllerRecord(hidDeviceInfo, hid));
                }
                catch (Exception) {
                    // Skip devices that fail during detection
                    continue;
                }
            }

        return joysticks;
    }

    private void InitializeDevices() {
        // Builds the list synchronously and hands it to RefreshControllers, so devices present at
        // start are available right after Initialize returns.
        this.RefreshControllers(this.BuildDeviceList());
    }

    #endregion
}
