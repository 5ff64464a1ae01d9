using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
    private const DeviceClass DeviceClassFilter = DeviceClass.GameControl;
    private const ConnectionMode ConnectionModeFilter = ConnectionMode.AttachedOnly;


    // The window handle for DirectInput
    private IntPtr windowHandle;

    // DirectInput Device.
    private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;

    // Controller interfaces
    private List<JoystickDevice> joystickEntries;

    // A count of joysticks
    private int joystickCount;

    private ChangeLog joystickMapper;

    // Set when a device is connected or disconnected
    private bool deviceChangePending;


    private bool suspendUpdates;


    // The update loop setting
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;

    // a delegate to the UpdateControllerData method
    private System.Action<int, Rewired.ControllerDataUpdater> controllerDataUpdateDelegate;

    // A reference to the primary input manager
    private Rewired.PlatformInputManager primaryManager;

    // Timer for detecting device changes
    private Rewired.Utils.Classes.Utility.TimerRealTime pollTimer;

    // Latch for device change checks
    private Latch<bool> changeFlag;

    private int addedCount;

    private int deviceCount2;

    // Latch for the joystick list
    private Latch<List<DeviceInfo>> deviceListLatch;

    private DeviceChangeDetector deviceChangeDetector;

    // Thread lock object
    private readonly object syncLock = new object();

    // DataSource functions
    private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;
    private Func<int> getNewJoystickId;

    public bool UseXInput
    {
        set
        {
            // Only the flag is stored; devices already in the list stay until the next rebuild
            // filters them.
            suspendUpdates = value;
        }
    }

    #region Constructors

    public JoystickInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId)
    {

        try
        {
            // Set the update loop
            this.updateLoopSetting = updateLoopSetting;

            // Set global settings
            suspendUpdates = useXInput;

            // Set the window handle
            this.windowHandle = windowHandle;

            //Set data source functions
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;

            // Set this as the primary input manager
            primaryManager = this;


            // Instantiate DirectInput object
            directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();


            // Define the Input Device Data Update Delegate
            controllerDataUpdateDelegate = UpdateControllerData;


            // Initialize the device change detector
            deviceChangeDetector = new DeviceChangeDetector();

            // Initialize the device change latch
            changeFlag = new Latch<bool>(true, HasDeviceChanged);

            // Initialize the joystick list latch
            deviceListLatch = new Latch<List<DeviceInfo>>(true, () => GetJoystickInfos());

            // Refresh the device list
            RefreshDevices();
        }
        catch (Exception ex)
        {
            // Releases whatever the constructor managed to create before the failure, so OnDestroy
            // must tolerate any field still being null.
            OnDestroy();
            throw ex;
        }
    }

    #endregion

    #region Members

    #region Delegates

    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount
    {
        get
        {
            return joystickCount;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.PlatformInputManager primaryInputManager
    {
        get
        {
            return primaryManager;
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource
    {
        get
        {
            return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
        }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType
    {
        get
        {
            return Rewired.InputSource.Windows_DirectInput;
        }
    }
    #endregion

    #region Public Methods

    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        // Initialize the change log
        joystickMapper = new ChangeLog();

        // Initialize controller reconnect interval timer
        pollTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1.0f);
        pollTimer.Start();

        // Set up controller source list
        InitializeJoysticks();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType updateLoop)
    {
        // Device update
        UpdateRefreshTimer();

        // Refresh the joysticks if needed
        RefreshIfNeeded();

        // Update the joysticks
        UpdateJoysticks();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        // Each field is null-checked because the constructor's catch calls this before every field
        // has been assigned.
        if (deviceListLatch != null)
        {
            deviceListLatch.Release();
        }
        if (changeFlag != null)
        {
            changeFlag.Release();
        }
        if (joystickEntries != null)
        {
            lock (syncLock)
            {
                for (int i = 0; i < joystickEntries.Count; i++)
                {
                    // Null entries are skipped here and in the device scan, so a null slot in the
                    // list must not cause a failure.
                    if (joystickEntries[i] == null) continue;
                    joystickEntries[i].ReleaseHandle();
                    joystickEntries[i].Dispose3();
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return controllerDataUpdateDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data)
    {
        lock (syncLock)
        {
            // Only the first joystickCount entries are searched, so joystickCount must never
            // exceed the list length. The lock keeps a rebuild from swapping entries mid-scan.
            for (int i = 0; i < joystickCount; i++)
            {
                if (joystickEntries[i].inputManagerId != inputManagerId) continue;
                joystickEntries[i].FillData(data);
                return;
            }
        }

        // Reached only when no entry matched; the lookup is by inputManagerId, not by list index.
        Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
        // Only marks the change and restarts the poll timer; the device list itself is rebuilt
        // later in Update, not inside this callback.
        deviceChangePending = true;

        // Restart the controller reconnect timer
        pollTimer.Start();

        // Fire the event
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
        deviceChangePending = true;

        // Restart the controller reconnect timer
        pollTimer.Start();

        // Fire the event
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
    {
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource()
    {
        return null;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        return null;
    }

    #endregion

    #region Private Methods

    private void UpdateRefreshTimer()
    {
        // While the change latch is ready, its result is consumed here and the timer is restarted
        // if the device list latch is still busy; the timer-driven refresh below runs only when
        // the latch is not ready.
        if (changeFlag.IsReady)
        {
            // Only go on when the latch can be taken and the timer is stopped
            if (!changeFlag.TryAcquire()) return;
            if (pollTimer.running) return;

            if (!deviceListLatch.IsReady)
            {
                // Keeps a detected change pending so it is not lost while the device list is still
                // being built.
                if (changeFlag.IsActive) deviceChangePending = true;
                pollTimer.Start();
            }
            return;
        }

        // Start the timer if it is not running
        if (!pollTimer.running)
        {
            pollTimer.Start();
            return;
        }

        // Check for device changes when the timer elapses
        if (!pollTimer.Update()) return;
        changeFlag.Refresh();
    }

    private List<DeviceInfo> BuildJoystickInfos()
    {
        List<DeviceInfo> newSourceList = new List<DeviceInfo>();

        System.Collections.Generic.IList<IDeviceInstance> dinputControllers = EnumerateDevices();

            // Each device is handled in its own try block, so one failing device is dropped from
            // the result without stopping the others.
            for (int i = 0; i < dinputControllers.Count; i++)
        {
            if (dinputControllers[i] == null) continue;

            try
            {
                // Get controller guid
                System.Guid g = dinputControllers[i].InstanceGuid;

                // Check if we can connect to it
                JoystickDeviceSource controller = new JoystickDeviceSource(directInput, g);
                ControllerDescriptor workingDeviceInfo = controller.Properties;

                // Skip devices handled by XInput when XInput is used
                bool isUsingXInput = false;
                // isUsingXInput can only become true here; when XInput is off every device stays
                // in the list and is recorded as not XInput.
                if (suspendUpdates)
                {
                    // Check if we know this is an XInput controller
                    isUsingXInput = XInputDeviceDetector.IsXInputDevice(workingDeviceInfo.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(dinputControllers[i].ProductName), string.Empty, dinputControllers[i].ProductGuid);
                    if (isUsingXInput) continue;
                }

                // Use a hash of the interface path as the device guid when available
                Guid matchingDeviceGuid = !string.IsNullOrEmpty(workingDeviceInfo.InterfacePath) ? Rewired.Utils.MiscTools.CreateGuidHashSHA256(workingDeviceInfo.InterfacePath) : dinputControllers[i].InstanceGuid;


                // Check whether the device is already in use
                bool alreadyConnected = false;

                lock (syncLock)
                {
                    if (joystickEntries != null)
                    {
                        for (int a = 0; a < joystickEntries.Count; a++)
                        {
                            if (joystickEntries[a] == null) continue;

                            // A device already in the list reuses its existing source, so it is
                            // not opened and acquired a second time.
                            if (joystickEntries[a].instanceGuidValue == matchingDeviceGuid)
                            {
                                controller = joystickEntries[a].InputMap.Source;
                                alreadyConnected = true;
                                break;
                            }
                        }
                    }
                }

                // A new JoystickDevice is built even for an already known device, so the returned
                // list always holds fresh entries.
                JoystickDevice newController = new JoystickDevice(new DirectInputMapping(controller, updateLoopSetting), getHardwareJoystickMap);

                DeviceCapabilities detectedControllerInfo = controller.Capabilities;

                // Set the guid
                newController.instanceGuidValue = matchingDeviceGuid;

                // Set the product name
                newController.ProductName = Rewired.Utils.StringTools.SanitizeDeviceString(dinputControllers[i].ProductName);

                // Set the product guid and device type
                newController.HardwarePidVid = dinputControllers[i].ProductGuid;
                // The DirectInput device type is cast straight to ConnectionKind, so the two enums
                // must share numeric values.
                newController.DeviceKind = (ConnectionKind)dinputControllers[i].Type;

                // Set the instance name
                newController.InstanceName = dinputControllers[i].InstanceName;

                // Set the original DInput controller
                newController.hardwareIdentity = dinputControllers[i];

                // Set the product id
                newController.ProductId = workingDeviceInfo.ProductId;

                // Set whether it is an XInput device
                newController.IsXInputDevice = isUsingXInput;

                // Set the sort priority
                try { newController.SortPriority = workingDeviceInfo.JoystickId; }
                catch (Exception) { newController.SortPriority = 0; }

                // Set axis and button counts
                newController.HardwareAxisCount = detectedControllerInfo.AxeCount;
                newController.ButtonCount2 = detectedControllerInfo.ButtonCount;

                // Set hat count
                newController.HardwareHatCount = detectedControllerInfo.PovCount;

                // Fill in the joystick info
                FillJoystickInfo(newController, workingDeviceInfo, out newController.DefinitionTag);
                try
                {
                    // Check if we should enforce absolute axis on relative axis data
                    string productName;
                    // Falls back to the sanitised DirectInput product name when the property read
                    // throws.
                    try { productName = workingDeviceInfo.ProductName; }
                    catch { productName = newController.ProductName; }
                    // Only devices listed as needing it get relative-to-absolute axis conversion;
                    // any failure in this lookup is ignored so the device is still added.
                    if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)workingDeviceInfo.VendorId, (ushort)workingDeviceInfo.ProductId, productName))
                    {
                        if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)workingDeviceInfo.VendorId, (ushort)workingDeviceInfo.ProductId, productName, out int absoluteMin, out int absoluteMax, out int deadZone))
                        {
                            newController.InputMap.SetSnapshot(absoluteMin, absoluteMax, deadZone, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)workingDeviceInfo.VendorId, (ushort)workingDeviceInfo.ProductId, productName));
                        }
                        
                    }
                }
                catch (Exception) { }

                // Range, axis mode, cooperative level and acquisition are set only for devices not
                // already in use, so an acquired device is left untouched.
                if (!alreadyConnected)
                {
                    // Set up the newly found device

                    // Get the device objects
                    System.Collections.Generic.IList<DeviceObjectInstance> fakeRealAxisInfo = controller.GetObjects();

                    if (fakeRealAxisInfo != null)
                    {
                        for (int a = 0; a < fakeRealAxisInfo.Count; a++)
                        {
                            // Widen the range of absolute axes
                            if ((fakeRealAxisInfo[a].ObjectId.Flags & DeviceObjectTypeFlags.AbsoluteAxis) != 0)
                            {
                                // The range is set for the whole device, not per object, so it is
                                // the same whenever at least one absolute axis exists, for example
                                // -65535 to 65535.
                                controller.Properties.Range = new InputRange(-65535, 65535);
                            }
                        }
                    }

                    // Use absolute axis mode
                    controller.Properties.AxisMode = DeviceAxisMode.Absolute;
            
                    // Background and non-exclusive access let input be read while the window lacks
                    // focus without blocking other applications from the device.
                    controller.SetCooperativeLevel(windowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                    controller.Acquire();
                }

                // Add to new list
                newSourceList.Add(new DeviceInfo(newController, dinputControllers[i]));
            }
            catch (Exception) { continue; }
        }

        return newSourceList;
    }

    private void InitializeJoysticks()
    {
        // The scan runs once here at start-up; later scans happen through the list latch when a
        // device change is detected.
        RebuildJoysticks(BuildJoystickInfos());
    }

    #endregion

    #endregion
}
