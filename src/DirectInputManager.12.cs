/*
 * Connects DirectInput game controllers to Rewired's platform input manager. It lists the attached
 * devices, builds a JoystickEntry for each one, and feeds per-device data to callers through a
 * cached update delegate. The constructor creates the DirectInput object and two PendingValue
 * workers: one runs HasJoystickCountChanged and the other runs GetJoystickInfos. It then refreshes
 * the device list. Initialize must run before Update or the system-device callbacks, because it
 * creates the one-second refreshTimer that those paths start and poll. connectedJoysticks is read
 * and changed under syncLock in teardown, in data filling and in list building.
 */
#pragma warning disable 0414,0649,1591

internal partial class DirectInputManager : Rewired.PlatformInputManager, IInputSource2 {

    private const DeviceType GameControllerType = DeviceType.GameControl;
    private const DeviceEnumFilter EnumFilter = DeviceEnumFilter.AttachedOnly;

    private nint windowHandle;
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
    private System.Collections.Generic.List<DirectInputManager.JoystickEntry> connectedJoysticks;
    private int joystickCount;
    private DirectInputManager.ControllerAssigner assigner;
    private bool devicesChanged;
    /// <summary>
    /// Set from useXInput or UseXInput. When true, BuildJoystickList drops every device that
    /// NameMatcher identifies as XInput.
    /// </summary>
    private bool forceUpdate;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    private System.Action<int, Rewired.ControllerDataUpdater> updateDelegate;
    private Rewired.PlatformInputManager primaryManager;
    /// <summary>
    /// Paces the background joystick-count check in CheckDeviceChanges. Device notifications
    /// restart it.
    /// </summary>
    private Rewired.Utils.Classes.Utility.TimerRealTime refreshTimer;
    private PendingValue<bool> changePending;
    private int activeJoystickCount;
    private int lastJoystickCount;
    private PendingValue<System.Collections.Generic.List<DirectInputManager.DeviceSnapshot>> deviceInfoCache;
    private DirectInputManager.DeviceChangeDetector deviceLookup;
    /// <summary>
    /// Guards connectedJoysticks for every reader and writer in this class.
    /// </summary>
    private readonly object syncLock;
    private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;
    private System.Func<int> getNewJoystickId;

    /// <summary>
    /// Writes forceUpdate only, so the change affects the next device enumeration and not joysticks
    /// already built.
    /// </summary>
    public bool UseXInput {
        set {
            this.forceUpdate = value;
        }
    }

    public DirectInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId) {
        // Created before the try so that OnDestroy, called from the catch, has a lock object even
        // when construction fails partway.
        syncLock = new object();
        try {
            this.updateLoopSetting = updateLoopSetting;
            forceUpdate = useXInput;
            this.windowHandle = windowHandle;
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;
            primaryManager = this;
            directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
            updateDelegate = this.UpdateControllerData;
            deviceLookup = new DirectInputManager.DeviceChangeDetector();
            changePending = new PendingValue<bool>(true, HasJoystickCountChanged);
            deviceInfoCache = new PendingValue<System.Collections.Generic.List<DirectInputManager.DeviceSnapshot>>(true, GetJoystickInfos);
            RefreshDevices();
        } catch(System.Exception e) {
            // OnDestroy null-checks each field, so it releases whatever was created before the
            // exception, and the exception is then rethrown.
            OnDestroy();
            throw e;
        }
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override int deviceCount {
        get
        {
            return joystickCount;
        }
    }
    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.PlatformInputManager primaryInputManager {
        get
        {
            return primaryManager;
        }
    }
    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IInputSource inputSource {
        get
        {
            // Allocates a new wrapper around the same DirectInput object on every read.
            return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
        }
    }
    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.InputSource inputSourceType {
        get
        {
            return Rewired.InputSource.DirectInput;
        }
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void Initialize() {
        assigner = new DirectInputManager.ControllerAssigner();
        // The 1.0 is the interval between background device-count checks.
        refreshTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.000000f);
        refreshTimer.Start();
        RebuildJoysticks();
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // Change detection runs first, so devices it flags can be handled by the pending-device
        // step before joysticks are updated in the same call.
        CheckDeviceChanges();
        ProcessPendingDevices();
        UpdateJoysticks();
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void OnDestroy() {
        // Stops both background workers before touching joysticks. Each non-null joystick is
        // unacquired and then disposed under the lock.
        if(deviceInfoCache != null) deviceInfoCache.Dispose();
        if(changePending != null) changePending.Dispose();
        if(connectedJoysticks != null) {
            lock(syncLock) {
                for(int i = 0; i < connectedJoysticks.Count; i++) {
                    if(connectedJoysticks[i] == null) continue;
                    connectedJoysticks[i].Unacquire();
                    connectedJoysticks[i].Dispose();
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return updateDelegate;
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        // Searches only the first joystickCount entries, so joystickCount must not exceed
        // connectedJoysticks.Count. The first matching entry fills the data and returns.
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                if(connectedJoysticks[i].inputManagerId != inputManagerId) continue;
                connectedJoysticks[i].FillData(data);
                return;
            }
        }
        // Reached only when no entry has this id. It is logged outside the lock.
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected() {
        // Restarting the timer pushes the next periodic check a full interval away, because this
        // notification already marks the devices as changed.
        devicesChanged = true;
        refreshTimer.Start();
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() {
        devicesChanged = true;
        refreshTimer.Start();
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    /// <summary>
    /// Intentionally empty; DirectInput joysticks keep no separate id here.
    /// </summary>
    [Rewired.CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {}

    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        // Returning null means this manager supplies no unified mouse source; the keyboard getter
        // below works the same way.
        return null;
    }

    [Rewired.CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    /// <summary>
    /// Acts as a small state machine. While the worker is idle, it starts the timer if it is
    /// stopped, or starts the worker once refreshTimer.Update() returns true. While the worker is
    /// busy, it waits for completion, for the timer to stop and for the info cache worker to go
    /// idle. Only then does a true result raise devicesChanged, and the timer is restarted.
    /// </summary>
    private void CheckDeviceChanges() {
        if(!changePending.IsRunning) {
            if(!refreshTimer.running) {
                refreshTimer.Start();
                return;
            }
            if(!refreshTimer.Update()) return;
            changePending.Start();
            return;
        }
        if(!changePending.IsComplete()) return;
        if(refreshTimer.running) return;
        if(deviceInfoCache.IsRunning) return;
        if(changePending.Result) {
            devicesChanged = true;
        }
        refreshTimer.Start();
    }

    private System.Collections.Generic.List<DirectInputManager.DeviceSnapshot> BuildJoystickList() {
        var snapshots = new System.Collections.Generic.List<DirectInputManager.DeviceSnapshot>();
        var devices = FetchDevices();
        var count = devices.Count;
        for(int i = 0; i < count; i++) {
            // Each device is processed inside its own try, so an exception anywhere drops only
            // that device from the result.
            if(devices[i] == null) continue; try {
            var device = devices[i];
            var deviceGuid = device.InstanceGuid;
            var source = new HardwareSource(directInput, deviceGuid);
            var descriptor = source.Descriptor;
            bool isXInputDevice = false;
            if(forceUpdate) {
                isXInputDevice = NameMatcher.IsXInputDevice(descriptor.InterfacePath,
                    Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
                // Skipped devices produce no snapshot at all.
                if(isXInputDevice) continue;
            }
            if(!string.IsNullOrEmpty(descriptor.InterfacePath)) {
                // The identity becomes a SHA-256-derived GUID of the interface path, so the same
                // physical path maps to the same GUID across enumerations. Without a path, the
                // instance GUID is kept.
                deviceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA256(descriptor.InterfacePath);
            }

            bool found = false;
            lock(syncLock) {
                if(connectedJoysticks != null) {
                    for(int j = 0; j < connectedJoysticks.Count; j++) {
                        if(connectedJoysticks[j] == null) continue;
                        // On a GUID match, the existing entry's source is reused. Because found is
                        // then set, the setup and Acquire at the end are skipped for an
                        // already-acquired device.
                        if(connectedJoysticks[j].DeviceGuid != deviceGuid) continue;
                        source = connectedJoysticks[j].MapData.Source;
                        found = true;
                        break;
                    }
                }
            }
            var entry = new DirectInputManager.JoystickEntry(new DirectInputManager.ButtonSnapshotBuffer(source, updateLoopSetting), getHardwareJoystickMap);
            entry.Instance = device;
            entry.InstanceName = device.InstanceName;
            entry.DeviceGuid = deviceGuid;
            entry.ProductName = Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName);
            entry.ProductGuid = device.ProductGuid;
            // A direct numeric cast from the DirectInput device type.
            entry.Kind = (DirectInputManager.JoystickKind)device.Type;
            var capabilities = source.Capabilities;
            entry.ProductId = descriptor.ProductId;
            entry.IsXInputDevice = isXInputDevice;
            // A failing Revision read falls back to 0 instead of discarding the device.
            try { entry.Revision = descriptor.Revision; } catch(System.Exception) { entry.Revision = 0; }
            entry.AxisCount = capabilities.AxisCount;
            entry.ButtonCount = capabilities.ButtonCount;
            entry.HatCount = capabilities.HatCount;
            ApplyControllerMapping(entry, descriptor, out entry.MappingName);
            try {
                string productName;
                // Falls back to the sanitized enumeration name when the descriptor cannot supply
                // one.
                try {
                    productName = descriptor.ProductName;
                } catch(System.Exception) {
                    productName = entry.ProductName;
                }
                int minValue; int maxValue; int deadZone;
                // Conversion applies only when the device both requires it and has known ranges.
                // Any exception here is ignored, and the device is kept without conversion.
                if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)descriptor.VendorId, (ushort)descriptor.ProductId, productName)
                    && Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)descriptor.VendorId, (ushort)descriptor.ProductId, productName, out minValue, out maxValue, out deadZone)) {
                    entry.MapData.SetRelativeAxisConversion(minValue, maxValue, deadZone, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)descriptor.VendorId, (ushort)descriptor.ProductId, productName));
                }
            } catch(System.Exception) {}
            if(!found) {
                var elements = source.GetElements();
                if(elements != null) {
                    for(int k = 0; k < elements.Count; k++) {
                        // Any element flagged Relative widens the descriptor's axis range to
                        // -65535..65535. Devices without relative elements keep their default
                        // range.
                        if((elements[k].Info.Flags & HidElementFlags.Relative) == 0) continue;
                        source.Descriptor.AxisRange = new AxisRange2(-65535, 65535);
                    }
                }
                source.Descriptor.AxisMode = AxisMode.Absolute;
                // Background plus NonExclusive lets input be read while the window is unfocused,
                // without blocking other readers.
                source.SetCooperativeLevel(windowHandle, HidAxisFlags.Background | HidAxisFlags.NonExclusive);
                source.Acquire();
            }

            // The snapshot pairs the new entry with its DirectInput device so later rebuilding can
            // use both.
            snapshots.Add(new DirectInputManager.DeviceSnapshot(entry, device));
            }catch(System.Exception) {}
        }
        return snapshots;
    }

    private void RebuildJoysticks() {
        // Enumerates and builds a fresh snapshot list, then passes it to the list-taking overload.
        RebuildJoysticks(BuildJoystickList());
    }
}
