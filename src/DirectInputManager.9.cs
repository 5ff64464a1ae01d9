/*
 * Tracks DirectInput joystick devices for the input system and feeds their state to controllers by
 * input manager id. The constructor stores settings and callbacks, creates the DirectInput object
 * and two deferred tasks, and requests a device refresh. Initialize starts a one-second real-time
 * timer and builds the first device list. On each Update the timer may launch a
 * HasDeviceCountChanged check, and a true result sets refreshPending. BuildDeviceList enumerates
 * DirectInput devices, reuses open devices matched by a derived GUID, and wraps each one in a
 * JoystickDevice. deviceEntries is accessed under syncLock both there and in UpdateControllerData.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.HID;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Config;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputPlatform {

    private const InputFlags2 DefaultInputFlags = InputFlags2.Default;
    private const ShowFlags DefaultPollFlags = ShowFlags.Normal;

    #region Private Fields

    /// <summary>
    /// Passed to SetCooperativeLevel for every device that BuildDeviceList newly acquires.
    /// </summary>
    private IntPtr windowHandle;

    private DirectInput directInput;

    /// <summary>
    /// UpdateControllerData scans only the first connectedCount entries, so connectedCount must not
    /// exceed this list's Count.
    /// </summary>
    private List<JoystickDevice> deviceEntries;
    private int connectedCount;

    private DeviceAssignmentMode deviceIdPool;
    private bool refreshPending;
    /// <summary>
    /// Holds the useXInput flag; when true, BuildDeviceList drops devices that StringMatcher
    /// identifies as XInput.
    /// </summary>
    private bool ignoreUnchanged;

    private UpdateLoopSetting updateLoopSetting;

    /// <summary>
    /// Cached once so GetInputDataUpdateDelegate returns the same delegate instance on every call.
    /// </summary>
    private Action<int, ControllerDataUpdater> dataUpdateDelegate;
    private PlatformInputManager primaryManager;
    private TimerRealTime reconnectTimer;
    /// <summary>
    /// Runs HasDeviceCountChanged when the timer fires; PollReconnectTimer turns a true result into
    /// refreshPending.
    /// </summary>
    private Deferred<bool> pendingSetup;
    private DeviceIdAllocator idAllocator;

    private int disconnectCount;
    private int deviceCount2;
    /// <summary>
    /// While this task is running, PollReconnectTimer holds back the result of a finished count
    /// check.
    /// </summary>
    private Deferred<List<ControllerInfo>> deviceGate;

    /// <summary>
    /// Guards deviceEntries against concurrent reads and writes from BuildDeviceList,
    /// UpdateControllerData and OnDestroy.
    /// </summary>
    private readonly object syncLock = new object();
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
    private Func<int> idGenerator;

    #endregion

    public bool UseXInput {
        set { ignoreUnchanged = value; }
    }

    public DirectInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.ignoreUnchanged = useXInput;
            this.windowHandle = windowHandle;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            this.idGenerator = getNewJoystickId;
            // The manager is its own primary, so primaryInputManager returns this instance.
            this.primaryManager = this;

            this.directInput = new DirectInput();

            this.dataUpdateDelegate = this.UpdateControllerData;
            this.idAllocator = new DeviceIdAllocator();

            this.pendingSetup = new Deferred<bool>(true, HasDeviceCountChanged);
            this.deviceGate = new Deferred<List<ControllerInfo>>(true, GetControllerList);

            RequestDeviceRefresh();
        } catch(Exception) {
            OnDestroy();
            throw;
        }
    }

    #region Public Methods - Derived from PlatformInputManager

    [CustomObfuscation(rename = false)]
    public override int deviceCount { get { return connectedCount; } }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager { get { return primaryManager; } }

    /// <summary>
    /// A new wrapper around the same DirectInput object is created on each read.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override global::Rewired.Interfaces.IInputSource inputSource { get { return new InputSourceWrapper<DirectInput>(this.directInput); } }

    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

    [CustomObfuscation(rename = false)]
    public override void Initialize() {
        deviceIdPool = new DeviceAssignmentMode();

        // One-second real-time interval between device count checks.
        reconnectTimer = new TimerRealTime(1d);
        reconnectTimer.Start();

        // Builds the first device list synchronously instead of waiting for the timer.
        RefreshDevices();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {
        // The timer check runs first, so any refreshPending flag it sets is already in place when
        // ProcessPendingRefresh runs; joysticks are polled last.
        PollReconnectTimer();
        ProcessPendingRefresh();
        PollJoysticks();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // The deferred tasks are disposed before devices are released, so no enumeration runs
        // while entries are torn down.
        if(deviceGate != null) deviceGate.Dispose();
        if(pendingSetup != null) pendingSetup.Dispose();
        if(deviceEntries != null) {
            lock(syncLock) {
                for(int i = 0; i < deviceEntries.Count; i++) {
                    if(deviceEntries[i] == null) continue;
                    // Each non-null entry is pumped and then has its resources released, all under
                    // syncLock.
                    deviceEntries[i].Pump();
                    deviceEntries[i].ReleaseResources();
                }
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() { 
        return dataUpdateDelegate; 
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        lock(syncLock) {
            // The search is linear, and the first entry with a matching id wins.
            for(int i = 0; i < connectedCount; i++) {
                if(deviceEntries[i].inputManagerId != inputManagerId) continue;
                // Joystick found. Update data.
                deviceEntries[i].FillData(data);
                // Returning here skips the error log below, which runs only when no entry matched.
                return;
            }
        }
        // This should never happen. Focus should have been checked before getting data for a device.
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Force an update
        refreshPending = true;
        // Restarting the timer postpones the next scheduled count check by a full interval,
        // because the refresh is already forced.
        reconnectTimer.Start(); // restart the timer
        // Send event
        var ev = this._SystemDeviceConnectedEvent;
        if(ev != null) ev();
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        // Force an update
        refreshPending = true;
        reconnectTimer.Start(); // restart the timer
        // Send event
        var ev = this._SystemDeviceDisconnectedEvent;
        if(ev != null) ev();
    }

    /// <summary>
    /// Intentionally empty: this manager keeps no Unity joystick id mapping.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        // This manager supplies no unified mouse or keyboard source.
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    #endregion


    #region Private Methods

    // Checks every second whether the device count has changed
    private void PollReconnectTimer() {
        // While a count check is running, its result is used only once it is complete, the timer
        // is stopped and deviceGate is idle. A true result then requests a refresh, and the timer
        // restarts either way.
        if(pendingSetup.isRunning) {
            if(!pendingSetup.IsComplete()) return;
            if(reconnectTimer.running) return;
            if(deviceGate.isRunning) return;
            if(pendingSetup.value) refreshPending = true;
            reconnectTimer.Start();
            return;
        }

        // Restart the timer if it's not running
        if(!reconnectTimer.running) {
            reconnectTimer.Start();
            return;
        }

        // Update the timer
        if(reconnectTimer.Update()) pendingSetup.Run();
    }

    /// <summary>
    /// Builds a fresh ControllerInfo list; a device that throws anywhere in setup is skipped, so
    /// the result can be empty.
    /// </summary>
    private List<ControllerInfo> BuildDeviceList() {

        var result = new List<ControllerInfo>();

        IList<DeviceInstance> devices = GetDirectInputDevices();
        int count = devices.Count;
        for(int i = 0; i < count; i++) {
            if(devices[i] == null) continue;
            try {
                DeviceInstance deviceInstance = devices[i];
                Guid instanceGuid = deviceInstance.InstanceGuid;
                DirectDevice device = new DirectDevice(directInput, instanceGuid);
                DeviceSettings properties = device.Properties;

                // Skip XInput devices if XInput is used
                bool isXInput = false;
                // Only when XInput is in use are XInput devices excluded; otherwise isXInput stays
                // false and IsVirtual is false.
                if(ignoreUnchanged) {
                    isXInput = StringMatcher.IsXInputDevice(properties.InterfacePath, StringTools.SanitizeDeviceString(deviceInstance.ProductName), string.Empty, deviceInstance.ProductGuid);
                    if(isXInput) continue;
                }

                // Create a new controller identifier
                Guid joystickInstanceGuid;
                // Hashing the interface path gives the same GUID for the same device path across
                // rebuilds; if the path is null or empty, the DirectInput instance GUID is used
                // instead.
                if(string.IsNullOrEmpty(properties.InterfacePath)) joystickInstanceGuid = deviceInstance.InstanceGuid;
                else joystickInstanceGuid = MiscTools.CreateGuidHashSHA256(properties.InterfacePath); // Generate GUID from the device path

                // Look to see if we can reuse the device from last time
                bool isExisting = false;
                // If an entry from the previous list has the same GUID, its already-acquired
                // device replaces the one just opened, and isExisting skips the acquisition setup
                // below.
                lock(syncLock) {
                    if(deviceEntries != null) {
                        for(int x = 0; x < deviceEntries.Count; x++) {
                            if(deviceEntries[x] == null) continue;
                            if(deviceEntries[x].DeviceInstanceGuid != joystickInstanceGuid) continue;
                            device = deviceEntries[x].ButtonTracker.Source;
                            isExisting = true;
                            break;
                        }
                    }
                }

                // Create joystick object
                JoystickDevice data = new JoystickDevice(new ButtonStateTracker(device, updateLoopSetting), hardwareMapFactory);

                // Component properties
                data.HardwareInfo = deviceInstance;
                data.AlternateName = deviceInstance.InstanceName;
                data.DeviceInstanceGuid = joystickInstanceGuid;
                data.HardwareName = StringTools.SanitizeDeviceString(deviceInstance.ProductName);
                data.PidVidGuid = deviceInstance.ProductGuid;
                data.DeviceKind = (DeviceKind)deviceInstance.Type;
                DeviceCaps capabilities = device.Capabilities;
                data.Priority = properties.ProductId;
                data.IsVirtual = isXInput;
                // Reading the joystick id can throw; 0 is stored in that case.
                try {
                    data.JoystickId = properties.JoystickId;
                } catch(Exception) {
                    data.JoystickId = 0;
                }
                data.BaseAxisCount = capabilities.AxisCount;
                data.BaseButtonCount = capabilities.ButtonCount;
                data.HatCount = capabilities.PovCount;

                ApplyDeviceConfig(data, properties, out data.DefinitionTag);

                // Special fixes
                try {
                    string productName;
                    try {
                        // If the device's product name cannot be read, the sanitized name from the
                        // instance is used.
                        productName = properties.ProductName;
                    } catch {
                        productName = data.HardwareName;
                    }
                    int axisMin, axisMax, axisCenter;
                    if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, productName) &&
                        SpecialDevices.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, productName, out axisMin, out axisMax, out axisCenter)) {
                        data.ButtonTracker.SetPendingEvent(axisMin, axisMax, axisCenter, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, productName));
                    }
                } catch(Exception) {
                }

                // Only newly opened devices are configured: the range is set to -65535..65535 for
                // each object whose flags include Frame, auto-center is turned off, the
                // cooperative level is bound to windowHandle, and then the device is acquired.
                if(!isExisting) {
                    // Set the range of all axes
                    IList<AxisInfo> objects = device.GetObjects();
                    if(objects != null) {
                        for(int j = 0; j < objects.Count; j++) {
                            if((objects[j].ObjectId.Flags & WindowStyle.Frame) == 0) continue;
                            device.Properties.Range = new AxisRange2(-65535, 65535);
                        }
                    }
                    device.Properties.AutoCenter = ToggleState.Off;
                    device.SetCooperativeLevel(windowHandle, InputFlags3.Held | InputFlags3.Repeated);
                    device.Acquire();
                }

                // Add to the results
                result.Add(new ControllerInfo(data, deviceInstance));

            } catch(Exception) {
            }
        }
        return result;
    }

    /// <summary>
    /// Synchronous rebuild: enumerates now and hands the list straight to UpdateDeviceList.
    /// </summary>
    private void RefreshDevices() {
        UpdateDeviceList(BuildDeviceList());
    }

    #endregion
}
