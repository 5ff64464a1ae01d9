/*
 * Tracks DirectInput game controllers and feeds their state to the input system. The constructor
 * and Initialize set up DirectInput, two deferred values and a one-second real-time timer, then
 * build the device list. Each Update detects device changes, then runs the refresh and joystick
 * poll steps. EnumerateDevices turns each attached device into a JoystickDevice, reusing the
 * controller source of any joystick it already knows. The joysticks list is read and written under
 * syncLock by enumeration, data updates and teardown.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Rewired;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Platforms.Custom;
using Rewired.Utils;
using Guid = System.Guid;

partial class JoystickInputManager : PlatformInputManager, IJoystickInputPlatform {
#region Fields

    private const DeviceFlags DeviceTypeFilter = DeviceFlags.GameControl;
    private const DeviceEnumFlags EnumerationFlags = DeviceEnumFlags.AttachedOnly;

    /// <summary>
    /// Passed to SetCooperativeLevel when a newly seen device is acquired.
    /// </summary>
    private IntPtr windowHandle;
    private DirectInput directInput;
    /// <summary>
    /// UpdateControllerData reads only the first joystickCount entries, so joystickCount must never
    /// exceed joysticks.Count.
    /// </summary>
    private List<JoystickDevice> joysticks;
    private int joystickCount;
    private ControllerAssigner assigner;
    /// <summary>
    /// Set by system connect and disconnect notifications and by PollDeviceChanges when pollGate
    /// reports a change.
    /// </summary>
    private bool devicesChanged;
    /// <summary>
    /// When true, EnumerateDevices skips devices that DeviceNameMatcher identifies as XInput.
    /// </summary>
    private bool useAlternateOrder;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    /// <summary>
    /// Created once in the constructor, so GetInputDataUpdateDelegate returns the same delegate
    /// instance on every call.
    /// </summary>
    private Action<int, ControllerDataUpdater> controllerDataUpdateDelegate;
    private PlatformInputManager primaryManager;
    /// <summary>
    /// One-second real-time timer, created in Initialize, that paces how often pollGate is reset.
    /// </summary>
    private Rewired.Utils.Classes.Utility.TimerRealTime pollTimer;
    private DeferredValue<bool> pollGate;
    private int activeJoystickCount;
    private int connectionCount;
    /// <summary>
    /// While this deferred list is active, PollDeviceChanges takes no action on a finished pollGate
    /// result.
    /// </summary>
    private DeferredValue<List<DeviceHandle>> controllerFilter;
    private CountReporter countReporter;
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareJoystickMapFactory;
    private Func<int> newJoystickIdProvider;

#endregion

#region Constructors

    /// <summary>
    /// Guards every access to joysticks in enumeration, data updates and teardown.
    /// </summary>
    readonly object syncLock = new object();

    /// <summary>
    /// If any setup step throws, OnDestroy disposes whatever was already created before the
    /// exception is rethrown; its null checks allow a partly built object.
    /// </summary>
    public JoystickInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) : base() {
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.useAlternateOrder = useXInput;
            this.windowHandle = windowHandle;
            this.hardwareJoystickMapFactory = getHardwareJoystickMap_InputManager;
            this.newJoystickIdProvider = getNewJoystickId;
            primaryManager = this;
            directInput = new DirectInput();
            controllerDataUpdateDelegate = UpdateControllerData;
            countReporter = new CountReporter();
            pollGate = new DeferredValue<bool>(true, HasDeviceChanged);
            controllerFilter = new DeferredValue<List<DeviceHandle>>(true, GetAllJoysticks);
            RefreshDirectInputDevices();
        } catch (Exception ex) {
            OnDestroy();
            throw ex;
        }
    }

#endregion

#region Properties

    /// <summary>
    /// Takes effect only on the next enumeration; devices already listed are kept.
    /// </summary>
    public bool UseXInput {
        set { useAlternateOrder = value; }
    }

    [CustomObfuscation(rename = false)]
    public override int deviceCount {
        get { return joystickCount; }
    }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager { get { return primaryManager; } }

    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new InputSourceWrapper<DirectInput>(directInput); } }

    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

#endregion

#region Public Methods

    [CustomObfuscation(rename = false)]
    public override void Initialize() {
        assigner = new ControllerAssigner();

        pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0f);
        pollTimer.Start();

        RefreshDevices();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        PollDeviceChanges();
        ProcessPendingRefresh();
        PollJoysticks();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        if (controllerFilter != null) controllerFilter.Dispose();
        if (pollGate != null) pollGate.Dispose();
        if (joysticks != null) {
            lock (syncLock) {
                for (int i = 0; i < joysticks.Count; i++) {
                    if (joysticks[i] == null) continue;
                    joysticks[i].TryRefreshDevice();
                    joysticks[i].Dispose3();
                }
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return controllerDataUpdateDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        lock (syncLock) {
            for (int i = 0; i < joystickCount; i++) {
                if (joysticks[i].inputManagerId == inputManagerId) {
                    joysticks[i].FillData(data);
                    return;
                }
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        devicesChanged = true;
        pollTimer.Start();
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        devicesChanged = true;
        pollTimer.Start();
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

#endregion

#region Private Methods

    /// <summary>
    /// While pollGate is active, the method returns early until pollGate.Update() reports true,
    /// while the timer is running, or while controllerFilter is active; otherwise a true gate value
    /// flags a change and the timer restarts. While the gate is inactive, the timer is started if
    /// idle, and each time it fires the gate is reset to begin a new check.
    /// </summary>
    void PollDeviceChanges() {
        if (pollGate.isActive) {
            if (!pollGate.Update()) return;
            if (pollTimer.running) return;
            if (controllerFilter.isActive) return;
            if (pollGate.value) {
                devicesChanged = true;
            }
            pollTimer.Start();
        } else {
            if (!pollTimer.running) {
                pollTimer.Start();
            } else {
                if (pollTimer.Update()) {
                    pollGate.Reset();
                }
            }
        }
    }

    /// <summary>
    /// Builds a fresh list with one handle per usable attached device. Any exception while handling
    /// a device only drops that device, so one faulty controller does not stop enumeration.
    /// </summary>
    List<DeviceHandle> EnumerateDevices() {
        List<DeviceHandle> localBuiltList = new List<DeviceHandle>();

        IList<DirectInputDeviceInfo> gameControllerList = GetDirectInputDevices();
        for (int i = 0; i < gameControllerList.Count; i++) {
            if (gameControllerList[i] == null) continue;
            try {
                var instance = gameControllerList[i];
                Guid deviceGUID = instance.InstanceGuid;
                var device = new ControllerSource(directInput, deviceGUID);
                var devinfo = device.Properties;
                bool isXInput = false;

                if (useAlternateOrder) {
                    isXInput = DeviceNameMatcher.IsXInputDevice(devinfo.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(instance.ProductName), string.Empty, instance.ProductGuid);
                    if (isXInput) continue;
                }

                // Hashing the interface path gives the same identifier for the same device path
                // across enumerations; without a path, the instance GUID is used.
                Guid hardwareIdentifier = !string.IsNullOrEmpty(devinfo.InterfacePath) ? MiscTools.CreateGuidHashSHA256(devinfo.InterfacePath) : instance.InstanceGuid;
                bool found2 = false;
                // When a known joystick has this identifier, its existing controller source
                // replaces the one just created, and found2 skips reconfiguring and reacquiring
                // it.
                lock (syncLock) {
                    if (joysticks != null) {
                        for (int j = 0; j < joysticks.Count; j++) {
                            if (joysticks[j] == null || joysticks[j].deviceInstanceGuid != hardwareIdentifier) continue;
                            device = joysticks[j].Defaults.controllerSource;
                            found2 = true;
                            break;
                        }
                    }
                }
                var newInfo = new JoystickDevice(new ButtonInputSampler(device, updateLoopSetting), hardwareJoystickMapFactory);
                newInfo.deviceType = instance;
                newInfo.manufacturerName = instance.InstanceName;
                newInfo.deviceInstanceGuid = hardwareIdentifier;
                newInfo.fallbackName = Rewired.Utils.StringTools.SanitizeDeviceString(instance.ProductName);
                newInfo.productGuid = instance.ProductGuid;
                newInfo.hardwareInfo = (ConnectionType)instance.Type;
                DeviceFlagsInfo capabilities = device.Capabilities;
                newInfo.hardwareRevision = devinfo.ProductId;
                newInfo.hasForceFeedback = isXInput;
                // Reading JoystickId can throw; the connection index then falls back to 0.
                try {
                    newInfo.connectionIndex = devinfo.JoystickId;
                } catch (Exception) {
                    newInfo.connectionIndex = 0;
                }
                newInfo.hardwareAxisCount = capabilities.AxisCount;
                newInfo.ButtonCount = capabilities.ButtonCount;
                newInfo.HatCount = capabilities.PovCount;

                // Fills deviceDescription from the device properties.
                LoadJoystickProfile(newInfo, devinfo, out newInfo.deviceDescription);

                // For devices listed as needing relative-to-absolute axis conversion, queues their
                // axis min, max, resolution and event timeout; any failure here is ignored and the
                // device is still added.
                try {
                    string correctedProductName;
                    // The property read can throw, in which case the sanitized product name is
                    // used instead.
                    try {
                        correctedProductName = devinfo.ProductName;
                    } catch {
                        correctedProductName = newInfo.fallbackName;
                    }
                    if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)devinfo.VendorId, (ushort)devinfo.ProductId, correctedProductName)) {
                        int min, max, resolution;
                        if(Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)devinfo.VendorId, (ushort)devinfo.ProductId, correctedProductName, out min, out max, out resolution)) {
                            newInfo.Defaults.QueueEvent(min, max, resolution, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)devinfo.VendorId, (ushort)devinfo.ProductId, correctedProductName));
                        }
                    }
                } catch (Exception) { }

                // Only newly seen devices are configured: each axis object gets a range of -65535
                // to 65535, absolute axis mode and a cooperative level, all set before Acquire.
                if (!found2) {
                    IList<IObjectInfo> objects = device.GetObjects();
                    if (objects != null) {
                        for (int j = 0; j < objects.Count; j++) {
                            if ((objects[j].ObjectId.Flags & ObjectFlags.Axis) != 0) {
                                device.Properties.Range = new AxisRange(-65535, 65535);
                            }
                        }
                    }
                    device.Properties.AxisMode = ForceFeedbackMode.Absolute;
                    device.SetCooperativeLevel(windowHandle, ModifierKeys.Control | ModifierKeys.Win);
                    device.Acquire();
                }
                // A handle is added only after every earlier step for this device succeeded.
                localBuiltList.Add(new DeviceHandle(newInfo, instance));
            } catch (Exception) { /* continue, bad device */ }
        }
        return localBuiltList;
    }

    /// <summary>
    /// Hands the freshly enumerated list to UpdateJoysticks; Initialize calls this once after
    /// creating the timer.
    /// </summary>
    void RefreshDevices() {
        UpdateJoysticks(EnumerateDevices());
    }

#endregion
}
