/*
 * Tracks DirectInput game controllers for a Rewired platform input manager: it enumerates attached
 * devices, wraps each in a JoystickDevice, publishes the current list, and copies per-device input
 * into Rewired's controller data on request. Initialize does one synchronous scan. After that,
 * Update drives a rescan timer that starts a deferred change check, handles pending deferred
 * results, then polls every listed joystick. New scans are built in BuildJoystickList and swapped
 * in by ApplyJoystickList. Every read or replacement of the joysticks list and joystickCount
 * happens under syncLock, because UpdateControllerData may be called from a separate path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.Platforms;
using Rewired.Platforms.Windows.DirectInput;
using Microsoft.Win32;

internal partial class DirectInputManager : PlatformInputManager, IValueHolder {
    const ControllerType controllerType = ControllerType.GameControl;
    const DeviceEnumerationFlags enumerationFlags = DeviceEnumerationFlags.AttachedOnly;
    /// <summary>
    /// Window handle passed to SetCooperativeLevel when a newly found device is acquired.
    /// </summary>
    nint nativeHandle;
    DirectInputSource directInputSource;
    List<JoystickDevice> joysticks;
    /// <summary>
    /// Number of live entries in joysticks; the update and lookup loops are bounded by this value,
    /// and it is reassigned together with the list.
    /// </summary>
    int joystickCount;
    DeviceAssigner assigner;
    /// <summary>
    /// Set by system connect and disconnect notifications and by a positive change check.
    /// </summary>
    bool devicesChanged;
    IDeviceMatcher deviceFilter;
    UpdateLoopSetting updateLoopSetting;
    System.Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
    PlatformInputManager primaryManager;
    TimerRealTime rescanTimer;
    /// <summary>
    /// Deferred HasJoystickChanged check. UpdateRescanTimer starts it each time the rescan timer
    /// fires and collects its result later.
    /// </summary>
    DeferredResult<bool> deviceChangeFlag;
    ChangeTracker activeCountTracker;
    /// <summary>
    /// Number of joysticks marked IsBluetooth in the most recent ApplyJoystickList; it is also fed
    /// to activeCountTracker.
    /// </summary>
    int activeDeviceCount;
    /// <summary>
    /// Descriptor count from the last enumeration, or 0 if enumeration threw.
    /// </summary>
    int deviceListCount;
    /// <summary>
    /// Deferred GetJoystickRecords scan; a pending scan causes UpdateRescanTimer to discard
    /// change-check results.
    /// </summary>
    DeferredResult<List<ControllerRecord>> pendingDevices;
    Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
    System.Func<int> instanceIdProvider;

    public IDeviceMatcher DeviceFilter {
        get { return deviceFilter; }
        set { deviceFilter = value; }
    }

    /// <summary>
    /// If any step throws, OnDestroy runs before the exception is rethrown, so OnDestroy has to
    /// handle fields that were never assigned.
    /// </summary>
    public DirectInputManager(UpdateLoopSetting updateLoopSetting, IDeviceMatcher deviceFilter, nint nativeHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory, System.Func<int> instanceIdProvider) {
        this.syncLock = new object();
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.deviceFilter = deviceFilter;
            this.nativeHandle = nativeHandle;
            this.hardwareMapFactory = hardwareMapFactory;
            this.instanceIdProvider = instanceIdProvider;
            primaryManager = this;
            directInputSource = new DirectInputSource();
            inputDataUpdateDelegate = UpdateControllerData;
            activeCountTracker = new ChangeTracker();
            // Both deferred results wrap methods of this class, so they can only run once the
            // fields assigned above exist.
            deviceChangeFlag = new DeferredResult<bool>(true, delegate() { return HasJoystickChanged(); });
            pendingDevices = new DeferredResult<List<ControllerRecord>>(true, delegate() { return GetJoystickRecords(); });
            DisposeInputSource();
        } catch(System.Exception ) { OnDestroy(); throw; }
    }

    /// <summary>
    /// Guards joysticks and joystickCount for all readers and for the swap in ApplyJoystickList.
    /// </summary>
    readonly object syncLock;

    [CustomObfuscation(rename=false)]
    public override int deviceCount { get { return joystickCount; } }
    [CustomObfuscation(rename=false)]
    public override PlatformInputManager primaryInputManager { get { return primaryManager; } }
    /// <summary>
    /// Each access returns a new wrapper around the same DirectInputSource.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new InputSourceWrapper<DirectInputSource>(directInputSource); } }
    [CustomObfuscation(rename=false)]
    public override Rewired.InputSource inputSourceType { get { return Rewired.InputSource.DirectInput; } }
    [CustomObfuscation(rename=false)]
    public override void Initialize() {
        assigner = new DeviceAssigner();
        // The timer must exist before Update runs, because UpdateRescanTimer reads
        // rescanTimer.running without a null check.
        rescanTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0);
        rescanTimer.Start();
        // The first device list is built synchronously, so deviceCount is valid as soon as
        // Initialize returns.
        RefreshJoysticks();
    }

    [CustomObfuscation(rename=false)]
    public override void Update(UpdateLoopType updateLoop) {
        // Order matters: change detection runs first, then deferred results are processed, and
        // only then are the current joysticks polled.
        UpdateRescanTimer();
        ProcessPendingUpdates();
        UpdateJoysticks();
    }

    [CustomObfuscation(rename=false)]
    public override void OnDestroy() {
        // Null checks are needed because this method also runs from a constructor that failed
        // partway.
        if(pendingDevices != null) pendingDevices.Dispose4();
        if(deviceChangeFlag != null) deviceChangeFlag.Dispose4();
        if(joysticks != null) {
            lock(syncLock) {
                // Each device releases its hardware before it is disposed; the loop holds the lock
                // so an update cannot use a device while it is being torn down.
                for(int i = 0; i < joysticks.Count; i++) {
                    if(joysticks[i] != null) {
                        joysticks[i].ReleaseHardware();
                        joysticks[i].Dispose9();
                    }
                }
            }
        }
    }

    [CustomObfuscation(rename=false)]
    public override System.Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() { return inputDataUpdateDelegate; }

    [CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                if(joysticks[i].inputManagerId == inputManagerId) {
                    joysticks[i].FillData(data);
                    return;
                }
            }
        }
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected() {
        // Starts the rescan timer so the next change check is scheduled from this notification.
        devicesChanged = true;
        rescanTimer.Start();
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() {
        devicesChanged = true;
        rescanTimer.Start();
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }

    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() { return null; }

    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() { return null; }
    
    /// <summary>
    /// A two-phase cycle. While no check is pending, the timer is started if it is stopped, and
    /// when Update reports it has fired, the change check starts. While a check is pending, the
    /// method waits until TryTakeResult succeeds. The result is dropped if the timer was restarted
    /// or a device scan is pending in the meantime. Otherwise a true result sets devicesChanged,
    /// and the timer restarts either way.
    /// </summary>
    void UpdateRescanTimer() {
        if(deviceChangeFlag.IsResultPending) {
            if(!deviceChangeFlag.TryTakeResult()) return;
            if(rescanTimer.running || pendingDevices.IsResultPending) return;
            if(deviceChangeFlag.Result) devicesChanged = true;
            rescanTimer.Start();
        } else {
            if(!rescanTimer.running) {
                rescanTimer.Start();
                return;
            }
            if(rescanTimer.Update()) deviceChangeFlag.TryStart();
        }
    }

    List<ControllerRecord> BuildJoystickList() {
        List<ControllerRecord> records = new List<ControllerRecord>();
        IList<IControllerDescriptor> descriptors = GetDirectInputDevices();
        // If one descriptor throws, the catch at the bottom of the loop skips only that device and
        // the others are still listed.
        for(int count = descriptors.Count, index = 0; index < count; index++) {
            if(descriptors[index] == null) continue;
            try { 
                IControllerDescriptor descriptor = descriptors[index];
                Guid instanceGuid = descriptor.InstanceGuid;
                DeviceHandle2 handle = new DeviceHandle2(directInputSource, instanceGuid);
                DeviceInfo info = handle.Properties;

                // Any device the filter matches is left out of the list.
                if(deviceFilter != null) {
                    // The vendor and product ids are read from the first eight hex digits of the
                    // product Guid text. For example, "12345678-..." gives 0x1234 and 0x5678. A
                    // non-hex prefix makes Convert throw, and the device is skipped.
                    string productGuidText = descriptor.ProductGuid.ToString();
                    if(deviceFilter.Matches(info.InterfacePath, StringTools.SanitizeDeviceString(descriptor.ProductName), string.Empty, new PidVid(System.Convert.ToUInt16(productGuidText.Substring(0, 4), 16), System.Convert.ToUInt16(productGuidText.Substring(4, 4), 16)))) continue;
                }

                if(!DeviceMapping.ZkUbGqadqKdBuHGaLlncGhctEfbAA(InputSource.DirectInput, (ushort)info.VendorId, (ushort)info.ProductId, DeviceMapping.GtBKsDXjrQGaPcQxhvoFbvFpMwnt.VendorId | DeviceMapping.GtBKsDXjrQGaPcQxhvoFbvFpMwnt.ProductId))
                    continue;
                // Hashing the interface path gives an id that stays the same across scans. The
                // instance Guid is used only when no path is available.
                Guid persistenceGuid = !string.IsNullOrEmpty(info.InterfacePath) ? MiscTools.CreateGuidHashSHA256(info.InterfacePath) : descriptor.InstanceGuid;
                bool alreadyKnown = false;
                lock(syncLock) { 
                    if(joysticks != null) {
                        for(int i = 0; i < joysticks.Count; i++) {
                            // When the device is already in the current list, its existing
                            // DirectInput handle is reused instead of the one opened above.
                            if(joysticks[i] != null && joysticks[i].instanceGuidValue == persistenceGuid) {
                                handle = joysticks[i].DeviceState.Host;
                                alreadyKnown = true;
                                break;
                            }
                        }
                    }
                }

                // A new JoystickDevice is created even for a known device. The new object takes
                // its place when the list is swapped.
                JoystickDevice device = new JoystickDevice(new ButtonSampler(handle, updateLoopSetting), hardwareMapFactory);
                device.descriptor = descriptor;
                device.InstanceName = descriptor.InstanceName;
                device.instanceGuidValue = persistenceGuid;
                device.DefaultDeviceName = StringTools.SanitizeDeviceString(descriptor.ProductName);
                device.DeviceGuid = descriptor.ProductGuid;
                device.DeviceType = (HardwareMapSource)descriptor.DeviceType;
                DeviceCapabilities2 capabilities = handle.Capabilities;
                device.ProductId = info.ProductId;
                device.IsXInputDevice = false;
                // Reading ProductVersion can throw; in that case Priority falls back to 0.
                try {
                    device.Priority = info.ProductVersion;
                } catch(System.Exception ) {
                    device.Priority = 0;
                }
                device.HardwareAxisCount = capabilities.AxisCount;
                device.ButtonSourceLimit = capabilities.ButtonCount;
                device.HardwareHatCount = capabilities.PovCount;
                device.extensionData = new DirectInputControllerExtension(descriptor, (DirectInputDeviceHandle)handle);
                // MatchTag is empty unless a hardware map entry is found.
                LoadDeviceMapping(device, info, out device.MatchTag);

                try { 
                    string productName;
                    try {
                        // If the product name can't be read from the device, the sanitized
                        // descriptor name is used.
                        productName = info.ProductName;
                    } catch {
                        productName = device.DefaultDeviceName;
                    }
                    int first, second, third;
                    // The relative-to-absolute axis setup is recorded only when the device needs
                    // the conversion and its ranges are available. Any failure here is ignored and
                    // does not drop the device.
                    if(HidDeviceQuery.RequiresRelativeToAbsoluteAxisConversion((ushort)info.VendorId, (ushort)info.ProductId, productName) && HidDeviceQuery.GetRelativeAxisRanges((ushort)info.VendorId, (ushort)info.ProductId, productName, out first, out second, out third)) device.DeviceState.RecordEvent(first, second, third, HidDeviceQuery.GetRelativeToAbsoluteAxisEventTimeout((ushort)info.VendorId, (ushort)info.ProductId, productName));
                } catch(System.Exception ) { }

                // Axis range, absolute mode, cooperative level and acquisition are set only on a
                // handle seen for the first time. A reused handle keeps its earlier setup.
                if(!alreadyKnown) { 
                    IList<DeviceItem> items = handle.GetObjects();
                    if(items != null) {
                        for(int i = 0; i < items.Count; i++) {
                            if((items[i].ObjectId.Flags & hYcbCebxSrfjHSKDWqINbeOhGFPUB.Axis) != 0) {
                                handle.Properties.Range = new AxisRange2(-65535, 65535);
                            }
                        }
                    }
                    handle.Properties.AxisMode = ISVpRRTRDIHNtFcnrToAxQKqDgbEA.Absolute;
                    // With a non-exclusive, background cooperative level, other programs can still
                    // use the device and input keeps arriving when the window loses focus.
                    handle.SetCooperativeLevel(nativeHandle, tHHkGAZGDLEcIsKMKfLzUzGTGQXx.NonExclusive | tHHkGAZGDLEcIsKMKfLzUzGTGQXx.Background);
                    handle.Acquire();
                }
                records.Add(new ControllerRecord(device, descriptor));
            } catch(System.Exception ) { }
        }
        return records;
    }

    void RefreshJoysticks() {
        ApplyJoystickList(BuildJoystickList());
    }

    void ApplyJoystickList(List<ControllerRecord> records) {
        List<JoystickDevice> newJoysticks = new List<JoystickDevice>();
        // activeDeviceCount is reset here and recounted below.
        activeDeviceCount = 0;
        for(int count = records != null ? records.Count : 0, i = 0; i < count; i++) {
            // Records that are null or have no data are skipped. A device whose InitializeHardware
            // throws is also left out of the new list.
            if(records[i] == null || !records[i].hasData) continue;
            try {
                JoystickDevice device = records[i].Joystick;
                device.InitializeHardware();
                if(device.IsBluetooth) activeDeviceCount++;
                newJoysticks.Add(device);
            } catch(System.Exception ) { }
        }
        activeCountTracker.SetLastState(activeDeviceCount);
        lock(syncLock) {
            List<JoystickDevice> oldJoysticks = joysticks;
            int oldCount = joystickCount;
            int newCount = newJoysticks.Count;
            // Input manager ids are assigned before any info or connection event is raised.
            AssignInputManagerIds(oldCount, newCount, oldJoysticks, newJoysticks);
            for(int i = 0; i < newCount; i++) {
                if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)newJoysticks[i]));
            }
            // RaiseConnectionEvents is called once in each direction between the old and new
            // lists, first with the flag false and then with true. Removed devices are disposed
            // before the new list replaces the old one.
            RaiseConnectionEvents(oldJoysticks, newJoysticks, false);
            RaiseConnectionEvents(newJoysticks, oldJoysticks, true);
            DisposeRemovedJoysticks(newJoysticks, oldJoysticks);
            joysticks = newJoysticks;
            joystickCount = newJoysticks.Count;
        }
    }

    void LoadDeviceMapping(JoystickDevice device, DeviceInfo info, out string mappingKey) {
        // Assigned first so that every early return leaves an empty key.
        mappingKey = string.Empty;
        if(device == null || info == null) return;
        string normalizedName = DeviceNameNormalizer.Normalize(info.InterfacePath);
        if(string.IsNullOrEmpty(normalizedName)) return;
        try {
            // The registry lookup uses the normalized interface path, lower-cased with the
            // invariant culture.
            HardwareMapEntry entry = HardwareMapRegistry.Find(normalizedName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if(entry == null) return;
            device.IsBluetooth = entry.IsBluetooth;
            device.BluetoothName = entry.BluetoothName;

            mappingKey = DeviceMapping.TreIJFabtREoIzDQRFUkElFeoWBhb(entry, device.DeviceGuid, device.DefaultDeviceName, device.BluetoothName);
            entry.Dispose();
        } catch(System.Exception ) {}
    }

    void UpdateJoysticks() {
        // Polling happens under the lock so the list cannot be swapped mid-loop. Each device has
        // its own try block, so one failing device does not stop the rest.
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                try { 
                    JoystickDevice device = joysticks[i];
                    if(device == null) continue;
                    if(!device.TryPollHardware()) continue;
                    // While Value is set, devices flagged as XInput are polled but not updated.
                    if(Value != null && device.IsXInputDevice) continue;
                    device.Update();
                } catch {}
            }
        }
    }

    IList<IControllerDescriptor> GetDirectInputDevices() {
        try { 
            // Only attached game-control devices are enumerated.
            IList<IControllerDescriptor> devices = directInputSource.gwCKcgqAYTrLAfYAfpQrvYxvYJnC(ControllerType.GameControl, DeviceEnumerationFlags.AttachedOnly);
            deviceListCount = devices != null ? devices.Count : 0;
            return devices;
        } catch { 
            Logger.LogError("Error getting devices from Direct Input!");
            deviceListCount = 0;
            // On failure an empty read-only list is returned, so the scan yields no records
            // instead of throwing.
            return EmptyObjects<IControllerDescriptor>.EmptyReadOnlyIListT; 
        }
    }

    void DisposeInputSource() {
        directInputSource.gwCKcgqAYTrLAfYAfpQrvYxvYJnC();
    }
}
