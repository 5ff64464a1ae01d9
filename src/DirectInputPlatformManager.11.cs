/*
 * Keeps the list of DirectInput game controllers current and serves their input data to the rest
 * of the input system. BuildDeviceList enumerates attached devices, optionally skips ones XInput
 * can handle, and builds a JoystickEntry for each one. It reuses the controller of an entry
 * already known by the same derived Guid and configures and acquires only new devices. Update runs
 * a timer-driven change check before refreshing and polling. UpdateControllerData copies a
 * joystick's state into a caller's buffer. activeJoysticks is shared across these paths, and every
 * access in this part takes syncLock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Object = System.Object;

partial class DirectInputPlatformManager : PlatformInputManager, IInputStateSink {
    /// <summary>
    /// Only game-control devices that are currently attached are requested during enumeration.
    /// </summary>
    private const DeviceType DeviceTypeFilter = DeviceType.GameControl;
    private const EnumerationFlags DeviceEnumerationFlags = EnumerationFlags.AttachedOnly;

    private IntPtr windowHandle;

    private DirectInput directInput;

    private List<JoystickEntry> activeJoysticks;
    private int joystickCount;

    private IdAllocator deviceIdPool;

    private bool devicesChanged;

    /// <summary>
    /// Set from the constructor's useXInput flag or the UseXInput setter; when true,
    /// BuildDeviceList skips devices that XInput reports as its own.
    /// </summary>
    private bool updateEnabled;

    private UpdateLoopSetting updateLoopSetting;

    private Action<Int32, ControllerDataUpdater> inputDataUpdateDelegate;
    private PlatformInputManager primaryManager;

    private TimerRealTime rescanTimer;
    /// <summary>
    /// Lazily evaluated result of HasJoystickChanges; UpdateRescan starts it with Begin and reads
    /// it once IsComplete returns true.
    /// </summary>
    private LazyValue<bool> changeFlag;
    private int deviceCountCache;
    private int deviceCount2;
    private LazyValue<List<DeviceRecord>> deviceCache;
    private DeviceTracker deviceTracker;

    /// <summary>
    /// Guards activeJoysticks, which device enumeration, data copying and teardown all touch.
    /// </summary>
    private readonly Object syncLock = new Object();

    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
    private Func<Int32> newJoystickIdFactory;

    public bool UseXInput {
        set {
            updateEnabled = value;
        }
    }

    public DirectInputPlatformManager(UpdateLoopSetting updateLoopSetting, Boolean useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<Int32> getNewJoystickId) {
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.updateEnabled = useXInput;
            this.windowHandle = windowHandle;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            this.newJoystickIdFactory = getNewJoystickId;
            // This manager reports itself as the primary input manager.
            this.primaryManager = this;
            this.directInput = new DirectInput();
            this.inputDataUpdateDelegate = UpdateControllerData;
            this.deviceTracker = new DeviceTracker();
            // Both lazy values are created before RefreshDevices runs, so the refresh and the
            // later Update steps can use them.
            this.changeFlag = new LazyValue<bool>(true, HasJoystickChanges);
            deviceCache = new LazyValue<List<DeviceRecord>>(true, GetJoysticks);
            RefreshDevices();
        } catch (Exception e) {
            // OnDestroy null-checks each field, so it can release whatever was created before the
            // failure; the exception is then rethrown to the caller.
            OnDestroy();
            throw e;
        }
    }

    [CustomObfuscation(rename = false)]
    public override Int32 deviceCount {
        get {
            return this.joystickCount;
        }
    }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager {
        get {
            return this.primaryManager;
        }
    }

    [CustomObfuscation(rename = false)]
    public override IInputSource inputSource {
        get {
            // A new wrapper around the same DirectInput instance is built on every read.
            return new InputSourceWrapper<DirectInput>(directInput);
        }
    }

    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType {
        get {
            return InputSource.DirectInput;
        }
    }

    [CustomObfuscation(rename = false)]
    public override void Initialize() {
        deviceIdPool = new IdAllocator();
        // Initialize must run before Update or the SystemDevice* callbacks, because those methods
        // dereference rescanTimer without a null check.
        rescanTimer = new TimerRealTime(1.0f);
        {
            rescanTimer.Start();
            RefreshDevices2();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {
        // Order matters: the rescan step may set devicesChanged, the refresh step acts on the
        // device state, and only then are joysticks polled.
        UpdateRescan();
        RefreshIfChanged();
        PollJoysticks();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        if (this.deviceCache != null) {
            // Each lazy value is disposed before the joysticks are released.
            this.deviceCache.Dispose();
        }
        if (this.changeFlag != null) {
            this.changeFlag.Dispose();
        }
        if (this.activeJoysticks != null) {
            lock (syncLock) {
                for (int i = 0; i < this.activeJoysticks.Count; i++) {
                    if (this.activeJoysticks[i] != null) {
                        // Each non-null entry is released first and then disposed, while holding
                        // the lock.
                        this.activeJoysticks[i].Release();
                        this.activeJoysticks[i].Dispose();
                    }
                }
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<Int32, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return inputDataUpdateDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(Int32 inputManagerId, ControllerDataUpdater data) {
        lock (syncLock) {
            // Only the first joystickCount entries are searched; the first entry whose
            // inputManagerId matches fills the buffer and ends the call.
            for (int i = 0; i < joystickCount; i++) {
                if (this.activeJoysticks[i].inputManagerId == inputManagerId) {
                    this.activeJoysticks[i].FillData(data);
                    return;
                }
            }
        }
        // Reached only when no entry matches; the error is logged outside the lock and nothing is
        // thrown.
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Flagging the change and restarting the timer pushes the next periodic check back by one
        // timer interval.
        this.devicesChanged = true;
        rescanTimer.Start();
        if (_SystemDeviceConnectedEvent != null) {
            _SystemDeviceConnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        this.devicesChanged = true;
        rescanTimer.Start();
        if (_SystemDeviceDisconnectedEvent != null) {
            _SystemDeviceDisconnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(Int32 joystickId, Int32 unityJoystickId) { }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    /// <summary>
    /// Runs a two-phase cycle. While no check is pending, it waits for the timer to elapse and then
    /// calls changeFlag.Begin. While a check is pending, it waits until the check completes, the
    /// timer has stopped and no device-cache load is pending. It then sets devicesChanged if a
    /// change was found and restarts the timer.
    /// </summary>
    private void UpdateRescan() {
        if (this.changeFlag.IsPending) {
            if (!this.changeFlag.IsComplete()) {
                return;
            }
            if (this.rescanTimer.running || this.deviceCache.IsPending) {
                return;
            }
            if (this.changeFlag.Value) {
                this.devicesChanged = true;
            }
            this.rescanTimer.Start();
        } else {
            // A stopped timer is restarted, and that call starts no check.
            if (!this.rescanTimer.running) {
                this.rescanTimer.Start();
                return;
            }
            if (this.rescanTimer.Update()) {
                this.changeFlag.Begin();
            }
        }
    }

    /// <summary>
    /// Builds one DeviceRecord per enumerated device that can be opened. A device that throws at
    /// any step is dropped from the result, and the loop continues with the next device.
    /// </summary>
    private List<DeviceRecord> BuildDeviceList() {
        var toReturn = new List<DeviceRecord>();

        foreach (var enumerateDevice in GetDirectInputDevices()) {
            if (enumerateDevice == null) {
                continue;
            }

            try {
                var instance = enumerateDevice;
                Guid guidInstance = instance.InstanceGuid;

                var controller = new HardwareController(directInput, guidInstance);
                var info = controller.Properties;

                Boolean isXInputDevice = false;
                // The device name is sanitized before it is compared; a match skips the device
                // entirely, so it never appears in the result.
                if (this.updateEnabled) {
                    // Allow XInput to take over
                    if (XInputDeviceFilter.IsXInputDevice(info.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(instance.InstanceName),
                        String.Empty, instance.ProductGuid)) {
                        // Don't enumerate this device
                        continue;
                    }
                }

                // The identity Guid is a SHA-256-derived hash of the interface path, so a device
                // keeps the same identity across scans; when the path is null or empty, the
                // instance Guid is used instead.
                Guid product = !String.IsNullOrEmpty(info.InterfacePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(info.InterfacePath) : instance.InstanceGuid;

                Boolean matchFound = false;

                lock (syncLock) {
                    if (this.activeJoysticks != null) {
                        for (int i = 0; i < this.activeJoysticks.Count; i++) {
                            if (this.activeJoysticks[i] == null) {
                                continue;
                            }
                            // A device already in activeJoysticks keeps its existing controller,
                            // so it is not reconfigured or acquired a second time.
                            if (this.activeJoysticks[i].instanceGuidValue == product) {
                                controller = this.activeJoysticks[i].elementMap.Source;
                                matchFound = true;
                                break;
                            }
                        }
                    }
                }

                var jsi = new JoystickEntry(new ButtonStateBuffer(controller, this.updateLoopSetting), this.hardwareMapFactory) {
                    hardwareInfo = instance,
                    productName = instance.ProductName,
                    instanceGuidValue = product,
                    platform = (ConnectionType) instance.Type,
                    deviceIndex = info.ProductId,
                    fallbackName = Rewired.Utils.StringTools.SanitizeDeviceString(instance.InstanceName),
                    mapGuid = instance.ProductGuid,
                    isRemapped = isXInputDevice
                };
                var capabilities = controller.ElementCounts;
                // If reading JoystickId throws, productId falls back to 0 and the device is still
                // added.
                try { jsi.productId = info.JoystickId; } catch (Exception) { jsi.productId = 0; }
                jsi.hardwareAxisCount = capabilities.AxisCount;
                jsi.ButtonCount = capabilities.ButtonCount;
                jsi.HatCount = capabilities.PovCount;
                ResolveControllerMap(jsi, info, out jsi.description);

                // Set relative-to-absolute override ranges
                try {
                    String productName;
                    try {
                        // If ProductName throws, the sanitized instance name is used for the
                        // special-device lookups below.
                        productName = info.ProductName;
                    } catch {
                        productName = jsi.fallbackName;
                    }
                    // Devices listed as needing relative-to-absolute conversion get per-axis
                    // ranges and a timeout on their element map; any error here leaves the device
                    // without these settings but still included.
                    if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort) info.VendorId, (ushort) info.ProductId, productName)) {
                        Int32 range1;
                        Int32 range2;
                        Int32 range3;
                        if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort) info.VendorId, (ushort) info.ProductId, productName, out range1, out range2, out range3)) {
                            jsi.elementMap.SetTimedState(range1, range2, range3, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort) info.VendorId, (ushort) info.ProductId, productName));
                        }
                    }
                } catch (Exception) {
                    // Ignore any errors
                }

                // Setup runs only for a device not found in activeJoysticks.
                if (!matchFound) {
                    var objects = controller.GetObjects();
                    if (objects != null) {
                        for (int i = 0; i < objects.Count; i++) {
                            // Whenever any object is flagged as an absolute axis, the device range
                            // is set to -65535..65535.
                            if ((objects[i].ObjectType.Flags & DeviceObjectTypeFlags.AbsoluteAxis) != 0) {
                                controller.Properties.Range = new InputRange(-65535, 65535);
                            }
                        }
                    }

                    controller.Properties.AxisMode = DeviceAxisMode.Absolute;
                    // Background, non-exclusive access lets input be read without focus and
                    // without locking the device away from other applications.
                    controller.SetCooperativeLevel(this.windowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                    controller.Acquire();
                }

                toReturn.Add(new DeviceRecord(jsi, instance));
            } catch (Exception) {
                // ignore device if error occurred
            }
        }
        return toReturn;
    }

    private void RefreshDevices2() {
        // Builds a fresh device list and hands it to RefreshJoysticks in one step.
        RefreshJoysticks(BuildDeviceList());
    }
}
