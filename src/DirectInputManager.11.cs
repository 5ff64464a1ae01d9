using UnityEngine;
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Internal;

internal partial class DirectInputManager : Rewired.PlatformInputManager, xaDFloCtnqValwXaEatqenbawCER {
    private const DeviceClass DefaultInputFlags = DeviceClass.GameController;
    private const DeviceEnumFlags DefaultSourceKind = DeviceEnumFlags.AttachedOnly;
    /// <summary>
    /// Window handle passed to SetCooperativeLevel when BuildJoystickList acquires a device that is
    /// not already tracked.
    /// </summary>
    private IntPtr windowHandle;
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
    /// <summary>
    /// Read and written under syncLock in OnDestroy, UpdateControllerData and BuildJoystickList, so
    /// the device list is never walked while another of these holds it.
    /// </summary>
    private List<JoystickDevice> joysticks;
    /// <summary>
    /// Reported as deviceCount, and it bounds the search in UpdateControllerData, so only the first
    /// joystickCount entries of joysticks can receive data.
    /// </summary>
    private int joystickCount;
    private ControllerMapRegistry joystickRegistry;
    /// <summary>
    /// Set by SystemDeviceConnected, SystemDeviceDisconnected, and PollConnectionState when a
    /// change check returns true.
    /// </summary>
    private bool deviceChangePending;
    private bool isInitialized;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    private Action<int, Rewired.ControllerDataUpdater> controllerDataUpdateDelegate;
    private Rewired.PlatformInputManager primaryManager;
    /// <summary>
    /// One-second real-time timer; in PollConnectionState, each time it elapses a new change check
    /// is started on changeNotifier.
    /// </summary>
    private Rewired.Utils.Classes.Utility.TimerRealTime pollTimer;
    /// <summary>
    /// Deferred result of HasDeviceChanges; PollConnectionState starts it, waits for it to complete
    /// and reads its Result.
    /// </summary>
    private DeferredValue<bool> changeNotifier;
    private int newJoystickCount;
    private int deviceCount2;
    /// <summary>
    /// Deferred result of GetConnectedJoystickInfos; while it is started, PollConnectionState does
    /// not act on a completed change check.
    /// </summary>
    private DeferredValue<List<DeviceInfo>> deviceQueue;
    private HotplugMonitor hotplugMonitor;
    private readonly object syncLock;
    private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getJoystickMap;
    private Func<int> getNewJoystickId;
    /// <summary>
    /// Write-only, and it sets the same flag as the constructor's useXInput; BuildJoystickList
    /// reads that flag to decide whether to run name matching.
    /// </summary>
    public bool XInputEnabled { set { this.isInitialized = value; } }
    public DirectInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
        // Created before the try block so that OnDestroy, called from the catch, can always lock
        // on it.
        this.syncLock = new object();
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.isInitialized = useXInput;
            this.windowHandle = windowHandle;
            this.getJoystickMap = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;

            this.primaryManager = this;
            this.directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
            this.controllerDataUpdateDelegate = this.UpdateControllerData;
            this.hotplugMonitor = new HotplugMonitor();
            // PollConnectionState uses both deferred values without null checks, so they must
            // exist before the first Update.
            this.changeNotifier = new DeferredValue<bool>(true, HasDeviceChanges);
            this.deviceQueue = new DeferredValue<List<DeviceInfo>>(true, GetConnectedJoystickInfos);
            this.RefreshDirectInputDevices();
        } catch(Exception ex) {
            // On any failure, OnDestroy releases what was already built; it null-checks
            // deviceQueue, changeNotifier and joysticks, so a partly built object is handled. The
            // exception is then thrown again.
            this.OnDestroy();
            throw ex;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount { get { return this.joystickCount; } }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.PlatformInputManager primaryInputManager { get { return this.primaryManager; } }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(this.directInput); } }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType { get { return Rewired.InputSource.DirectInput; } }
    
    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        // Must run before Update, because pollTimer is created here and PollConnectionState
        // dereferences it; the initial joystick list is then built and synced.
        this.joystickRegistry = new ControllerMapRegistry();
        this.pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0f);
        this.pollTimer.Start();
        this.InitializeJoysticks();
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // Order matters: connection polling may set deviceChangePending before pending changes are
        // processed, and joysticks are updated only after that.
        this.PollConnectionState();
        this.ProcessPendingChanges();
        this.UpdateJoysticks();
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // Deferred values are disposed first. Each non-null joystick is then detached from its
        // source and disposed under syncLock, so UpdateControllerData cannot read a device while
        // it is being torn down.
        if(this.deviceQueue != null) this.deviceQueue.Dispose();
        if(this.changeNotifier != null) this.changeNotifier.Dispose();
        if(this.joysticks != null) {
            lock(this.syncLock) {
                for(int i = 0; i < this.joysticks.Count; i++) {
                    if(this.joysticks[i] == null) continue;
                    this.joysticks[i].ResetSource();
                    this.joysticks[i].Dispose5();
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override System.Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() { return this.controllerDataUpdateDelegate; }
    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        // Linear search by inputManagerId; the first match fills data and returns early, and only
        // a miss reaches the log below. Example: if the entries have ids 3, 5 and 8, a request for
        // 5 is filled from the second entry.
        lock(this.syncLock) {
            for(int i = 0; i < this.joystickCount; i++) {
                if(this.joysticks[i].inputManagerId != inputManagerId) continue;
                this.joysticks[i].FillData(data);
                return;
            }
        }
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Flags the change and restarts the timer before raising the event, so the next timed
        // check is a full interval later.
        this.deviceChangePending = true;
        this.pollTimer.Start();
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        this.deviceChangePending = true;
        this.pollTimer.Start();
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {}

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }
    
    /// <summary>
    /// Acts as a small state machine. While a change check is running, it waits for completion. A
    /// completed check is acted on only if the timer is stopped and no device query is in progress;
    /// a true result then flags a pending change, and the timer restarts. With no check running, a
    /// stopped timer is started, and an elapsed timer starts a check.
    /// </summary>
    private void PollConnectionState() {
        if(this.changeNotifier.IsStarted) {
            if(!this.changeNotifier.TryComplete()) return;
            if(this.pollTimer.running || this.deviceQueue.IsStarted) return;
            if(this.changeNotifier.Result) {
                this.deviceChangePending = true;
            }
            this.pollTimer.Start();
            return;
        }

        if(!this.pollTimer.running) {
            this.pollTimer.Start();
            return;
        }

        if(this.pollTimer.Update()) {
            this.changeNotifier.Start();
        }
    }

    /// <summary>
    /// Enumerates DirectInput devices and wraps each one in a JoystickDevice paired with its
    /// enumeration entry. An exception on one device skips only that device.
    /// </summary>
    private List<DeviceInfo> BuildJoystickList() {
        List<DeviceInfo> ret = new List<DeviceInfo>();
        var devices = this.GetDirectInputDevices();
        int deviceCount = devices.Count;
        for(int i = 0; i < deviceCount; i++) {
            if(devices[i] == null) continue;
            try {
                var item = devices[i];
                Guid instanceGuid = item.InstanceGuid;

                var device = new DirectInputJoystick(this.directInput, instanceGuid);
                var info = device.Properties;

                bool hasCollections = false;
                // Name matching runs only when the XInput flag is set, and a matched device is
                // skipped entirely.
                if(this.isInitialized) {
                    hasCollections = NameMatcher.MatchesDeviceName(
                        info.InterfacePath,
                        Rewired.Utils.StringTools.SanitizeDeviceString(item.ProductName),
                        string.Empty,
                        item.ProductGuid
                    );
                }
                if(hasCollections) continue;
                // Identity key: a SHA-256-based guid of the interface path when one exists,
                // otherwise the DirectInput instance guid. The same path therefore yields the same
                // key on every enumeration.
                Guid instanceGuid2 = !string.IsNullOrEmpty(info.InterfacePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(info.InterfacePath) : item.InstanceGuid;
                bool isExisting = false;
                // If a tracked joystick has the same key, its existing source replaces the freshly
                // created device, and the setup for new devices below is skipped.
                lock(this.syncLock) {
                    if(this.joysticks != null) {
                        for(int j = 0; j < this.joysticks.Count; j++) {
                            if(this.joysticks[j] == null) continue;
                            if(this.joysticks[j].instanceGuidValue != instanceGuid2) continue;
                            device = this.joysticks[j].Owner.Source;
                            isExisting = true;
                            break;
                        }
                    }
                }
                var joystick = new JoystickDevice(new HidReportDecoder(device, this.updateLoopSetting), this.getJoystickMap);
                joystick.capabilities = item;
                joystick.devicePath = item.InstanceName;
                joystick.instanceGuidValue = instanceGuid2;
                joystick.fallbackName = Rewired.Utils.StringTools.SanitizeDeviceString(item.ProductName);
                joystick.baseGuid = item.ProductGuid;
                joystick.stateBuffer = (ConnectionKind)item.Type;
                var axisRange = device.Caps;
                joystick.productId = info.ProductId;
                joystick.isVirtual = hasCollections;
                try {
                    // Reading JoystickId may throw; in that case the slot falls back to 0.
                    joystick.slotIndex = info.JoystickId;
                } catch(Exception) {
                    joystick.slotIndex = 0;
                }
                joystick.baseAxisCount = axisRange.AxeCount;
                joystick.ButtonCount = axisRange.ButtonCount;
                joystick.HatCount = axisRange.PovCount;
                this.ApplyJoystickSettings(joystick, info, out joystick.serialNumber);
                try {
                    string instanceName;
                    // Uses the product name from the device properties if it can be read,
                    // otherwise the sanitized enumeration name.
                    try {
                        instanceName = info.ProductName;
                    } catch {
                        instanceName = joystick.fallbackName;
                    }
                    // For devices that SpecialDevices lists as needing relative-to-absolute axis
                    // conversion, the ranges and event timeout are registered on the owner. Any
                    // exception is swallowed, so the device is still added.
                    if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)info.VendorId, (ushort)info.ProductId, instanceName)) {
                        int deadZone, fuzz, flat;
                        if(Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)info.VendorId, (ushort)info.ProductId, instanceName, out deadZone, out fuzz, out flat)) {
                            joystick.Owner.SetPendingEvent(deadZone, fuzz, flat, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)info.VendorId, (ushort)info.ProductId, instanceName));
                        }
                    }
                } catch(Exception) { }

                // Runs only for devices not already tracked. If any object carries the Relative
                // flag, the device range is set to -65535..65535. The device is then given read
                // and write cooperative access on windowHandle and acquired.
                if(!isExisting) {
                    var buttons = device.GetObjects();
                    if(buttons != null) {
                        for(int k = 0; k < buttons.Count; k++) {
                            if((buttons[k].ObjectId.Flags & ElementFlags.Relative) != 0) {
                                device.Properties.Range = new AxisLimit(-65535, 65535);
                            }
                        }
                    }

                    device.Properties.VidPidLoadMethod = DeviceStatus.Unspecified;
                    device.SetCooperativeLevel(this.windowHandle, ModeFlags.ReadAccess | ModeFlags.WriteAccess);
                    device.Acquire();
                }
                ret.Add(new DeviceInfo(joystick, item));
            } catch(System.Exception) { // ignore any errors creating a joystick device
                continue; // skip the device
            }
        }
        return ret;
    }

    private void InitializeJoysticks() {
        // Builds a fresh list, including reused sources for tracked devices, and hands it to
        // SyncJoysticks.
        this.SyncJoysticks(this.BuildJoystickList());
    }
}
