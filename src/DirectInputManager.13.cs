/*
 * Keeps track of DirectInput joysticks: it finds attached devices, opens them, and hands their
 * input data to callers by manager id. The constructor stores settings and callbacks, creates the
 * DirectInput object and two deferred values (one for the change check, one for the device list),
 * and builds the first device list. Initialize must run next, because it creates the state store
 * and the one-second refresh timer that Update and the connect and disconnect handlers use. After
 * that, each Update advances a cycle: when the timer elapses a change check starts, and a positive
 * result sets needsRefresh. The joysticks list is read and changed only under syncLock.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager {

    #region Internal Variables

    private IntPtr windowHandle; // the application's window handle
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
    /// <summary>
    /// Read under syncLock. UpdateControllerData searches only its first joystickCount entries.
    /// </summary>
    private List<JoystickDevice> joysticks;
    private int joystickCount;
    private ControllerMappingStore inputState;
    /// <summary>
    /// Set by system connect and disconnect messages, and by UpdateTimers when a finished change
    /// check returns true.
    /// </summary>
    private bool needsRefresh;
    /// <summary>
    /// Set from useXInput or UseXInput. When true, ScanDevices leaves out every device that
    /// XInputDetector reports as XInput.
    /// </summary>
    private bool skipDisconnected;
    private Config.UpdateLoopSetting updateLoopSetting;

    private Action<int, ControllerDataUpdater> updateDelegate;
    private Rewired.PlatformInputManager primaryManager;
    /// <summary>
    /// Created in Initialize, so Update and the System* handlers need Initialize to have run first.
    /// </summary>
    private TimerRealTime refreshTimer;
    private DeferredValue<bool> pendingChanges;
    private int newCount;
    private int deviceCount2;
    /// <summary>
    /// UpdateTimers will not start a new refresh cycle while this list is still being built.
    /// </summary>
    private DeferredValue<List<DeviceEnumerator>> deviceListCache;
    private DeviceChangeDetector deviceChangeDetector;

    // Locks
    private readonly object syncLock = new object();

    // Method delegates
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> createJoystickMap;
    private Func<int> newJoystickIdProvider;

    #endregion

    #region Constructors

    /// <summary>
    /// If any step throws, OnDestroy disposes whatever has been created so far before the exception
    /// is rethrown. OnDestroy null-checks each field, so a partly built object is handled.
    /// </summary>
    public DirectInputManager(Config.UpdateLoopSetting updateLoopSetting, bool useXInput,
        IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager,
        Func<int> getNewJoystickId) {
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.skipDisconnected = useXInput;
            this.windowHandle = windowHandle;
            this.createJoystickMap = getHardwareJoystickMap_InputManager;
            this.newJoystickIdProvider = getNewJoystickId;
            primaryManager = this;

            directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
            updateDelegate = UpdateControllerData;
            deviceChangeDetector = new DeviceChangeDetector();

            pendingChanges = new DeferredValue<bool>(true, HasDeviceChanged);
            deviceListCache = new DeferredValue<List<DeviceEnumerator>>(true, GetJoystickSources);

            InitializeDeviceList();
        } catch(Exception e) {
            OnDestroy();
            throw e;
        }
    }

    #endregion

    #region Public Properties

    public bool UseXInput {
        // Changes only which devices later scans skip. Devices already listed are not affected.
        set { skipDisconnected = value; }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount { get { return joystickCount; } }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.PlatformInputManager primaryInputManager { get { return primaryManager; } }

    [Rewired.CustomObfuscation(rename = false)]
    public override IInputSource inputSource { get { return new InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput); } }
    [Rewired.CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

    #endregion

    #region Public Methods

    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize() {
        inputState = new ControllerMappingStore();
        // The timer is started here, so the first change check runs about one second after
        // Initialize.
        refreshTimer = new TimerRealTime(1d); // detection interval
        refreshTimer.Start();
        Setup();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {
        // The timers run first, so a change check that finished this frame can set needsRefresh
        // before the reconnect handlers run.
        UpdateTimers();
        Handle_ControllerReconnect();
        Handle_JustAttachedJoystickFromReconnectException();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        if(deviceListCache != null) deviceListCache.Dispose();
        if(pendingChanges != null) pendingChanges.Dispose();
        // Each joystick's source is stopped before the joystick is disposed. Null slots are
        // skipped.
        if(joysticks != null) {
            lock(syncLock) {
                for(int i = 0; i < joysticks.Count; i++) {
                    if(joysticks[i] == null) continue;
                    joysticks[i].StopSource();
                    joysticks[i].Dispose4();
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        // Cached in the constructor, so every call returns the same delegate instance.
        return updateDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        lock(syncLock) {
            // Linear search. The first joystick with a matching id fills the data and the method
            // returns. The error is logged only when no entry matches, after the lock has been
            // released.
            for(int i = 0; i < joystickCount; i++) {
                if(joysticks[i].inputManagerId != inputManagerId) continue;
                joysticks[i].FillData(data);
                return;
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    // Called when device connected message is received
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        needsRefresh = true;
        // Restarting the timer pushes the next periodic change check back by a full interval.
        refreshTimer.Start();

        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    // Called when device disconnected message is received
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        needsRefresh = true;
        refreshTimer.Start();

        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {}

    [Rewired.CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Runs as a small state machine. While a change check is in progress, nothing more happens
    /// until it completes. After it completes, needsRefresh is set only if the check found changes
    /// and neither the timer nor the device-list build is running, and then the timer restarts. For
    /// example, the timer elapses, the check starts, and a later frame's TryComplete succeeds with
    /// value true: needsRefresh becomes true and a new one-second wait begins.
    /// </summary>
    private void UpdateTimers() {
        if(pendingChanges.isBusy) {
            if(!pendingChanges.TryComplete()) return;
            if(refreshTimer.running) return;
            if(deviceListCache.isBusy) return;
            if(pendingChanges.value) needsRefresh = true;
            refreshTimer.Start();
            return;
        }

        if(!refreshTimer.running) {
            refreshTimer.Start();
            return;
        }
        // The change check starts only when the timer reports that it has elapsed.
        if(refreshTimer.Update()) pendingChanges.Start();
    }

    /// <summary>
    /// Builds one DeviceEnumerator for each usable attached device. A device that throws anywhere
    /// in this process is silently dropped.
    /// </summary>
    private List<DeviceEnumerator> ScanDevices() {
        var list = new List<DeviceEnumerator>();

        IList<HardwareJoystickInfo> devices = GetAttachedDevices();
        int count = devices.Count;
        for(int i = 0; i < count; i++) {
            if(devices[i] == null) continue;

            JoystickInputSource newSource = null;
            try {
                // Get device info
                HardwareJoystickInfo deviceInstance = devices[i];
                Guid instanceGuid = deviceInstance.InstanceGuid;
                // A fresh source is opened for every device, including ones already known. If it
                // is not kept, the finally block disposes it.
                newSource = new JoystickInputSource(directInput, instanceGuid);
                JoystickInputSource source = newSource;
                DeviceDescriptor descriptor = source.Descriptor;
                bool isXInput = false;

                if(skipDisconnected) { // XInput devices are handled elsewhere
                    isXInput = XInputDetector.IsXInputDevice(descriptor.DevicePath, StringTools.SanitizeDeviceString(deviceInstance.ProductName), string.Empty, deviceInstance.HashSeed);
                    // This continue still runs the finally block, which disposes the source opened
                    // for the skipped device.
                    if(isXInput) continue;
                }

                // Hashing the device path gives the same path the same id on every scan. Devices
                // without a path fall back to their instance Guid.
                Guid guid = !string.IsNullOrEmpty(descriptor.DevicePath) ? MiscTools.CreateGuidHashSHA256(descriptor.DevicePath) : deviceInstance.InstanceGuid;
                bool foundExisting = false;

                // A known device keeps its existing, already acquired source, so its state carries
                // over. The new source is then disposed in the finally block.
                lock(syncLock) {
                    // Reuse the source of an existing controller
                    if(joysticks != null) {
                        for(int j = 0; j < joysticks.Count; j++) {
                            if(joysticks[j] == null) continue;
                            if(joysticks[j].deviceInstanceGuid != guid) continue;
                            source = joysticks[j].State.Source;
                            foundExisting = true;
                            break;
                        }
                    }
                }

                var joystick = new JoystickDevice(new ButtonStateCache(source, updateLoopSetting), createJoystickMap);
                joystick.hardwareInfo = deviceInstance;
                joystick.instanceName = deviceInstance.InstanceName;
                joystick.deviceInstanceGuid = guid;
                joystick.fallbackName = StringTools.SanitizeDeviceString(deviceInstance.ProductName);
                joystick.hashSeed = deviceInstance.HashSeed;
                joystick.hardwareKind = (HardwareCode)deviceInstance.DeviceType;
                DeviceCapabilities caps = source.Capabilities;
                joystick.hardwareIndex = descriptor.ProductId;
                joystick.isVirtual = isXInput;

                try {
                    // If reading the priority throws, the joystick gets a sort priority of 0.
                    joystick.SortPriority = descriptor.Priority;
                } catch(Exception) {
                    joystick.SortPriority = 0;
                }

                joystick.hardwareAxisCount = caps.AxisCount;
                joystick.ButtonCount = caps.ButtonCount;
                joystick.HatCount = caps.PovCount;
                MatchDefinition(joystick, descriptor, out joystick.definitionMatchTag);

                // Convert relative to absolute axis values, if necessary
                try {
                    string productName;
                    try {
                        // If reading the product name throws, the sanitized product name from the
                        // device instance is used instead.
                        productName = descriptor.ProductName;
                    } catch {
                        productName = joystick.fallbackName;
                    }
                    if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)descriptor.VendorId, (ushort)descriptor.ProductId, productName)) {
                        int rangeMin, rangeMax, rangeTolerance;
                        if(SpecialDevices.GetRelativeAxisRanges((ushort)descriptor.VendorId, (ushort)descriptor.ProductId, productName, out rangeMin, out rangeMax, out rangeTolerance)) {
                            joystick.State.QueueEvent(rangeMin, rangeMax, rangeTolerance, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)descriptor.VendorId, (ushort)descriptor.ProductId, productName));
                        }
                    }
                } catch(Exception) { }

                // Only newly opened sources are configured and acquired. Reused sources were
                // already opened during an earlier scan.
                if(!foundExisting) {
                    // Configure the axis ranges
                    IList<DeviceObject> objects = source.GetObjects();
                    if(objects != null) {
                        for(int j = 0; j < objects.Count; j++) {
                            if((objects[j].ObjectId.Flags & ObjectTypeFlags.Axis) == 0) continue;
                            // The range -65535..65535 is assigned once for each axis object found.
                            // When there are no axis objects it is never set.
                            source.Descriptor.Range = new InputValueRange(-65535, 65535);
                        }
                    }

                    // Open the device
                    source.Descriptor.AxisMode = DeviceAxisMode.Absolute;
                    // Foreground, non-exclusive access shares the device with other applications.
                    source.SetCooperativeLevel(windowHandle, CooperationFlags.Foreground | CooperationFlags.NonExclusive);
                    source.Acquire();
                }

                list.Add(new DeviceEnumerator(joystick, deviceInstance));
                // Clearing the local variable keeps the finally block from disposing a source that
                // the new joystick now uses.
                if(!foundExisting) newSource = null; // now owned by the joystick
            } catch(Exception) {
            } finally {
                if(newSource != null) DisposeSource(newSource);
            }
        }
        return list;
    }

    /// <summary>
    /// Disposes the source only if it implements IDisposable. Exceptions from Dispose are
    /// swallowed, so cleanup cannot interrupt a scan.
    /// </summary>
    private static void DisposeSource(JoystickInputSource s) {
        IDisposable d = (object)s as IDisposable;
        if(d == null) return;
        try {
            d.Dispose();
        } catch(Exception) { }
    }

    private void Setup() {
        // Scans right away so the device list is filled when Initialize returns.
        ProcessDeviceList(ScanDevices());
    }

    #endregion
}
