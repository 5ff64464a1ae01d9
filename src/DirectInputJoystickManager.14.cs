/*
 * Manages DirectInput joysticks as a Rewired platform input manager. The constructor creates the
 * DirectInput instance, a cached update delegate and two ConditionalLatch objects that wrap
 * HasDeviceChanges and GetJoystickList, then calls RefreshDevices. Initialize creates the registry
 * and a one-second real-time timer, then loads devices through EnumerateJoysticks and
 * ProcessDevices. Each Update advances the change-check timer, processes pending changes and
 * updates the joysticks. The joysticks list is shared between Update, UpdateControllerData,
 * enumeration and teardown and is guarded by syncLock. Initialize must run before Update or the
 * system device callbacks, because they use the timer it creates.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.HID;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickManager {
    /// <summary>
    /// The setter only writes pollingEnabled, the flag that EnumerateJoysticks checks before it
    /// applies DeviceExclusions filtering.
    /// </summary>
    public bool UseXInput {
        set {
            pollingEnabled = value;
        }
    }
    private nint WindowHandle;
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
    private System.Collections.Generic.List<DirectInputJoystickManager.JoystickDevice> joysticks;
    /// <summary>
    /// UpdateControllerData indexes joysticks up to this count, so it must never exceed
    /// joysticks.Count.
    /// </summary>
    private int joystickCount;
    private DirectInputJoystickManager.DeviceRegistry joystickRegistry;
    /// <summary>
    /// Set to true by both system device callbacks and by a completed change check whose result is
    /// true.
    /// </summary>
    private bool deviceChangePending;
    private bool pollingEnabled;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    private System.Action<int, Rewired.ControllerDataUpdater> updateDelegate;
    private Rewired.PlatformInputManager primaryManager;
    private Rewired.Utils.Classes.Utility.TimerRealTime timer;
    /// <summary>
    /// Wraps HasDeviceChanges; its boolean Result is read once IsComplete reports true.
    /// </summary>
    private ConditionalLatch<bool> changeNotifier;
    private int changedCount;
    private int deviceCount2;
    private ConditionalLatch<System.Collections.Generic.List<DirectInputJoystickManager.DirectInputDevice>> joystickListGate;
    private DirectInputJoystickManager.ConnectionMonitor connectionMonitor;
    /// <summary>
    /// Every read or write of joysticks in this class takes this lock, so data filling, enumeration
    /// and teardown never overlap.
    /// </summary>
    private readonly object syncLock;
    private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> hardwareJoystickMapFactory;
    private System.Func<int> newJoystickIdProvider;
    public DirectInputJoystickManager(
            Rewired.Config.UpdateLoopSetting updateLoopSetting,
            bool useXInput,
            nint windowHandle,
            System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager,
            System.Func<int> getNewJoystickId
            ) {
        // Created before the try block, so the lock object exists even if a later step throws and
        // OnDestroy runs.
        syncLock = new object();
        try {
            this.updateLoopSetting = updateLoopSetting;
            this.pollingEnabled = useXInput;
            this.WindowHandle = windowHandle;
            this.hardwareJoystickMapFactory = getHardwareJoystickMap_InputManager;
            this.newJoystickIdProvider = getNewJoystickId;
            // The manager reports itself as its own primary manager through primaryInputManager.
            this.primaryManager = (Rewired.PlatformInputManager)this;

            directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
            updateDelegate = new System.Action<int, Rewired.ControllerDataUpdater>(UpdateControllerData);
            connectionMonitor = new ConnectionMonitor();
            changeNotifier = new ConditionalLatch<bool>(true, HasDeviceChanges);
            joystickListGate = new ConditionalLatch<System.Collections.Generic.List<DirectInputDevice>>(true, GetJoystickList);
            RefreshDevices();

        } catch(Exception ex) {
            // Clean up
            OnDestroy();

            throw ex;
        }
    }

    #region Init

    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize() {
        // The registry and timer are created here rather than in the constructor, so
        // UpdateDeviceChangeTimer dereferences a null timer if Update runs first.
        joystickRegistry = new DeviceRegistry();
        // Start the poll timer
        timer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0f);
        timer.Start();

        // Get all the devices
        LoadJoysticks();
    }
    #endregion

    #region Update

    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // The timer step runs first because it can set deviceChangePending, which lets
        // ProcessPendingChanges see the change in the same frame.
        UpdateDeviceChangeTimer();
        ProcessPendingChanges();
        UpdateJoysticks();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // Check for initialization failure
        if(joystickListGate != null) joystickListGate.Dispose();
        if(changeNotifier != null) changeNotifier.Dispose();

        // Destroy wrapper classes
        if(joysticks != null) {
            lock(syncLock) {
                // Each non-null wrapper is stopped before it is disposed, and the lock keeps
                // UpdateControllerData from reading an entry during teardown.
                for(int i = 0; i < joysticks.Count; i++) {
                    if(joysticks[i] == null) continue;
                    joysticks[i].TryStop();
                    joysticks[i].Dispose5();
                }
            }
        }
    }

    /// <summary>
    /// Works as a small state machine. While the change check is running, it waits until the check
    /// is complete, the timer is stopped and the list latch is idle. It then sets the pending flag
    /// if the result was true and restarts the timer. When no check is running, it starts a stopped
    /// timer, and once timer.Update returns true it launches a new check.
    /// </summary>
    void UpdateDeviceChangeTimer() {
        if(changeNotifier.IsRunning) {
            if(!changeNotifier.IsComplete()) return;
            if(timer.running) return;
            if(joystickListGate.IsRunning) return;
            if(changeNotifier.Result) {
                deviceChangePending = true;
            }
            timer.Start();
            return;
        }
        if(!timer.running) {
            timer.Start();
            return;
        }
        if(!timer.Update()) return;

        changeNotifier.Run();
    }
    #endregion

    #region Controller Data

    [Rewired.CustomObfuscation(rename = false)]
    public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate() {
        // Returns the single delegate built in the constructor, so every caller gets the same
        // instance.
        return updateDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        lock(syncLock) {
            for(int i = 0; i < joystickCount; i++) {
                if(joysticks[i].inputManagerId != inputManagerId) continue;
                joysticks[i].FillData(data);
                return;
            }
        }
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }
    #endregion

    #region System Devices

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Marks a pending change and restarts the timer before subscribers are notified; the
        // disconnect handler below does the same.
        deviceChangePending = true;
        // Start the timer
        timer.Start();

        // Call Rewired event for subscribers
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        deviceChangePending = true;
        // Start the timer
        timer.Start();

        // Call Rewired event for subscribers
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }
    #endregion

    #region Unity Devices

    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }
    #endregion

    #region Device Detection

    /// <summary>
    /// Builds a wrapper for each non-null DirectInput device instance. Any exception while handling
    /// one device skips only that device, so one bad device never stops the whole enumeration.
    /// </summary>
    List<DirectInputDevice> EnumerateJoysticks() {
        System.Collections.Generic.List<DirectInputDevice> result = new System.Collections.Generic.List<DirectInputDevice>();
        IList<DeviceInstance> deviceList = GetDirectInputDevices();
        int count = deviceList.Count;
        for(int i = 0; i < count; i++) {
            if(deviceList[i] == null) continue;

            try {
                DeviceInstance deviceInstance = deviceList[i];
                // Create a wrapper for the device
                global::DirectInputDevice device = new global::DirectInputDevice(directInput, deviceInstance.InstanceGuid);
                DeviceDescriptor properties = device.Properties;
                bool excluded = false;

                // Skip excluded devices
                if(pollingEnabled) {
                    // Exclusion is checked only when pollingEnabled is true; otherwise excluded
                    // stays false and the device is listed with isHidden false.
                    excluded = DeviceExclusions.IsExcluded(properties.InterfacePath, StringTools.SanitizeDeviceString(deviceInstance.ProductName), string.Empty, deviceInstance.InstanceName);
                    if(excluded) continue;
                }

                // Resolve the Guid
                Guid deviceIdentifier = !string.IsNullOrEmpty(properties.InterfacePath) ? MiscTools.CreateGuidHashSHA256(properties.InterfacePath) : deviceInstance.InstanceGuid;

                // Check if the device is already in the list
                bool deviceAlreadyExists = false;
                // If a listed joystick already has this identifier, its existing device source is
                // used in place of the new one, and the acquisition setup below is skipped.
                lock(syncLock) {
                    if(joysticks != null) {
                        for(int k = 0; k < joysticks.Count; k++) {
                            if(joysticks[k] == null) continue;
                            if(joysticks[k].deviceInstanceGuid != deviceIdentifier) continue;
                            device = joysticks[k].RawSource.Source;
                            deviceAlreadyExists = true;
                            break;
                        }
                    }
                }

                // A new wrapper is built even for a device that already exists; only the
                // underlying device object is reused.
                JoystickDevice wrapper = new JoystickDevice(
                    new ButtonEventBuffer(device, updateLoopSetting),
                    hardwareJoystickMapFactory
                );
                wrapper.Descriptor = deviceInstance;
                wrapper.devicePath = deviceInstance.Type;
                wrapper.deviceInstanceGuid = deviceIdentifier;
                wrapper.fallbackName = StringTools.SanitizeDeviceString(deviceInstance.ProductName);
                wrapper.hardwareGuidSeed = deviceInstance.InstanceName;
                wrapper.State = (ControllerKind)deviceInstance.Subtype;
                DeviceCapabilities capabilities = device.Capabilities;
                wrapper.vendorId = properties.ProductId;
                wrapper.isHidden = excluded;
                // Reading JoystickId can throw, in which case the flag bits fall back to 0.
                try {
                    wrapper.flagBits = properties.JoystickId;
                } catch(Exception) {
                    wrapper.flagBits = 0;
                }
                wrapper.productVendor = capabilities.AxisCount;
                wrapper.buttonCount = capabilities.ButtonCount;
                wrapper.hatCount = capabilities.PovCount;
                ApplyDeviceDetails(wrapper, properties, out wrapper.hardwareLabel);

                // Special device fixes
                try {
                    string deviceName;
                    try {
                        deviceName = properties.ProductName;
                    } catch {
                        deviceName = wrapper.fallbackName;
                    }
                    if(Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, deviceName)) {
                        int xType, yType, zType;
                        if(Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, deviceName, out xType, out yType, out zType)) {
                            wrapper.RawSource.RecordAxisEvent(xType, yType, zType, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, deviceName));
                        }
                    }
                } catch(Exception) {
                }

                // Only newly seen devices get the range, absolute axis mode, cooperative level and
                // Acquire; a reused device keeps its earlier setup.
                if(!deviceAlreadyExists) {
                    // Set up the axes and acquire the device
                    IList<DeviceObject> deviceObjects = device.GetObjects();
                    if(deviceObjects != null) {
                        for(int k = 0; k < deviceObjects.Count; k++) {
                            // The device-wide Range property is assigned once for each axis object
                            // found, so a device without axis objects keeps its default range.
                            if((deviceObjects[k].ObjectId.Flags & ObjectFlags.Axis) == 0) continue;
                            device.Properties.Range = new AxisRange2(-65535, 65535);
                        }
                    }
                    device.Properties.AxisMode = DeviceAxisMode.Absolute;
                    // Background plus NonExclusive lets DirectInput deliver input while the window
                    // is unfocused and leaves the device available to other applications.
                    device.SetCooperativeLevel(WindowHandle, CooperativeFlags.Background | CooperativeFlags.NonExclusive);
                    device.Acquire();
                }

                result.Add(new DirectInputDevice(wrapper, deviceInstance));
            } catch(Exception) { } // the device cannot be listed, skip it
        }
        return result;
    }

    void LoadJoysticks() {
        // Enumerates devices synchronously and hands the list straight to ProcessDevices.
        ProcessDevices(EnumerateJoysticks());
    }
    #endregion

    #region Properties
    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount { get { return joystickCount; } }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.PlatformInputManager primaryInputManager { get { return primaryManager; } }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput); } }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType { get { return (Rewired.InputSource)1; } }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() { return null; }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() { return null; }
    #endregion
}
