/*
 * Enumerates DirectInput game controllers, keeps JoystickDevice wrappers for them and hands their
 * state to the input system by manager id. Initialize builds the first device list synchronously.
 * After that, each Update advances a real-time rescan timer, applies pending list changes and
 * updates the controllers. When the timer elapses, a device-count check runs; a true result, or an
 * OS connect or disconnect notification, sets deviceListChanged. Scans reuse the DirectInput host
 * of a known controller with the same instance key, so only newly seen devices are configured and
 * acquired. Initialize must run before Update, because Update uses the timer and change tracker
 * that Initialize creates.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Libraries.SharpDX;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Internal;
using Rewired.Platforms;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms.Custom;
using Rewired.ComponentControls.Effects;
using Rewired.HID;
using Rewired.Utils;
using Rewired.Utils.Libraries.TinyJson;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource
{
    /// <summary>
    /// Window handle passed to SetCooperativeLevel when a newly seen device is acquired.
    /// </summary>
    nint windowHandle;

    Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;

    /// <summary>
    /// Controller list that BuildDeviceRecords, UpdateControllerData and OnDestroy read only while
    /// holding syncRoot.
    /// </summary>
    List<JoystickDevice> controllers;

    /// <summary>
    /// Number of leading entries of controllers that UpdateControllerData searches; it is also
    /// returned as deviceCount.
    /// </summary>
    int controllerCount;

    ControllerChangeTracker changeTracker;

    /// <summary>
    /// Set by system connect or disconnect notifications and by a finished count check whose result
    /// is true.
    /// </summary>
    bool deviceListChanged;

    /// <summary>
    /// When true, BuildDeviceRecords skips devices that XInputDeviceDetector reports as XInput
    /// devices; it is set from useXInput and from the UseXInput setter.
    /// </summary>
    bool ignoreInput;

    Rewired.Config.UpdateLoopSetting updateLoopSetting;

    Action<int, ControllerDataUpdater> inputDataUpdateDelegate;

    Rewired.PlatformInputManager primaryManager;

    Rewired.Utils.Classes.Utility.TimerRealTime scanTimer;

    /// <summary>
    /// Count-change check started when the scan timer elapses; UpdateScanTimer reads its bool
    /// result.
    /// </summary>
    Lazy<bool> deviceScanPending;

    int addedCount;

    int deviceCount2;

    Lazy<List<ConnectedJoystick>> deviceRecordsLazy;

    IdPool deviceListLock;

    readonly object syncRoot;

    Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap;

    Func<int> getNewJoystickId;

    public bool UseXInput
    {
        set
        {
            ignoreInput = value;
        }
    }

    public JoystickInputManager(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId)
    {
        // The lock object is created before the try block, ahead of anything that can throw.
        syncRoot = new object();
        try
        {
            {
                this.updateLoopSetting = updateLoopSetting;
                ignoreInput = useXInput;
                this.windowHandle = windowHandle;
                getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
                this.getNewJoystickId = getNewJoystickId;
                // This manager reports itself as the primary input manager.
                primaryManager = this;
                directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
                inputDataUpdateDelegate = new Action<int, ControllerDataUpdater>(UpdateControllerData);
                deviceListLock = new IdPool();
                deviceScanPending = new Lazy<bool>(true, HasDeviceCountChanged);
                deviceRecordsLazy = new Lazy<List<ConnectedJoystick>>(true, GetJoystickInfos);
                RequestDeviceEnumeration();
            }
        }
        catch (Exception ex)
        {
            {
                // OnDestroy null-checks each field, so it releases only what was created before
                // the failure; the exception then propagates to the caller.
                OnDestroy();
                throw ex;
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount
    {
        get
        {
            return controllerCount;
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
            // Each read creates a new wrapper around the same DirectInput instance.
            return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(directInput);
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType
    {
        get
        {
            return Rewired.InputSource.DirectInput;
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        changeTracker = new ControllerChangeTracker();
        // Real-time timer with an interval of 1 that paces rescans; starting it here means the
        // first UpdateScanTimer call finds it running.
        scanTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1f);
        scanTimer.Start();
        // The first device list is built and applied at once rather than waiting for the timer.
        StartDeviceScan();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType updateLoop)
    {
        // Order matters: the timer step may mark the list changed, pending changes are applied
        // next, and only then are controllers updated.
        UpdateScanTimer();
        ProcessPendingChanges();
        UpdateAllControllers();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        // The scan helpers are disposed before any controller is released.
        if (deviceRecordsLazy != null)
        {
            deviceRecordsLazy.Dispose();
        }

        if (deviceScanPending != null)
        {
            deviceScanPending.Dispose();
        }

        if (controllers != null)
        {
            lock (syncRoot)
            {
                // Each non-null controller is released and then disposed; null slots are skipped.
                for (int i = 0; i < controllers.Count; i++)
                {
                    if (controllers[i] != null)
                    {
                        controllers[i].Release();
                        controllers[i].Dispose4();
                    }
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return inputDataUpdateDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
    {
        lock (syncRoot)
        {
            {
                // Only the first controllerCount entries are searched. With controllerCount 2, an
                // id held only by controllers[3] is logged as invalid. The first match fills data
                // and returns.
                for (int i = 0; i < controllerCount; i++)
                {
                    if (controllers[i].inputManagerId == inputManagerId)
                    {
                        controllers[i].FillData(data);
                        return;
                    }
                }

                Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
        // The list is marked changed immediately and the timer is started again, so timed checks
        // resume from this point.
        deviceListChanged = true;
        scanTimer.Start();
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
        // Disconnects are handled the same way as connects; the actual difference is found by the
        // next scan.
        deviceListChanged = true;
        scanTimer.Start();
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

    void UpdateScanTimer()
    {
        // When no check is active, the timer paces the next one. If the timer is running and
        // elapses, the check is started. If the timer is stopped, it is restarted.
        if (!deviceScanPending.IsActive)
        {
            if (scanTimer.running)
            {
                if (scanTimer.Update())
                    deviceScanPending.Run();

                return;
            }

            scanTimer.Start();
            return;
        }

        // While a check is active, its result is consumed only when three things hold: the check
        // has completed, the timer is stopped and no record build is in progress.
        if (!deviceScanPending.IsComplete())
            return;

        if (scanTimer.running)
            return;

        if (deviceRecordsLazy.IsActive)
            return;

        // A true check result marks the device list for rebuilding; either way the timer starts
        // the next cycle.
        if (deviceScanPending.Result)
            deviceListChanged = true;

        scanTimer.Start();
    }

    List<ConnectedJoystick> BuildDeviceRecords()
    {
        List<ConnectedJoystick> result = new List<ConnectedJoystick>();
        // A null entry or any exception while handling a device drops only that device from the
        // result.
        IList<DeviceInfo> devices = GetDirectInputDevices();
        {
            int count = devices.Count;
            for (int i = 0; i < count; i++)
            {
                if (devices[i] == null)
                    continue;

                try
                {
                    DeviceInfo device = devices[i];
                    Guid instanceGuid = device.InstanceGuid;
                    // A host is opened on the instance GUID; it is replaced below if a known
                    // controller already owns this device.
                    JoystickHost host = new JoystickHost(directInput, instanceGuid);
                    Guid instanceKey = device.InstanceGuid;
                    ControllerLayout properties = host.Properties;
                    bool isXInput = false;
                    {
                        // XInput detection runs only when ignoreInput is set. Otherwise isXInput
                        // stays false and the device is kept.
                        if (ignoreInput)
                        {
                            isXInput = XInputDeviceDetector.IsXInputDevice(properties.InterfacePath, Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
                            if (isXInput)
                                continue;
                        }
                    }
                    // A non-empty interface path replaces the instance GUID with a SHA-256-derived
                    // GUID of that path. Two scans of the same path therefore yield the same key.
                    if (!string.IsNullOrEmpty(properties.InterfacePath))
                    {
                        instanceKey = Rewired.Utils.MiscTools.CreateGuidHashSHA256(properties.InterfacePath);
                    }
                    bool found = false;
                    JoystickDevice joystick;
                    // Matching takes the lock because the controller list is shared with
                    // UpdateControllerData and OnDestroy.
                    lock (syncRoot)
                    {
                        {
                            if (controllers != null)
                            {
                                for (int j = 0; j < controllers.Count; j++)
                                {
                                    if (controllers[j] == null)
                                        continue;

                                    if (controllers[j].instanceKey == instanceKey)
                                    {
                                        // The existing, already-acquired host is reused, and found
                                        // skips the setup and Acquire step further down.
                                        host = controllers[j].ButtonReader.Host;
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // A new JoystickDevice is built on every scan, even for a known device; only
                    // the host is reused.
                    joystick = new JoystickDevice(new ButtonStateReader(host, updateLoopSetting), getHardwareJoystickMap);
                    joystick.settings = device;
                    joystick.InstanceName = device.InstanceName;
                    joystick.instanceKey = instanceKey;
                    joystick.ProductName = Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName);
                    joystick.DeviceGuid = device.ProductGuid;
                    joystick.DeviceKind = (ControllerKind)device.Type;
                    DeviceCapabilityInfo capabilities = host.Capabilities;
                    joystick.ProductId = properties.ProductId;
                    joystick.IsXInputDevice = isXInput;
                    // If reading JoystickId throws, the priority falls back to 0 instead of
                    // dropping the device.
                    try { joystick.priority = properties.JoystickId; } catch (Exception) { joystick.priority = 0; }
                    joystick.HardwareAxisCount = capabilities.AxisCount;
                    joystick.ButtonCount = capabilities.ButtonCount;
                    joystick.HardwareHatCount = capabilities.PovCount;
                    ApplyControllerLayout(joystick, properties, out joystick.MatchTag);
                    try
                    {
                        string productName;
                        try
                        {
                            // If reading the property-reported product name throws, the sanitized
                            // enumeration name is used for the special-device lookup.
                            productName = properties.ProductName;
                        }
                        catch
                        {
                            productName = joystick.ProductName;
                        }
                        // Devices listed as needing relative-to-absolute conversion get their axis
                        // ranges, sensitivity and event timeout queued on the reader. Failures
                        // here are ignored and the device is still added.
                        if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, productName))
                        {
                            int xMax;
                            int yMax;
                            int sensitivity;
                            if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, productName, out xMax, out yMax, out sensitivity))
                            {
                                joystick.ButtonReader.SetPendingChange(xMax, yMax, sensitivity, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, productName));
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    {
                        // Only hosts opened in this scan are configured. Reused hosts keep their
                        // earlier settings and acquisition.
                        if (!found)
                        {
                            IList<DeviceObjectEntry> objects = host.GetObjects();
                            if (objects != null)
                            {
                                for (int k = 0; k < objects.Count; k++)
                                {
                                    if ((objects[k].ObjectId.Flags & ObjectTypeFlags.Axis) != 0)
                                    {
                                        // Finding any axis object sets the device-wide range to
                                        // -65535..65535. Further axes only set the same value
                                        // again.
                                        host.Properties.Range = new AxisRange(-65535, 65535);
                                    }
                                }
                            }
                            host.Properties.AxisMode = AxisReportMode.Absolute;
                            // Background, non-exclusive cooperation is set before Acquire and uses
                            // the stored window handle.
                            host.SetCooperativeLevel(windowHandle, CooperationFlags.Background | CooperationFlags.NonExclusive);
                            host.Acquire();
                        }
                    }
                    // A record is added only when no step above threw for this device.
                    result.Add(new ConnectedJoystick(joystick, device));
                }
                catch (Exception)
                {
                }
            }
        }

        return result;
    }

    void StartDeviceScan()
    {
        // Records are built and passed straight to RefreshControllers, with no timer or count
        // check involved.
        RefreshControllers(BuildDeviceRecords());
    }
}
