/*
 * Enumerates DirectInput joysticks, wraps each in a BridgedJoystick and feeds their input to
 * callers through the data update delegate. BuildJoystickList turns the fetched device identities
 * into configured joysticks, and ApplyJoystickList initializes them and swaps them in as the
 * current list. The joysticks list and joystickCount are shared with UpdateControllerData and are
 * only read or replaced under syncLock. Update drives a timer and an asynchronous device-count
 * check that set deviceChanged, and the system connect and disconnect callbacks set the same flag.
 * Initialize must run before Update or the system callbacks, because it creates the timer they
 * use.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Config;

/// <summary>
/// DirectInput PlatformInputManager.
/// </summary>
internal partial class JoystickInputManager : PlatformInputManager, IInputSource2 {

    /// <summary>
    /// Passed to SetCooperativeLevel when a newly found device is acquired in BuildJoystickList.
    /// </summary>
    private IntPtr WindowHandle;
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
    /// <summary>
    /// Replaced as a whole by ApplyJoystickList rather than edited in place. UpdateControllerData
    /// scans only the first joystickCount entries, so the two fields are set together under
    /// syncLock.
    /// </summary>
    private List<BridgedJoystick> joysticks;
    private int joystickCount;
    private ControllerRegistry pollState;
    /// <summary>
    /// Set by the system device callbacks and by UpdateTimerState when the device-count check
    /// reports true.
    /// </summary>
    private bool deviceChanged;
    /// <summary>
    /// When true, BuildJoystickList skips any device that DeviceNameMatcher identifies as XInput. A
    /// change made through UseXInput applies only to the next enumeration.
    /// </summary>
    private bool isAutoAssignEnabled;
    private UpdateLoopSetting updateLoopSetting;
    private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
    private PlatformInputManager primaryManager;
    private TimerRealTime timer;
    /// <summary>
    /// Runs HasDeviceCountChanged asynchronously. UpdateTimerState starts it when the timer elapses
    /// and reads Result once the check completes.
    /// </summary>
    private ObservableValue<bool> pauseGate;
    private DeviceChangeTracker changeTracker;
    /// <summary>
    /// Holds the number of joysticks in the last applied list whose HasProductName is true. This
    /// count is handed to changeTracker.
    /// </summary>
    private int lastChangeCount;
    private int lastDeviceCount;
    private ObservableValue<List<DeviceInfo>> deviceCache;
    private readonly object syncLock = new object();

    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
    private Func<int> newJoystickIdFactory;

    /// <summary>
    /// Platform type.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override InputSource inputSourceType {
        get {
            return InputSource.DirectInput;
        }
    }

    /// <summary>
    /// Gets the primary input manager.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override PlatformInputManager primaryInputManager {
        get {
            return primaryManager;
        }
    }

    /// <summary>
    /// The input source that acquires the device's data.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IInputSource inputSource {
        get {
            // A new wrapper is created on every read, so separate reads never return the same
            // instance.
            return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
        }
    }

    /// <summary>
    /// Enables support for XInput controllers.
    /// </summary>
    public bool UseXInput {
        set {
            isAutoAssignEnabled = value;
        }
    }

    /// <summary>
    /// Instantiates the DirectInput joystick input manager.
    /// </summary>
    public JoystickInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        // If any step fails, OnDestroy runs before the exception is rethrown. Because OnDestroy
        // null-checks each member, it works on a partly built instance.
        try {
            this.updateLoopSetting = updateLoopSetting;
            isAutoAssignEnabled = useXInput;
            WindowHandle = windowHandle;

            hardwareMapFactory = getHardwareJoystickMap_InputManager;
            newJoystickIdFactory = getNewJoystickId;

            primaryManager = this;
            directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
            // The delegate is cached once, so GetInputDataUpdateDelegate returns the same instance
            // on every call.
            inputDataUpdateDelegate = UpdateControllerData;
            changeTracker = new DeviceChangeTracker();
            pauseGate = new ObservableValue<bool>(true, HasDeviceCountChanged);
            deviceCache = new ObservableValue<List<DeviceInfo>>(true, GetConnectedJoysticks);
            // RefreshDevices is the last step, after the tracker, gate and device cache it may
            // rely on have been created.
            RefreshDevices();
        } catch(Exception ex) {
            // Just in case there is an error in the constructor, shut everything down.
            OnDestroy();
            throw ex;
        }
    }

    /// <summary>
    /// Initializes the platform input manager.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void Initialize() {
        // The timer is created and started here, before the first enumeration.
        // SystemDeviceConnected and SystemDeviceDisconnected would fail on a null timer if they
        // ran before Initialize.
        pollState = new ControllerRegistry();
        timer = new TimerRealTime(1d);
        timer.Start();
        RefreshJoysticks();
    }

    /// <summary>
    /// Update method.
    /// </summary>
    /// <param name="updateLoop">Update loop.</param>
    [CustomObfuscation(rename=false)]
    public override void Update(UpdateLoopType updateLoop) {
        // Timer and gate state are advanced first, then the pending-refresh step runs, then the
        // joystick updates.
        UpdateTimerState();
        ProcessPendingRefresh();
        UpdateJoysticks();
    }

    /// <summary>
    /// Destroys the platform input manager.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void OnDestroy() {
        // The observables are released first. The early return covers the case where no joystick
        // list was ever applied, such as a failure in the constructor.
        if(deviceCache != null) deviceCache.ReleaseResources();
        if(pauseGate != null) pauseGate.ReleaseResources();
        if(joysticks == null) return;

        // destroy all controller objects
        lock(syncLock) {
            // Teardown runs under syncLock, so UpdateControllerData cannot read a joystick while
            // it is being disconnected and released.
            for(int i = 0; i < joysticks.Count; i++) {
                if(joysticks[i] == null) continue;
                joysticks[i].DisconnectSafely();
                joysticks[i].ReleaseResources();
            }
        }
    }

    /// <summary>
    /// Gets the data update delegate. The delegate passed must be called every frame to update controller data.
    /// </summary>
    /// <returns>The data update delegate.</returns>
    [CustomObfuscation(rename=false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return inputDataUpdateDelegate;
    }

    /// <summary>
    /// Update the controller data. Fills the data of the joystick with the given input manager id.
    /// </summary>
    /// <param name="inputManagerId">Input manager identifier.</param>
    /// <param name="data">Update data.</param>
    [CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        lock(syncLock) {
            // Linear search by inputManagerId. The first matching joystick fills the data and the
            // method returns at once.
            for(var i = 0; i < joystickCount; i++) {
                if(joysticks[i].inputManagerId != inputManagerId) continue;
                joysticks[i].FillData(data);
                return;
            }
        }
        // Reached only when no joystick matched. The data is left untouched and an error is
        // logged.
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    /// <summary>
    /// Callback when hardware device has been attached.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected() {
        // Raising the flag and restarting the timer resets the periodic check cycle before the
        // event subscribers are notified.
        deviceChanged = true;
        timer.Start();
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    /// <summary>
    /// Callback when hardware device has been removed.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() {
        deviceChanged = true;
        timer.Start();
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
        // does nothing
    }

    [CustomObfuscation(rename=false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        return null; // does not support unified mouse
    }

    [CustomObfuscation(rename=false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null; // does not support unified keyboard
    }

    /// <summary>
    /// Updates the delay timer.
    /// </summary>
    private void UpdateTimerState() {
        // While the device-count check is running, nothing happens until it completes. After that
        // it waits until both the timer and the device cache have stopped, flags a change if the
        // result was true, and restarts the timer. For example, the timer elapses and the gate
        // starts; a few frames later the gate completes with true, so deviceChanged is set and the
        // timer runs again.
        if(pauseGate.IsRunning) {
            if(!pauseGate.CheckCompleted()) return;
            if(timer.running) return;
            if(deviceCache.IsRunning) return;
            if(pauseGate.Result) deviceChanged = true;
            timer.Start();
            return;
        }
        if(!timer.running) {
            timer.Start();
            return;
        }
        // With no check in flight, a true result from timer.Update means the interval has elapsed,
        // so the next device-count check begins.
        if(timer.Update()) pauseGate.Start();
    }

    /// <summary>
    /// Every identity is handled inside its own try block, so a device that throws at any step is
    /// left out of the result and the rest are still processed.
    /// </summary>
    private List<DeviceInfo> BuildJoystickList() {
        List<DeviceInfo> devices = new List<DeviceInfo>();

        IList<JoystickIdentity> identities = FetchDevices();
        int count = identities.Count;
        for(int i = 0; i < count; i++) {
            if(identities[i] == null) continue;
            try {
                JoystickIdentity identity = identities[i];
                Guid instanceGuid = identity.InstanceGuid;

                DirectInputDevice device = new DirectInputDevice(directInput, instanceGuid);
                global::DeviceInfo properties = device.Properties;

                bool nameMatches = false;
                if(isAutoAssignEnabled) {

                    // Check if name is XInput
                    nameMatches = DeviceNameMatcher.IsXInputDevice(
                        properties.DevicePath,
                        Rewired.Utils.StringTools.SanitizeDeviceString(identity.ProductName),
                        string.Empty,
                        identity.ProductGuid
                        );
                    if(nameMatches) continue; // skip XInput devices
                }

                // A Guid hashed with SHA-256 from the device path gives the same id on each
                // enumeration while the path stays the same. Devices without a path use their
                // DirectInput instance Guid instead.
                Guid id = !string.IsNullOrEmpty(properties.DevicePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(properties.DevicePath) : identity.InstanceGuid;

                // Reuse the device of a joystick that is already connected
                bool isExisting = false;
                // A joystick already in the current list keeps its DirectInputDevice. isExisting
                // then skips the range, mode and acquire setup further down.
                lock(syncLock) {
                    if(joysticks != null) {
                        for(int j = 0; j < joysticks.Count; j++) {
                            if(joysticks[j] == null || joysticks[j].InstanceGuidBacking != id) continue;
                            device = joysticks[j].InputBuffer.Owner;
                            isExisting = true;
                            break;
                        }
                    }
                }

                // A fresh BridgedJoystick and input buffer are built even for a reused device, and
                // ApplyJoystickList later replaces the old list with these.
                BridgedJoystick joystick = new BridgedJoystick(new ControllerInputBuffer(device, updateLoopSetting), hardwareMapFactory);
                joystick.Identity = identity;
                joystick.InstanceName = identity.InstanceName;
                joystick.InstanceGuidBacking = id;
                joystick.FallbackName = Rewired.Utils.StringTools.SanitizeDeviceString(identity.ProductName);
                joystick.HardwareGuid = identity.ProductGuid;
                joystick.Kind = (JoystickElementCode)identity.DeviceType;

                AxisCalibration capabilities = device.Capabilities;
                joystick.Index = properties.ProductId;
                joystick.IsCalibrated = nameMatches;
                try {
                    // Reading DeviceFlags can throw, and in that case the flags fall back to 0.
                    joystick.Flags = properties.DeviceFlags;
                } catch(Exception) {
                    joystick.Flags = 0;
                }
                joystick.BaseAxisCount = capabilities.AxisCount;
                joystick.BaseButtonCount = capabilities.ButtonCount;
                joystick.HatCount = capabilities.PovCount;
                LoadControllerMap(joystick, properties, out joystick.DefinitionMatchTag);

                try {
                    string productName;
                    try {
                        productName = properties.ProductName;
                    } catch {
                        productName = joystick.FallbackName;
                    }

                    int axisRange_min, axisRange_max, axisRange_resolutionThreshold;
                    // Conversion from relative to absolute axes is configured only when
                    // SpecialDevices both requires it for this vendor, product and name and
                    // supplies the ranges. Any exception leaves the buffer without a pending
                    // update.
                    if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, productName) &&
                        SpecialDevices.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, productName, out axisRange_min, out axisRange_max, out axisRange_resolutionThreshold)) {
                        joystick.InputBuffer.SetPendingUpdate(axisRange_min, axisRange_max, axisRange_resolutionThreshold, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, productName));
                    }
                } catch(Exception) {
                }

                // Only devices that are new to this manager are configured. Every object flagged
                // Absolute causes the range to be set to -65535..65535. Then the axis mode is set
                // and the device is acquired non-exclusively in the background.
                if(!isExisting) {
                    IList<RawDeviceAxis> deviceObjects = device.GetObjects();
                    if(deviceObjects != null) {
                        for(int j = 0; j < deviceObjects.Count; j++) {
                            if((deviceObjects[j].ObjectInfo.Flags & AxisFlags.Absolute) == 0) continue;
                            device.Properties.Range = new AxisRange2(-65535, 65535);
                        }
                    }
                    device.Properties.AxisMode = BinaryState.Inactive;
                    device.SetCooperativeLevel(WindowHandle, DeviceOpenFlags.NonExclusive | DeviceOpenFlags.Background);
                    device.Acquire();
                }

                // A device is added only when every earlier step succeeded.
                devices.Add(new DeviceInfo(joystick, identity));
            } catch(Exception) {
            }
        }

        return devices;
    }

    private void RefreshJoysticks() {
        // A synchronous refresh that enumerates the devices and applies the new list at once.
        ApplyJoystickList(BuildJoystickList());
    }

    /// <summary>
    /// Assigns devices.
    /// </summary>
    /// <param name="newDevices">New devices.</param>
    private void ApplyJoystickList(List<DeviceInfo> newDevices) {
        List<BridgedJoystick> newJoysticks = new List<BridgedJoystick>();

        lastChangeCount = 0;
        int deviceCount = newDevices != null ? newDevices.Count : 0;
        for(int i = 0; i < deviceCount; i++) {
            if(newDevices[i] == null) continue;
            // Null and incomplete entries are skipped. A joystick whose Initialize2 throws is also
            // dropped from the new list.
            if(!newDevices[i].IsComplete) continue;
            try {
                BridgedJoystick joystick = newDevices[i].Joystick;
                joystick.Initialize2();
                if(joystick.HasProductName) lastChangeCount++;
                newJoysticks.Add(joystick);
            } catch(Exception) {
            }
        }
        changeTracker.SetLastValue(lastChangeCount);

        // Under the lock, ids are assigned using the old count, info events are raised for each
        // new joystick, the two lists are synced in both directions and stale entries are removed.
        // Only then is the new list published, together with its count.
        lock(syncLock) {
            List<BridgedJoystick> oldJoysticks = joysticks;
            int newCount = newJoysticks.Count;
            AssignRewiredIds(joystickCount, newCount, oldJoysticks, newJoysticks);
            for(int i = 0; i < newCount; i++) {
                // The event field is checked on every pass, so the loop raises nothing when no
                // handler is attached.
                if(_UpdateControllerInfoEvent == null) continue;
                _UpdateControllerInfoEvent.Invoke(new UpdateControllerInfoEventArgs(newJoysticks[i]));
            }
            SyncJoysticks(oldJoysticks, newJoysticks, false);

            // Dispose any devices that no longer exist
            SyncJoysticks(newJoysticks, oldJoysticks, true);
            RemoveStaleJoysticks(newJoysticks, oldJoysticks);

            // Assign New List
            joysticks = newJoysticks;
            joystickCount = newJoysticks.Count;
        }
    }
}
