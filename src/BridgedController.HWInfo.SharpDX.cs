/*
 * Finds DirectInput joysticks and keeps their input data up to date. EnumerateJoysticks wraps each
 * device in a ThreadedInputHost and a DeviceInputEvent, and ReadJoysticks receives the resulting
 * DeviceGroup list. Every Update first checks for device changes, then tries a refresh, then
 * updates the joysticks, in that order. _joystickData is shared by enumeration,
 * UpdateControllerData and OnDestroy under _lock. Initialize must run before Update or the system
 * device callbacks, because it creates the timer they use.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.HID;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputManager : PlatformInputManager, IInputManagerPlatform {

    private IntPtr _windowHandle;
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput _directInput;
    /// <summary>
    /// Entries may be null, and every loop over the list skips them; access is guarded by _lock.
    /// </summary>
    private List<DeviceInputEvent> _joystickData;
    private int _deviceCount;
    private ControllerRegistry _controllerRegistry;
    private bool _refreshControllerData;
    private bool _xinputEnabled;
    private UpdateLoopSetting _updateLoopSetting;
    /// <summary>
    /// Cached once, so GetInputDataUpdateDelegate returns the same delegate instance on every call.
    /// </summary>
    private Action<int, ControllerDataUpdater> _UpdateControllerDataDelegate;
    private PlatformInputManager _primaryInputManager;
    private TimerRealTime _deviceConnectedSignalTimer;
    private ObservableValue<bool> _deviceChangeWatcher;
    private int _deviceChangeCount;
    private int _lastDeviceChangeCount;
    private ObservableValue<List<DeviceGroup>> _deviceEnumerationTask;
    private ControllerChangeMonitor _controllerChangeMonitor;
    private readonly object _lock = new object();
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> _getHardwareJoystickMap_InputManager;
    private Func<int> _getNewJoystickId;

    public bool UseXInput { set { _xinputEnabled = value; } }

    public DirectInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        // If any step fails, OnDestroy disposes whatever was already created before the exception
        // is rethrown.
        try {
            _updateLoopSetting = updateLoopSetting;
            _xinputEnabled = useXInput;
            _windowHandle = windowHandle;
            _getHardwareJoystickMap_InputManager = getHardwareJoystickMap_InputManager;
            _getNewJoystickId = getNewJoystickId;
            _primaryInputManager = this; // initialize to this
            _directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
            _UpdateControllerDataDelegate = UpdateControllerData;
            _controllerChangeMonitor = new ControllerChangeMonitor();
            _deviceChangeWatcher = new ObservableValue<bool>(true, IsDeviceListChanged);
            _deviceEnumerationTask = new ObservableValue<List<DeviceGroup>>(true, GetConnectedJoysticks);
            RefreshDevices();
        } catch (Exception ex) {
            OnDestroy();
            throw ex;
        }
    }

    [CustomObfuscation(rename = false)]
    public override int deviceCount { get { return _deviceCount; } }
    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager { get { return _primaryInputManager; } }
    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(_directInput); } }
    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

    [CustomObfuscation(rename = false)]
    public override void Initialize() {
        _controllerRegistry = new ControllerRegistry();
        // A one-second real-time timer paces device-change polling in CheckDeviceChanges, and the
        // connect and disconnect callbacks restart it.
        _deviceConnectedSignalTimer = new TimerRealTime(1.0f);
        _deviceConnectedSignalTimer.Start();
        InitializeDevices();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {

        CheckDeviceChanges();

        TryRefreshDevices();

        UpdateJoysticks();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // Each field is null-checked because the constructor's catch can call this before these
        // fields are assigned.
        if (_deviceEnumerationTask != null) _deviceEnumerationTask.Dispose();
        if (_deviceChangeWatcher != null) _deviceChangeWatcher.Dispose();
        if (_joystickData != null) {
            // Holding the lock keeps UpdateControllerData and the duplicate lookup in enumeration
            // from touching entries while they are being disposed.
            lock (_lock) {
                for (int i = 0; i < _joystickData.Count; i++) {
                    if (_joystickData[i] == null) continue;
                    _joystickData[i].DisposeSafely();
                    _joystickData[i].Dispose4();
                }
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return _UpdateControllerDataDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        lock (_lock) {
            // This is a linear search bounded by _deviceCount, not the list length. The first
            // entry whose inputManagerId matches fills the data and returns. If nothing matches,
            // control leaves the lock and logs an error.
            for (int i = 0; i < _deviceCount; i++) {
                if (_joystickData[i].inputManagerId != inputManagerId) continue;
                _joystickData[i].FillData(data);
                return;
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {

        // Flags a refresh and restarts the timer, which holds off the next change check for about
        // one second.
        _refreshControllerData = true;
        _deviceConnectedSignalTimer.Start();

        if (_SystemDeviceConnectedEvent != null) {
            _SystemDeviceConnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {

        _refreshControllerData = true;
        _deviceConnectedSignalTimer.Start();

        if (_SystemDeviceDisconnectedEvent != null) {
            _SystemDeviceDisconnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }

    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        // This manager supplies no unified mouse source, and the keyboard getter below likewise
        // returns null.
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    /// <summary>
    /// While the watcher is idle, the first call starts the timer, and later calls start the
    /// watcher once the timer's Update reports it elapsed. While the watcher is active, its result
    /// is ignored until the poll completes, the timer is not running and no enumeration is in
    /// progress. A true result then flags a refresh, and the timer restarts either way.
    /// </summary>
    private void CheckDeviceChanges() {
        if (!_deviceChangeWatcher.IsActive) {
            if (!_deviceConnectedSignalTimer.running) {
                _deviceConnectedSignalTimer.Start();
                return;
            }
            if (_deviceConnectedSignalTimer.Update()) _deviceChangeWatcher.Start();
            return;
        }
        if (!_deviceChangeWatcher.PollCompleted()) return;
        if (_deviceConnectedSignalTimer.running) return;
        if (_deviceEnumerationTask.IsActive) return;
        if (_deviceChangeWatcher.Result) _refreshControllerData = true;
        _deviceConnectedSignalTimer.Start();
    }

    private List<DeviceGroup> EnumerateJoysticks() {
        var result = new List<DeviceGroup>();
        IList<IDirectInputDevice> devices = GetDirectInputDevices();
        // Each device is handled inside its own try block, so a failure drops only that device and
        // enumeration continues with the next one.
        for (int count = devices.Count, i = 0; i < count; i++) {
            if (devices[i] == null) continue;
            try {
                IDirectInputDevice device = devices[i];
                Guid deviceGuid = device.InstanceGuid;
                // A fresh host is opened even for known devices, because its Info is needed for
                // the device path; createdHost keeps it so it can be disposed later if an existing
                // host is reused.
                var host = new ThreadedInputHost(_directInput, deviceGuid);
                var createdHost = host;
                DeviceInfo deviceInfo = host.Info;

                bool isXInputDevice = false;
                if (_xinputEnabled) {
                    // With XInput enabled, XInput devices are disposed and skipped entirely, so
                    // none of them reaches the result.
                    isXInputDevice = DeviceIdMatcher.IsXInputDevice(deviceInfo.DevicePath, StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
                    if (isXInputDevice) {
                        host.Dispose();
                        continue;
                    }
                }

                // A device with a path gets a SHA-256-derived Guid of that path, otherwise its
                // DirectInput instance GUID; this id is what matches a device to an existing
                // entry.
                Guid instanceId = string.IsNullOrEmpty(deviceInfo.DevicePath)
                    ? device.InstanceGuid
                    : MiscTools.CreateGuidHashSHA256(deviceInfo.DevicePath);

                bool alreadyExists = false;
                // If a known entry has the same instanceId, its already-acquired host replaces the
                // new one, so the rebuilt joystick reads from the original host.
                lock (_lock) {
                    if (_joystickData != null) {
                        for (int j = 0; j < _joystickData.Count; j++) {
                            if (_joystickData[j] == null || _joystickData[j].instanceId != instanceId) continue;
                            host = _joystickData[j].InputData.host;
                            alreadyExists = true;
                            break;
                        }
                    }
                }

                var joystick = new DeviceInputEvent(new ControllerStateHolder(host, _updateLoopSetting), _getHardwareJoystickMap_InputManager);
                joystick.mapper = device;
                joystick.deviceIdentifier = device.DeviceIdentifier;
                joystick.instanceId = instanceId;
                joystick.fallbackName = StringTools.SanitizeDeviceString(device.ProductName);
                joystick.guidSeed = device.ProductGuid;
                joystick.connectionState = (ButtonSlot) device.SlotType;
                InputState capabilities = host.Capabilities;
                joystick.hardwareIndex = deviceInfo.ProductId;
                joystick.isVirtual = isXInputDevice;
                // If reading DeviceIndex throws, the index falls back to 0.
                try {
                    joystick.index = deviceInfo.DeviceIndex;
                } catch (Exception) {
                    joystick.index = 0;
                }
                joystick.hardwareAxisCount = capabilities.AxisCount;
                joystick.ButtonCount = capabilities.ButtonCount;
                joystick.HatCount = capabilities.HatCount;
                // LoadDeviceInfo writes definitionTag straight into the joystick through the out
                // argument.
                LoadDeviceInfo(joystick, deviceInfo, out joystick.definitionTag);

                try {
                    string productName;
                    try {
                        // If the name cannot be read from the device info, the sanitized
                        // DirectInput product name is used instead.
                        productName = deviceInfo.ProductName;
                    } catch {
                        productName = joystick.fallbackName;
                    }
                    int x, y, z;
                    // For devices that SpecialDevices flags for relative-to-absolute conversion,
                    // the x, y and z ranges and the timeout are queued on the input data. Any
                    // exception here is swallowed, so the device is still added.
                    if (SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort) deviceInfo.VendorId, (ushort) deviceInfo.ProductId, productName) &&
                        SpecialDevices.GetRelativeAxisRanges((ushort) deviceInfo.VendorId, (ushort) deviceInfo.ProductId, productName, out x, out y, out z)) {
                        joystick.InputData.QueueEvent(x, y, z, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort) deviceInfo.VendorId, (ushort) deviceInfo.ProductId, productName));
                    }
                } catch (Exception) {
                }

                if (!alreadyExists) {
                    IList<DeviceObject> deviceObjects = host.GetObjects();
                    if (deviceObjects != null) {
                        for (int j = 0; j < deviceObjects.Count; j++) {
                            // Each wide-range object sets the same range of -65535 to 65535, so
                            // one such object is enough to widen the range.
                            if ((deviceObjects[j].Instance.Flags & ObjectFlags.WideRange) == 0) continue;
                            host.Info.AxisRange = new ValueRange(-65535, 65535);
                        }
                    }
                    // Only a newly created host is configured and acquired: hook disabled,
                    // background non-exclusive cooperative level on _windowHandle, then Acquire. A
                    // reused host keeps its earlier setup.
                    host.Info.HookState = HookState.Disabled;
                    host.SetCooperativeLevel(_windowHandle, CooperativeFlags.Background | CooperativeFlags.NonExclusive);
                    host.Acquire();
                }

                // Here createdHost is the extra host opened above; the reused host in use stays
                // open.
                if (alreadyExists) createdHost.Dispose();

                // Known devices are added again as well, so the result lists every non-skipped
                // device that enumerated without error.
                result.Add(new DeviceGroup(joystick, device));
            } catch (Exception) {
            }
        }
        return result;
    }

    private void InitializeDevices() {
        // The first enumeration runs synchronously on the calling thread, and its list goes
        // straight to ReadJoysticks.
        ReadJoysticks(EnumerateJoysticks());
    }
}
