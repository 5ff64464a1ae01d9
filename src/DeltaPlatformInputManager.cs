/*
 * Manages DirectInput joysticks for Rewired. It enumerates attached devices, wraps each one in a
 * BridgedJoystick, and passes per-controller data to callers through an update delegate. The
 * constructor opens DirectInput and builds two ResettableValue gates, one around HasDeviceChanges
 * and one around GetHardwareJoysticks. Initialize then starts a one-second real-time timer and
 * registers the first batch of joysticks. Connect and disconnect notifications mark the devices as
 * changed and restart that timer. The Joysticks list is shared by the data delegate, teardown and
 * the reconnect lookup, so each of those holds syncLock while reading it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Interfaces;
using Rewired.HID;
using Rewired.Utils.Classes.Utility;
using DirectInputApi = Rewired.Libraries.SharpDX.DirectInput;

internal partial class DeltaPlatformInputManager : PlatformInputManager, IPlatformInput {
  #region Constructors
  
	private const DeviceKind EnumerationKind=DeviceKind.All;
    private const DeviceFilter EnumerationFilter=DeviceFilter.AttachedOnly;

	
	
    /// <summary>
    /// Window handle passed to SetCooperativeLevel when a newly found device is acquired.
    /// </summary>
    private IntPtr WindowHandle;
    private DirectInputApi.DirectInput directInput;

	// contains all controller instances
    private List<BridgedJoystick> Joysticks;
    /// <summary>
    /// Count of entries in Joysticks that UpdateControllerData searches and that deviceCount
    /// reports.
    /// </summary>
    private Int32 deviceCount2;
    private ControllerMapRegistry assignmentPolicy;

    /// <summary>
    /// Set on system connect or disconnect, or when a finished refresh cycle returns true, to flag
    /// that the device set must be examined again.
    /// </summary>
    private Boolean devicesChanged;
    /// <summary>
    /// When true, devices recognized as XInput are left out of the joystick list; it comes from the
    /// useXInput argument or the UseXInput property.
    /// </summary>
    private Boolean skipInactive;
    private UpdateLoopSetting updateLoopSetting;
    private Action<Int32, ControllerDataUpdater> controllerDataUpdateDelegate;
    private PlatformInputManager primaryManager;
    private TimerRealTime refreshTimer;
    /// <summary>
    /// Gate around HasDeviceChanges; UpdateRefreshState triggers it when the timer elapses and
    /// reads its Value once it completes.
    /// </summary>
    private ResettableValue<Boolean> refreshGate;
    private Int32 deviceCheckRetries;
    private Int32 lastDeviceCount;
    private ResettableValue<List<DeviceInfo>> deviceRefreshGate;
    private DeviceCache deviceCacheState;


    private readonly object syncLock;
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareJoystickMapFactory;
    private Func<Int32> newJoystickIdProvider;

	
    public Boolean UseXInput {
        set {
			skipInactive = value;
        }
    }
	

	
    /// <summary>
    /// If any setup step throws, OnDestroy releases whatever was already created, and the exception
    /// is then thrown again to the caller.
    /// </summary>
    public DeltaPlatformInputManager(UpdateLoopSetting updateLoopSetting, Boolean useXInput, System.IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<Int32> getNewJoystickId) : base() {
        syncLock = new object();

        try {
            this.updateLoopSetting = updateLoopSetting;

			skipInactive = useXInput;

            this.WindowHandle = windowHandle;
            this.hardwareJoystickMapFactory = getHardwareJoystickMap_InputManager;
            this.newJoystickIdProvider = getNewJoystickId;
            // This manager acts as its own primary manager, and primaryInputManager returns it.
            primaryManager = this;
            this.directInput = new DirectInputApi.DirectInput();

            controllerDataUpdateDelegate=UpdateControllerData;
            this.deviceCacheState = new DeviceCache();
            this.refreshGate = new ResettableValue<Boolean>(true, HasDeviceChanges);
            this.deviceRefreshGate = new ResettableValue<List<DeviceInfo>>(true, GetHardwareJoysticks);
            RefreshDirectInputDevices();
        } catch (System.Exception ex) {
            OnDestroy();
            throw ex;
        }

    }
    #endregion Constructors

    
    #region Properties
    [CustomObfuscation(rename=false)]
    public override Int32 deviceCount { get { return this.deviceCount2; } }
    [CustomObfuscation(rename=false)]
    public override PlatformInputManager primaryInputManager { get { return this.primaryManager; } }
    /// <summary>
    /// Each read wraps the same DirectInput object in a new wrapper instance.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override IInputSource inputSource { get { return new InputSourceWrapper<DirectInputApi.DirectInput>(directInput); } }
    [CustomObfuscation(rename=false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }
    #endregion Properties

    #region Methods
    /// <summary>
    /// Must run after construction, because it creates the registry and the refresh timer that
    /// UpdateRefreshState and the connect handlers use; it then registers the joysticks attached at
    /// this moment.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void Initialize() {
        assignmentPolicy=new ControllerMapRegistry();
        this.refreshTimer = new TimerRealTime(1f);
        refreshTimer.Start();
        RegisterJoysticks();
    }
   


    /// <summary>
    /// Each frame, the timer and gate step runs before the device refresh, and the per-device
    /// update runs last.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void Update(UpdateLoopType updateLoop) {
        UpdateRefreshState();
        RefreshDeviceState();
        UpdateAllDevices();
    }
   

    /// <summary>
    /// Also called from a failed constructor, so every field is null-checked. The gates are
    /// disposed first; then, while holding syncLock, each joystick is polled once more and
    /// disposed, so UpdateControllerData never reads a joystick in the middle of disposal.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void OnDestroy() {
        if (this.deviceRefreshGate != null) this.deviceRefreshGate.Dispose();
        if (this.refreshGate != null) this.refreshGate.Dispose();

        if (this.Joysticks != null) {
            lock (this.syncLock) for (Int32 i = 0; i < this.Joysticks.Count; i++)
                    if (this.Joysticks[i] != null) {
					this.Joysticks[i].PollSource();
					this.Joysticks[i].Dispose3();
				}
        }
    }
    

    [CustomObfuscation(rename=false)]
    public override Action<Int32, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return this.controllerDataUpdateDelegate;
    }
    

    /// <summary>
    /// Searches the first deviceCount2 joysticks in order for a matching inputManagerId; the first
    /// match fills data and returns. If no entry matches, the loop ends, the lock is released and
    /// an error naming the id is logged.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void UpdateControllerData(Int32 inputManagerId, ControllerDataUpdater data) {
        lock(this.syncLock)
            for(Int32 i = 0; i < this.deviceCount2; i++)
                
                if(this.Joysticks[i].inputManagerId == inputManagerId) {
                    this.Joysticks[i].FillData(data);
                    return;
                }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }
    

    /// <summary>
    /// Connect and disconnect only flag the change, restart the timer and raise the event; the
    /// devices themselves are not rescanned here.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected() {
        this.devicesChanged= true;
        this.refreshTimer.Start();
        if (this._SystemDeviceConnectedEvent != null) this._SystemDeviceConnectedEvent();
    }
    

    [CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() {
        this.devicesChanged = true;
        this.refreshTimer.Start();
        if (this._SystemDeviceDisconnectedEvent != null) this._SystemDeviceDisconnectedEvent();
    }

 
    [CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(Int32 joystickId, Int32 unityJoystickId) {

    }
    
    
    /// <summary>
    /// This manager supplies no unified mouse or keyboard source, so both getters return null.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }
    

    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }
  
  

    
    /// <summary>
    /// Drives a polling cycle. While the gate is idle, the timer runs, and the gate is triggered
    /// once the timer's Update reports that it elapsed. After the gate completes, the timer is
    /// stopped and no device-list refresh is pending, a true result sets devicesChanged and the
    /// timer starts the next cycle.
    /// </summary>
    private void UpdateRefreshState() {
        if(!refreshGate.IsActive) {
            // A stopped timer is restarted so the cycle cannot stall with the gate idle.
            if(!this.refreshTimer.running) { this.refreshTimer.Start(); return; }
            if(this.refreshTimer.Update()) refreshGate.Trigger();
            return;
        }
        if(!refreshGate.IsComplete()) return;
        if(this.refreshTimer.running) return;
        if(this.deviceRefreshGate.IsActive) return;
        if(refreshGate.Value) { this.devicesChanged = true; }
        this.refreshTimer.Start();
    }

    /// <summary>
    /// Turns each attached DirectInput device into one DeviceInfo. A device is skipped if its entry
    /// is null, if it is XInput while skipInactive is set, or if it throws while being read, so one
    /// bad device does not stop the rest of the list.
    /// </summary>
    private List<DeviceInfo> BuildJoystickList() {
        List<DeviceInfo> result = new List<DeviceInfo>();
        IList<DeviceDescriptor> devices = GetDirectInputDevices();
        for(Int32 count = devices.Count, index = 0; index < count; index++) {
            if(devices[index] == null) continue;
            try {
                DeviceDescriptor js = devices[index];
                System.Guid instanceGuid = js.InstanceGuid;
                InputPlatform2 device = new InputPlatform2(directInput, instanceGuid);
                RawDeviceInfo properties = device.Properties;
                bool isXInput = false;
                if(skipInactive) isXInput = XInputDevices.IsXInputDevice(properties.InterfacePath, StringTools.SanitizeDeviceString(js.InstanceName), string.Empty, js.ProductGuid);
                if(isXInput) continue;
                // A Guid hashed with SHA-256 from the interface path is the same whenever the same
                // path is seen, so it can identify a device that comes back; without a path, the
                // DirectInput instance Guid is used.
                System.Guid deviceGuid = !String.IsNullOrEmpty(properties.InterfacePath) ? MiscTools.CreateGuidHashSHA256(properties.InterfacePath) : js.InstanceGuid;
                //Is this a newly connected device or reconnecting device
                Boolean isReconnect = false;
                // A joystick with a matching stored Guid marks this device as a reconnect: its
                // existing platform device replaces the one just opened, and the acquisition setup
                // further down is skipped.
                lock (this.syncLock) {
                    if(this.Joysticks != null)
                        for(Int32 i = 0; i < this.Joysticks.Count; i++)
                            if(this.Joysticks[i] != null)
                                if(this.Joysticks[i].StoredInstanceGuid == deviceGuid) {
                                    device = this.Joysticks[i].Source.Platform;
                                    isReconnect = true;
                                    break;
                                }
                }
                BridgedJoystick joystick = new BridgedJoystick(new ControllerInputBuffer(device, this.updateLoopSetting), this.hardwareJoystickMapFactory);
                joystick.Descriptor = js;
                
                joystick.Index = properties.ProductId;
                joystick.DefaultName = StringTools.SanitizeDeviceString(js.InstanceName);
                joystick.MapGuid = js.ProductGuid;
                joystick.Kind = (ControllerKind)js.DeviceType;
                DeviceCapabilities caps = device.Capabilities;
                joystick.ProductName = js.ProductName;
                joystick.StoredInstanceGuid = deviceGuid;
                joystick.IsVirtual = isXInput;
                // Reading Priority can throw; such a device falls back to priority 0.
                try { joystick.Priority = properties.Priority; } catch(System.Exception) { joystick.Priority = 0; }
                joystick.BaseAxisCount = caps.AxisCount;
                joystick.AxisCount = caps.ButtonCount;
                joystick.HatCount = caps.PovCount;
                ApplyControllerMapping(joystick, properties, out joystick.SerialNumber);

                try {
                    string deviceName;
                    // Uses the sanitized instance name when the product name cannot be read.
                    try { deviceName = properties.ProductName; } catch { deviceName = joystick.DefaultName; }
                    Int32 min, max, offset;
                    // For devices listed as needing relative-to-absolute axis conversion and
                    // having known ranges, the source queues an event with min, max, offset and a
                    // timeout. Any failure here is ignored, so the device is still added.
                    if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((UInt16)properties.VendorId, (UInt16)properties.ProductId, deviceName))
                        if(SpecialDevices.GetRelativeAxisRanges((UInt16)properties.VendorId, (UInt16)properties.ProductId, deviceName, out min, out max, out offset)) {
                            joystick.Source.QueueEvent(min, max, offset, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((UInt16)properties.VendorId, (UInt16)properties.ProductId, deviceName));
                        }
                } catch(System.Exception e) { }

                // Only new devices are configured. Each axis object gets a range of -65535 to
                // 65535, axes are set to absolute mode, and the device is acquired in background,
                // non-exclusive mode, so it can be read while the window is inactive without
                // locking out other readers.
                if(!isReconnect) {
                    IList<DeviceObject> objects = device.GetObjects();
                    if(objects != null)
                        for (Int32 i = 0; i < objects.Count; ++i)
                            if((objects[i].ObjectType.Flags & DeviceObjectTypeFlags.Axis) != 0)
                                device.Properties.Range = new InputRange(-65535, 65535);
					device.Properties.AxisMode = DeviceAxisMode.Absolute;
                    device.SetCooperativeLevel(this.WindowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                    device.Acquire();
                }
                result.Add(new DeviceInfo(joystick, js));
            } catch (System.Exception e) {
                
            }
        }
        return result;
    }


    /// <summary>
    /// Builds the current device list and hands it to ApplyDeviceBatch as a single batch.
    /// </summary>
    private void RegisterJoysticks() {
        ApplyDeviceBatch(BuildJoystickList());
    }
  #endregion Methods
}
