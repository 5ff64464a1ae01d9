/*
 * Enumerates DirectInput game controllers, builds a connection record for each one, and rechecks
 * the system for device changes on a timer. The constructor creates the DirectInput object and two
 * background watchers: one reports whether devices changed, and the other builds the joystick
 * list. Initialize must run after that, because it creates the assigner and the one-second poll
 * timer that Update and the connect/disconnect handlers use. Each Update advances the
 * poll-and-rescan cycle, applies any pending refresh, and then updates joysticks. The devices list
 * is shared between data filling, teardown and record building, and each of these reads it under
 * syncLock.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.HID;

internal partial class DirectInputPlatformManager : PlatformInputManager, IControllerInput {

    const ControllerLoopMode defaultLoopMode = ControllerLoopMode.Default;
    const InputSourceKind defaultInputSourceKind = InputSourceKind.DirectInput;

    IntPtr windowHandle; // the window handle
    Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput; // DirectInput object
    /// <summary>
    /// Connection records for the controllers. Filling input data scans only the first
    /// connectedDeviceCount entries, while teardown and record building walk every non-null entry.
    /// </summary>
    List<ControllerConnectionArgs> devices;
    int connectedDeviceCount;
    ControllerAssigner assigner;
    /// <summary>
    /// Set by a rescan that found a change and by system connect or disconnect notifications, to
    /// ask for a device refresh.
    /// </summary>
    bool refreshPending;
    /// <summary>
    /// Holds the useXInput choice. When true, BuildDeviceRecords skips devices that the name
    /// matcher recognises as XInput.
    /// </summary>
    bool allowUpdates;
    UpdateLoopSetting updateLoopSetting;
    Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
    PlatformInputManager primaryManager;
    Rewired.Utils.Classes.Utility.TimerRealTime pollTimer;
    /// <summary>
    /// Background check running HasDeviceChanged. ProcessPendingChanges copies its Result into
    /// refreshPending once the check has finished.
    /// </summary>
    IDeviceWatcher<bool> rescanFlag;
    DeviceChangeTracker deviceChangeTracker;
    int newDeviceCount;
    int lastDeviceCount;
    /// <summary>
    /// Background builder running GetJoystickList. While it is running, ProcessPendingChanges
    /// delays concluding a rescan.
    /// </summary>
    IDeviceWatcher<List<JoystickEntry>> deviceRecordCache;
    readonly object syncLock;
    Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> joystickMapFactory;
    Func<int> nextJoystickIdProvider;

    /// <summary>
    /// Only writes allowUpdates, so it changes which devices are skipped in later record builds and
    /// leaves existing records alone.
    /// </summary>
    public bool UseXInput { set { allowUpdates = value; } } // use XInput instead of DirectInput on supported controllers

    // Constructors

    public DirectInputPlatformManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        // Created outside the try, so the lock used by OnDestroy in the failure path always has an
        // object to lock on.
        syncLock = new object();
        try {
            this.updateLoopSetting = updateLoopSetting; // get the reference to the user's update loop setting
            allowUpdates = useXInput;
            this.windowHandle = windowHandle;
            joystickMapFactory = getHardwareJoystickMap_InputManager;
            nextJoystickIdProvider = getNewJoystickId;
            primaryManager = this;
            directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput(); // create the DirectInput object
            // Cached once, so GetInputDataUpdateDelegate hands out the same delegate instance on
            // every call.
            inputDataUpdateDelegate = UpdateControllerData;
            deviceChangeTracker = new DeviceChangeTracker();
            rescanFlag = new IDeviceWatcher<bool>(true, HasDeviceChanged);
            deviceRecordCache = new IDeviceWatcher<List<JoystickEntry>>(true, GetJoystickList);

            RequestDeviceRefresh();

        } catch (Exception ex) {
            // Dispose of resources
            OnDestroy();
            throw ex;
        }
    }

    #region Overrides

    [CustomObfuscation(rename = false)]
    public override int deviceCount {
        // Reports the connected count, which can differ from the length of the devices list.
        get { return connectedDeviceCount; }
    }

    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager {
        get { return primaryManager; }
    }

    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource {
        // Wraps the same DirectInput object in a new wrapper on every access.
        get { return new InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput); }
    }

    [CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType {
        get { return Rewired.InputSource.DirectInput; }
    }


    #endregion

    #region Setup/Update

    [CustomObfuscation(rename = false)]
    public override void Initialize() {
        assigner = new ControllerAssigner();
        pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0); // update every 1 second
        pollTimer.Start();
        // Builds the device records synchronously on the calling thread, then hands the list to
        // RefreshJoysticks.
        RefreshDevices();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {
        // Runs in this order so that a change found by the timer-driven rescan can set
        // refreshPending before the refresh step reads it in the same Update.
        ProcessPendingChanges();
        ProcessPendingRefresh();
        UpdateJoysticks();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // release the device watchers
        if (deviceRecordCache != null) { deviceRecordCache.ReleaseResources(); }
        if (rescanFlag != null) { rescanFlag.ReleaseResources(); }

        // Dispose of any Devices
        if (devices != null) {
            // Locking here keeps UpdateControllerData from reading records while they are being
            // released.
            lock (syncLock) {
                for (int i = 0; i < devices.Count; i++) {
                    if (devices[i] == null) continue;
                    devices[i].PollDevice();
                    devices[i].ReleaseResources();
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
        lock (syncLock) { // needs to be locked
            // Returns after the first record whose inputManagerId matches. For example, with three
            // connected devices and an id matching none of them, the loop ends and the error below
            // is logged.
            for (int i = 0; i < connectedDeviceCount; i++) {
                if (devices[i].inputManagerId == inputManagerId) {
                    devices[i].FillData(data);
                    return;
                }
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Requests a refresh and starts the poll timer, then raises the connected event if a
        // handler is attached.
        refreshPending = true;
        pollTimer.Start();
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        // Same as the connect path, but raises the disconnected event.
        refreshPending = true;
        pollTimer.Start();
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    #endregion

    #region Unused

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }
    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() { return null; }
    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() { return null; }

    #endregion

    // Devices

    void ProcessPendingChanges() {

        // Two-phase cycle. While a rescan is running, nothing happens until it has finished, the
        // timer is stopped and the record builder is idle; then the result is promoted and the
        // timer starts again. Otherwise the timer is kept running, and each time it elapses a new
        // rescan starts.
        if (rescanFlag.IsRunning) {
            // wait for the device check to finish
            if (!rescanFlag.IsFinished()) return;
            if (pollTimer.running) return;
            if (deviceRecordCache.IsRunning) return;
            // if the check found a change, update devices
            if (rescanFlag.Result) {
                refreshPending = true;
            }
            pollTimer.Start();

        } else {
            // Check for device changes again when the timer has elapsed
            if (pollTimer.running) {
                // Update returns true when the one-second period has elapsed.
                if (pollTimer.Update()) {
                    rescanFlag.Start();
                }
            } else {
                pollTimer.Start();
            }
        }

    }

    List<JoystickEntry> BuildDeviceRecords() {

        var ret = new List<JoystickEntry>();

        // Get all DirectInput devices
        IList<DeviceInstance> directInputDevices = FetchDevices();
        int devicesCount = directInputDevices.Count;

        for (int i = 0; i < devicesCount; i++) {

            // A null entry is skipped, and an exception anywhere in the body below drops only that
            // device from the result.
            if (directInputDevices[i] == null) continue;

            try {

                DeviceInstance dev = directInputDevices[i];

                // get the device guid
                Guid guid = dev.InstanceGuid;

                // create a temporary joystick
                DirectInputDevice joystick = new DirectInputDevice(directInput, guid);

                DeviceDescriptor properties = joystick.Properties;

                bool isXInputDevice = false;
                if (allowUpdates) {
                    // The product name is sanitized before matching, in the same way deviceName is
                    // sanitized below.
                    isXInputDevice = DeviceNameMatcher.IsXInputDevice(properties.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(dev.ProductName), string.Empty, dev.ProductGuid);
                    if (isXInputDevice) continue; // handled through XInput, so ignore
                }

                // The device identity is a SHA-256-derived GUID of the interface path, or the
                // instance GUID when no path is available. Existing records are matched on this
                // value.
                Guid productGuid = (!string.IsNullOrEmpty(properties.InterfacePath)) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(properties.InterfacePath) : dev.InstanceGuid;

                bool alreadyAcquired = false;

                // Check if it's already in the list, reuse the already created joystick
                lock (syncLock) {
                    if (devices != null) {
                        for (int j = 0; j < devices.Count; j++) {
                            if (devices[j] == null) continue;
                            if (devices[j].instanceGuidValue == productGuid) {
                                joystick = devices[j].mapContainer.Source;
                                alreadyAcquired = true;
                                break;
                            }
                        }
                    }
                }

                // create the device record
                ControllerConnectionArgs args = new ControllerConnectionArgs(new ButtonStateBuffer(joystick, updateLoopSetting), joystickMapFactory);

                args.joystickMap = dev;
                args.bridgedName = dev.InstanceName;
                args.instanceGuidValue = productGuid;
                args.deviceName = Rewired.Utils.StringTools.SanitizeDeviceString(dev.ProductName);
                args.hashSeed = dev.ProductGuid;
                args.hardwareInfo = (HardwareKind)dev.Type;

                DeviceCapabilities caps = joystick.Capabilities;

                args.vendorId = properties.ProductId;
                args.hasHardwareMap = isXInputDevice;
                try {
                    // Reading JoystickId can throw, in which case the source index falls back to
                    // 0.
                    args.sourceIndex = properties.JoystickId;
                } catch (Exception) {
                    args.sourceIndex = 0;
                }
                args.sourceAxisCount = caps.AxeCount;
                args.ButtonCount = caps.ButtonCount;
                args.HatCount = caps.PovCount;

                ResolveDeviceName(args, properties, out args.hardwareDescription);

                // convert relative axes to absolute on devices that need it
                try {
                    string productName;
                    try {
                        productName = properties.ProductName;
                    } catch {
                        productName = args.deviceName;
                    }

                    int minAxisValue, maxAxisValue, centerAxisValue;
                    if (SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, productName) &&
                        SpecialDevices.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, productName, out minAxisValue, out maxAxisValue, out centerAxisValue)) {
                        args.mapContainer.QueueEvent(minAxisValue, maxAxisValue, centerAxisValue, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, productName));
                    }
                } catch (Exception) { }

                // set up a newly created joystick
                if (!alreadyAcquired) {
                    IList<IDeviceObject> objects = joystick.GetObjects();
                    if (objects != null) {
                        for (int j = 0; j < objects.Count; j++) {
                            if ((objects[j].ObjectId.Flags & DeviceObjectFlags.Axis) != 0) {
                                joystick.Properties.Range = new AxisRange(-65535, 65535);
                            }
                        }
                    }
                    joystick.Properties.AxisMode = AxisCalibrationMode.Absolute;

                    // set cooperative level
                    joystick.SetCooperativeLevel(windowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                    joystick.Acquire();
                }

                // add the device record to the list
                ret.Add(new JoystickEntry(args, dev));

            } catch (Exception) {
            }
        }
        return ret;
    }

    void RefreshDevices() {
        // Runs synchronously, unlike the watcher-driven path that builds records in the
        // background.
        RefreshJoysticks(BuildDeviceRecords());
    }
}
