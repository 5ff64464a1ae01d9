/*
 * Finds DirectInput game devices, wraps each one in a JoystickController and hands their input to
 * callers by input manager id. The constructor creates DirectInput and two LazyValue jobs: one
 * runs HasDeviceChanged and the other runs GetJoysticks. Initialize creates the id allocator,
 * starts a real-time timer and builds the first controller list from ScanDevices. Each Update
 * ticks the timer-driven change check, then calls PollDevices and UpdateControllers. System
 * connect and disconnect notifications mark a change as pending and restart the timer. The
 * controllers list is shared by scanning, data reads and teardown, so each of them works under
 * syncLock.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.HID;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
    private const DeviceClass DefaultUpdateMode = DeviceClass.GameControl;
    private const DeviceFlags DefaultSourceKind = DeviceFlags.AttachedOnly;
    /// <summary>
    /// Passed to SetCooperativeLevel when a newly opened device is acquired in ScanDevices.
    /// </summary>
    private nint windowHandle;
    private DirectInput directInput;
    private List<JoystickController> controllers;
    /// <summary>
    /// Reported by deviceCount and used as the loop bound in UpdateControllerData instead of
    /// controllers.Count.
    /// </summary>
    private int controllerCount;
    private ControllerIdAllocator deviceTracker;
    /// <summary>
    /// Set by SystemDeviceConnected, SystemDeviceDisconnected, and by TickRealTimer when the change
    /// check returns true.
    /// </summary>
    private bool deviceChangePending;
    /// <summary>
    /// When true, ScanDevices drops devices that NameMatcher reports as XInput. It is set by the
    /// constructor's useXInput argument and by UseXInput.
    /// </summary>
    private bool skipInactive;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
    private PlatformInputManager primaryManager;
    private TimerRealTime realTimer;
    /// <summary>
    /// Background run of HasDeviceChanged, which TickRealTimer starts each time realTimer.Update()
    /// reports true.
    /// </summary>
    private LazyValue<bool> pollGate;
    private int nextJoystickId;
    private int deviceCount2;
    private LazyValue<List<DeviceInfo>> deviceSource;
    private IdRecycler changeMonitor;
    /// <summary>
    /// Guards the controllers list in ScanDevices, UpdateControllerData and OnDestroy.
    /// </summary>
    private readonly object syncLock;
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
    private Func<int> newJoystickIdProvider;
    public bool UseXInput { set { skipInactive = value; } }
    public JoystickInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId)
    {
        // Created before the try block so that OnDestroy, called from the catch, can lock on it.
        syncLock = new object();
        try
        {
            this.updateLoopSetting = updateLoopSetting;
            skipInactive = useXInput;
            this.windowHandle = windowHandle;
            hardwareMapFactory = getHardwareJoystickMap_InputManager;
            newJoystickIdProvider = getNewJoystickId;
            // This instance reports itself as the primary manager.
            primaryManager = this;
            directInput = new DirectInput();
            // Cached once, so GetInputDataUpdateDelegate returns the same delegate instance on
            // every call.
            inputDataUpdateDelegate = UpdateControllerData;
            changeMonitor = new IdRecycler();
            pollGate = new LazyValue<bool>(true, () => 
            {
                return HasDeviceChanged();
            });
            deviceSource = new LazyValue<List<DeviceInfo>>(true, () => 
            {
                return GetJoysticks();
            });
            // Runs before Initialize, so deviceTracker and realTimer are still unset at this
            // point.
            RefreshDirectInputDevices();
        }
        catch (Exception ex)
        {
            // OnDestroy null-checks deviceSource, pollGate and controllers, so it can tear down a
            // partly built instance before the exception is rethrown.
            OnDestroy();
            throw ex;
        }
    }
    [CustomObfuscation(rename = false)]
    public override int deviceCount { get { return controllerCount; } }
    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager { get { return primaryManager; } }
    [CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new InputSourceWrapper<DirectInput>(directInput); } }
    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }
    [CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        // Must run before Update or the SystemDevice notifications, because those use realTimer.
        deviceTracker = new ControllerIdAllocator();
        realTimer = new TimerRealTime(1d);
        realTimer.Start();
        BuildJoystickList();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop)
    {
        // TickRealTimer can set deviceChangePending before PollDevices runs in the same tick.
        TickRealTimer();
        PollDevices();
        UpdateControllers();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        if(deviceSource != null) deviceSource.Dispose();
        if(pollGate != null) pollGate.Dispose();
        if(controllers != null)
        {
            // Holding the lock keeps UpdateControllerData and ScanDevices off the list while each
            // controller is released and disposed.
            lock(syncLock)
            {
                for(int i = 0; i < controllers.Count; i++)
                {
                    if(controllers[i] != null)
                    {
                        controllers[i].ReleaseWrapped();
                    }
                    if(controllers[i] != null)
                    {
                        controllers[i].Dispose4();
                    }
                }
            }
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return inputDataUpdateDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
    {
        lock(syncLock)
        {
            // Linear search by inputManagerId. The first match fills data and returns, so the
            // error is logged only when nothing matches; for example, id 5 with no matching
            // controller logs "Invalid joystick Id 5!".
            for(int i = 0; i < controllerCount; i++)
            {
                if(controllers[i].inputManagerId != inputManagerId) continue;
                controllers[i].FillData(data);
                return;
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
        // Marks a rescan as pending and restarts the timer, then forwards the notification to any
        // subscriber.
        deviceChangePending = true;
        realTimer.Start();
        if(_SystemDeviceConnectedEvent != null)
        {
            _SystemDeviceConnectedEvent.Invoke();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
        deviceChangePending = true;
        realTimer.Start();
        if(_SystemDeviceDisconnectedEvent != null)
        {
            _SystemDeviceDisconnectedEvent.Invoke();
        }
    }

    /// <summary>
    /// Does nothing; both ids are ignored.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
    {
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource()
    {
        // This source offers no unified mouse or keyboard, so both getters return null.
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        return null;
    }

    /// <summary>
    /// When the change check is idle, a stopped timer is started; otherwise, once the timer reports
    /// an elapsed interval, the check is launched. When the check has completed, the result is read
    /// only after the timer has stopped and the joystick list job is idle. A true result sets
    /// deviceChangePending, and the timer is then restarted.
    /// </summary>
    private void TickRealTimer()
    {
        if(pollGate.IsBusy)
        {
            if(pollGate.IsComplete())
            {
                if(realTimer.running) return;
                // The change result is left unread while the joystick list job is still running.
                if(deviceSource.IsBusy) return;
                if(pollGate.Value)
                {
                    deviceChangePending = true;
                }
                realTimer.Start();
            }
        } else
        {
            if(!realTimer.running)
            {
                realTimer.Start();
                return;
            }
            if(realTimer.Update())
            {
                pollGate.Start();
            }
        }
    }

    private List<DeviceInfo> ScanDevices()
    {
        List<DeviceInfo> controllerParamsList = new List<DeviceInfo>();
        IList<DirectInputDeviceInstance> list = GetDirectInputDevices();

        int count = list.Count;
        for(int i = 0; i < count; i++)
        {
            // Null entries are skipped without opening anything.
            if(list[i] == null) continue;
            try
            {
                DirectInputDeviceInstance detectionDevInfo = list[i];
                Guid product_guid = detectionDevInfo.InstanceGuid;
                DirectInputDevice apiDevice_DInput = new DirectInputDevice(directInput, product_guid);
                DeviceObjectList deviceInfo = apiDevice_DInput.Properties;

                // Test for xinput devices to exclude
                bool isExcluded = false;
                if(skipInactive)
                {
                    // The XInput test uses the interface path, the sanitized product name and the
                    // product GUID. A device it matches is disposed and left out of the result.
                    isExcluded = NameMatcher.IsXInputDevice(deviceInfo.InterfacePath, StringTools.SanitizeDeviceString(detectionDevInfo.ProductName), string.Empty, detectionDevInfo.ProductGuid);
                    if(isExcluded) { apiDevice_DInput.Dispose(); continue; } // excluded so go to next device
                }
                // Create the Guid to use for the controller
                Guid instanceGuid;
                // Hashing the interface path with SHA-256 gives the same Guid for the same path on
                // every scan, so a rescan can find the controller it already built. With no path,
                // the DirectInput instance Guid is used instead.
                if(!string.IsNullOrEmpty(deviceInfo.InterfacePath))
                {
                    instanceGuid = MiscTools.CreateGuidHashSHA256(deviceInfo.InterfacePath);
                } else
                {
                    instanceGuid = detectionDevInfo.InstanceGuid;
                }

                bool isDestroying = false;
                // Check for existing controller, if it exists, replace it
				int index; // current index in the list
                JoystickController currentController;
                lock(syncLock)
                {
                    if(controllers != null) // null during initialization
                    {
                        int listSize = controllers.Count;
                        for(index = 0; index < listSize; index++)
                        {
                            if(controllers[index] == null) continue;
                            if(controllers[index].instanceGuidValue != instanceGuid) continue;
                            // Marks this device as reused, so the setup and Acquire below are
                            // skipped.
                            isDestroying = true; // found an active controller matching this one
                            // A controller already open for this guid keeps its acquired device,
                            // so the new controller wraps that one and the device freshly made
                            // above is released.
                            apiDevice_DInput.Dispose();
                            apiDevice_DInput = controllers[index].InputBuffer.Owner;
                            deviceInfo = apiDevice_DInput.Properties;
                            break;
                        }
                    }
                }
                
				// Create the controller
                currentController = new JoystickController(new DisposableInputQueue(apiDevice_DInput, updateLoopSetting), hardwareMapFactory);
                currentController.hardwareDescriptor = detectionDevInfo;
                currentController.DeviceKind = (DeviceBusType)detectionDevInfo.DeviceType;
                currentController.InstanceName = detectionDevInfo.InstanceName;
                currentController.instanceGuidValue = instanceGuid;
                currentController.ProductName = StringTools.SanitizeDeviceString(detectionDevInfo.ProductName);
                currentController.HardwareGuid = detectionDevInfo.ProductGuid;
                currentController.ProductId = deviceInfo.ProductId;
                currentController.IsXInputDevice = isExcluded;
                try
                {
                    // Reading Revision may throw; the revision then falls back to 0.
                    currentController.revision = deviceInfo.Revision;
                } catch(Exception)
                {
                    currentController.revision = 0;
                }
                currentController.HardwareAxisCount = apiDevice_DInput.Capabilities.AxisCount;
                currentController.ButtonCount2 = apiDevice_DInput.Capabilities.ButtonCount;
                currentController.HardwareHatCount = apiDevice_DInput.Capabilities.PovCount;
                ApplyDeviceMapping(currentController, deviceInfo, out currentController.DefinitionMatchTag);
                
                try
                {
                    string productName;
                    try
                    {
                        // If the device's own product name can't be read, the sanitized detection
                        // name is used.
                        productName = deviceInfo.ProductName;
                    } catch {
                        productName = currentController.ProductName;
                    }

                    // Relative-to-absolute axis conversion applies only to devices that
                    // SpecialDevices lists by vendor, product and name. Any failure in this block
                    // is ignored, and the controller is still added.
                    if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)deviceInfo.VendorId, (ushort)deviceInfo.ProductId, productName))
                    {
                        if(SpecialDevices.GetRelativeAxisRanges((ushort)deviceInfo.VendorId, (ushort)deviceInfo.ProductId, productName, out int minRelMove, out int minSetPoint, out int maxSetPoint))
                        {
                            currentController.InputBuffer.SetPendingEvent(minRelMove, minSetPoint, maxSetPoint, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)deviceInfo.VendorId, (ushort)deviceInfo.ProductId, productName));
                        }
                    }
                } catch(Exception) { }

                // Only a freshly opened device is configured and acquired; a reused one keeps the
                // state set when it was first opened.
                if(!isDestroying)
                {
                    IList<ObjectDescriptor> deviceObjectInstanceList = apiDevice_DInput.GetObjects();
                    if(deviceObjectInstanceList != null)
                    {
                        for(int i2 = 0; i2 < deviceObjectInstanceList.Count; i2++)
                        {
                            // The range is set on the device-wide Properties whenever an object is
                            // flagged as an axis. Every assignment uses the same -65535 to 65535
                            // range, so a device with any axis ends up with that range.
                            if((deviceObjectInstanceList[i2].ObjectId.Flags & ObjectFlags.Axis) != 0)
                            {
                                apiDevice_DInput.Properties.Range = new AxisRange2(-65535, 65535);
                            }
                        }
                    }
                    apiDevice_DInput.Properties.AxisMode = AxisDataMode.Absolute;
                    // Exclusive background access is tied to windowHandle, and the device is
                    // acquired afterwards.
                    apiDevice_DInput.SetCooperativeLevel(windowHandle, CooperativeFlags.EXCLUSIVE | CooperativeFlags.BACKGROUND);
                    apiDevice_DInput.Acquire();
                }

				// Add the controller
				controllerParamsList.Add(new DeviceInfo(currentController, detectionDevInfo));
            }
            catch(Exception) { } // skip this one - something bad happened
        }
        // Any exception for one device drops only that device, and the scan moves on to the next
        // one.
        return controllerParamsList;
    }

    private void BuildJoystickList()
    {
        // Scans the attached devices and passes the resulting list straight to ReadDeviceStates.
        ReadDeviceStates(ScanDevices());
    }
}
