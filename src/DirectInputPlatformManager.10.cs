/*
 * Manages DirectInput joysticks for the input system: it enumerates attached devices, turns each
 * into a JoystickDevice record, acquires new ones and hands their state to callers through
 * UpdateControllerData. The constructor sets up DirectInput and two lazy flags. Initialize builds
 * the first device list and starts a refresh timer. Each Update then runs the timer cycle, then
 * any pending scan, then the device updates. In this file deviceRecords is only touched while
 * holding joysticksLock, and system connect and disconnect calls mark a rescan as requested and
 * restart the timer.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class DirectInputPlatformManager : PlatformInputManager, IDirectInputPlatform {
    private const DeviceType DefaultDeviceType = DeviceType.Joystick;

    private const DeviceFlags DefaultDeviceFlags = DeviceFlags.Default;

    /// <summary>
    /// Passed to SetCooperativeLevel when BuildJoystickList acquires a new joystick.
    /// </summary>
    private nint windowHandle;

    private DirectInput directInput;

    /// <summary>
    /// OnDestroy and BuildJoystickList skip null entries in this list.
    /// </summary>
    private List<JoystickDevice> deviceRecords;

    /// <summary>
    /// Bounds the search in UpdateControllerData and is what deviceCount reports, rather than
    /// deviceRecords.Count.
    /// </summary>
    private int deviceRecordCount;

    private DeviceRegistry scanState;

    /// <summary>
    /// Set by system connect and disconnect calls, and by a finished change check whose result is
    /// true.
    /// </summary>
    private bool isRescanRequested;

    /// <summary>
    /// Backs UseXInput; when true, BuildJoystickList leaves out devices that XInputHelper
    /// identifies as XInput devices.
    /// </summary>
    private bool isPollingEnabled;

    private UpdateLoopSetting updateLoopSetting;

    private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;

    private PlatformInputManager primaryInputManager2;

    private TimerRealTime refreshTimer;

    /// <summary>
    /// Change check built on HasDeviceChanged; UpdateRefreshTimer starts it when the refresh timer
    /// elapses and reads its Result once it is complete.
    /// </summary>
    private LazyFlag<bool> deviceScanFlag;

    private int activeDeviceCount;

    private int lastDeviceCount;

    /// <summary>
    /// Wraps GetControllerInfos; while it is running, UpdateRefreshTimer does not restart the timer
    /// after a finished check.
    /// </summary>
    private LazyFlag<List<ConnectedJoystick>> deviceListCache;

    private DeviceChangeNotifier changeNotifier;

    private readonly Object joysticksLock = new Object();

    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap;

    private Func<int> getNewJoystickId;

    public bool UseXInput {
        // Takes effect on the next BuildJoystickList call.
        set {
            isPollingEnabled = value;
        }
    }

    public DirectInputPlatformManager(UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        // If any step fails, OnDestroy releases what was created so far and the exception is
        // rethrown; its null checks allow for a partly built object.
        try {
            this.updateLoopSetting = updateLoopSetting;
            isPollingEnabled = useXInput;
            this.windowHandle = windowHandle;
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;
            // The manager reports itself as its own primary input manager.
            primaryInputManager2 = this;
            directInput = new DirectInput();
            inputDataUpdateDelegate = new Action<int, ControllerDataUpdater>(UpdateControllerData);
            changeNotifier = new DeviceChangeNotifier();
            deviceScanFlag = new LazyFlag<bool>(true, HasDeviceChanged);
            deviceListCache = new LazyFlag<List<ConnectedJoystick>>(true, GetControllerInfos);
            RefreshDeviceList();
        } catch (Exception e) {
            OnDestroy();
            throw e;
        }
    }

    [CustomObfuscation(rename = false)]
    public override int deviceCount {
        get {
            return deviceRecordCount;
        }
    }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager {
        get {
            return primaryInputManager2;
        }
    }

    [CustomObfuscation(rename = false)]
    public override IInputSource inputSource {
        get {
            // A new wrapper around the same DirectInput instance is created on every get.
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
        // Must run before Update, SystemDeviceConnected or SystemDeviceDisconnected, because those
        // use refreshTimer, which is only created here. The first device list is built
        // synchronously at the end.
        scanState = new DeviceRegistry();
        refreshTimer = new TimerRealTime(1.0f);
        refreshTimer.Start();
        StartJoystickScan();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {
        // The timer step runs first, so any rescan request it sets is already in place when
        // ProcessPendingScan and UpdateAllDevices run in the same call.
        UpdateRefreshTimer();
        ProcessPendingScan();
        UpdateAllDevices();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        if (deviceListCache != null) {
            deviceListCache.Dispose();
        }
        if (deviceScanFlag != null) {
            deviceScanFlag.Dispose();
        }
        // Each non-null device is deactivated and then disposed while the lock is held, so
        // UpdateControllerData cannot read a record in the middle of teardown.
        if (deviceRecords != null) {
            lock (joysticksLock) {
                for (int i = 0; i < deviceRecords.Count; i++) {
                    if (deviceRecords[i] == null) continue;
                    deviceRecords[i].Deactivate();
                    deviceRecords[i].Dispose4();
                }
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return inputDataUpdateDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        // Linear search by inputManagerId over the first deviceRecordCount records; the first
        // match fills data and returns.
        lock (joysticksLock) {
            for (int i = 0; i < deviceRecordCount; i++) {
                if (deviceRecords[i].inputManagerId == inputManagerId) {
                    deviceRecords[i].FillData(data);
                    return;
                }
            }
        }
        // Reached only when no record matches; data is left unfilled and the error is logged after
        // the lock is released.
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // The flag is set before the event fires, so subscribers already see the rescan as
        // requested.
        isRescanRequested = true;
        refreshTimer.Start();
        if (_SystemDeviceConnectedEvent != null) {
            _SystemDeviceConnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        isRescanRequested = true;
        refreshTimer.Start();
        if (_SystemDeviceDisconnectedEvent != null) {
            _SystemDeviceDisconnectedEvent();
        }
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

    /// <summary>
    /// Two-phase cycle. While no change check is running, the refresh timer is kept running and a
    /// check starts when Update reports that it has elapsed. Once a check completes, and neither
    /// the timer nor deviceListCache is running, a true result requests a rescan and the timer
    /// restarts for the next cycle.
    /// </summary>
    private void UpdateRefreshTimer() {
        if (deviceScanFlag.IsRunning) {
            if (deviceScanFlag.IsComplete()) {
                if (refreshTimer.running) return;
                if (!deviceListCache.IsRunning) {
                    if (deviceScanFlag.Result) {
                        isRescanRequested = true;
                    }
                    refreshTimer.Start();
                }
            }
        } else {
            if (refreshTimer.running) {
                if (refreshTimer.Update()) {
                    deviceScanFlag.Start();
                }
            } else {
                // Restarts a stopped timer when no check is running, so the cycle resumes on a
                // later call.
                refreshTimer.Start();
            }
        }
    }

    /// <summary>
    /// Creates a JoystickDevice for each non-null descriptor from FetchDevices and reuses the
    /// joystick of an existing record that has the same instance GUID. A descriptor that throws
    /// anywhere in the loop is skipped, so the other devices are still listed.
    /// </summary>
    private List<ConnectedJoystick> BuildJoystickList() {
        Guid instanceGuid;
        bool isXInputDevice;
        JoystickCapabilities capabilities;
        int relativeMin;
        int relativeMax;
        int relativeScale;
        List<ConnectedJoystick> lstControllerState = new List<ConnectedJoystick>();
        IList<ControllerDescriptor> descriptors = FetchDevices();
        int descriptorCount = descriptors.Count;
        for (int i = 0; i < descriptorCount; i++) {
            if (descriptors[i] == null) continue;
            try {
                ControllerDescriptor currDescriptor = descriptors[i];
                Guid joystickTypeGuid = currDescriptor.InstanceGuid;
                ControllerJoystick joystick = new ControllerJoystick(directInput, joystickTypeGuid);
                ControllerMapping temp_typeInfo = joystick.Properties;
                isXInputDevice = false;
                // With XInput enabled, devices that XInputHelper identifies are skipped entirely,
                // so isXInputDevice is false for every record that gets added.
                if (isPollingEnabled) {
                    isXInputDevice = XInputHelper.IsXInputDevice(temp_typeInfo.InterfacePath, StringTools.SanitizeDeviceString(currDescriptor.ProductName), string.Empty, currDescriptor.ProductGuid);
                    if (isXInputDevice) continue;
                }
                // When an interface path exists, the GUID comes from a SHA-256 hash of it, so the
                // same path always yields the same GUID; without a path, the DirectInput instance
                // GUID is used.
                instanceGuid = string.IsNullOrEmpty(temp_typeInfo.InterfacePath) ? currDescriptor.InstanceGuid : MiscTools.CreateGuidHashSHA256(temp_typeInfo.InterfacePath);
                bool isDuplicate = false;
                // A match against an existing record swaps in that record's already configured
                // joystick, and the configuration and Acquire steps below are then skipped.
                lock (joysticksLock) {
                    if (deviceRecords != null) {
                        for (int d = 0; d < deviceRecords.Count; d++) {
                            if (deviceRecords[d] == null) continue;
                            if (deviceRecords[d].instanceGuidValue == instanceGuid) {
                                joystick = deviceRecords[d].PlatformData.Source;
                                isDuplicate = true;
                                break;
                            }
                        }
                    }
                }
                JoystickDevice obj = new JoystickDevice(new ControllerEventWriter(joystick, updateLoopSetting), getHardwareJoystickMap);
                obj.descriptor = currDescriptor;
                obj.InstanceName = currDescriptor.InstanceName;
                obj.instanceGuidValue = instanceGuid;
                obj.ProductName = StringTools.SanitizeDeviceString(currDescriptor.ProductName);
                obj.HardwarePidVid = currDescriptor.ProductGuid;
                obj.Kind = (JoystickKind)currDescriptor.Type;
                capabilities = joystick.Capabilities;
                obj.ProductId = temp_typeInfo.ProductId;
                obj.IsXInputDevice = isXInputDevice;
                try {
                    obj.SortPriority = temp_typeInfo.JoystickId;
                } catch (Exception) {
                    obj.SortPriority = 0;
                }
                obj.HardwareAxisCount = capabilities.AxisCount;
                obj.ControllerButtonCount = capabilities.ButtonCount;
                obj.HardwareHatCount = capabilities.PovCount;
                ApplyControllerMapping(obj, temp_typeInfo, out obj.DefinitionMatchTag);
                try {
                    string hardwareNameProduct;
                    // The product name from the device properties is preferred; if reading it
                    // throws, the sanitized descriptor name is used.
                    try {
                        hardwareNameProduct = temp_typeInfo.ProductName;
                    } catch {
                        hardwareNameProduct = obj.ProductName;
                    }
                    // Devices flagged by vendor id, product id and name get relative axis ranges
                    // and an event timeout queued on PlatformData. The ids are cast to 16 bits,
                    // and any failure here is ignored so the device is still listed.
                    if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)temp_typeInfo.VendorId, (ushort)temp_typeInfo.ProductId, hardwareNameProduct)) {
                        if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)temp_typeInfo.VendorId, (ushort)temp_typeInfo.ProductId, hardwareNameProduct, out relativeMin, out relativeMax, out relativeScale)) {
                            obj.PlatformData.SetPendingUpdate(relativeMin, relativeMax, relativeScale, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)temp_typeInfo.VendorId, (ushort)temp_typeInfo.ProductId, hardwareNameProduct));
                        }
                    }
                } catch (Exception) {
                }
                // Only new devices are configured. Each axis object sets the range to
                // -65535..65535, axes are put in absolute mode, and the device is acquired as
                // NonExclusive and Background on windowHandle, so input still arrives when the
                // window does not have focus.
                if (!isDuplicate) {
                    IList<JoystickObjectInfo> objects = joystick.GetObjects();
                    if (objects != null) {
                        for (int b = 0; b < objects.Count; b++) {
                            if ((objects[b].ObjectId.Flags & JoystickObjectFlags.Axis) == 0) continue;
                            joystick.Properties.Range = new AxisRange(-65535, 65535);
                        }
                    }
                    joystick.Properties.AxisMode = JoystickAxisMode.Absolute;
                    joystick.SetCooperativeLevel(windowHandle, JoystickCooperativeLevel.NonExclusive | JoystickCooperativeLevel.Background);
                    joystick.Acquire();
                }
                // Duplicates are added too, so the returned list covers every device that survived
                // the loop, not only new ones.
                lstControllerState.Add(new ConnectedJoystick(obj, currDescriptor));
            } catch (Exception) {
                continue;
            }
        }
        return lstControllerState;
    }

    private void StartJoystickScan() {
        // The new list goes straight to SyncDeviceRecords on the caller's thread.
        SyncDeviceRecords(BuildJoystickList());
    }
}
