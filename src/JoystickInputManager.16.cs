/*
 * Tracks DirectInput joysticks and feeds their input to the controller system. The constructor
 * creates the DirectInput instance and two AsyncWorker instances, and Initialize then builds the
 * first device list. BuildJoystickList enumerates devices, drops XInput devices when skipInactive
 * is set, wraps each remaining device in a ButtonStateTracker and a Joystick, and acquires it.
 * Each Update advances the rescan state, handles any pending refresh and then updates the
 * joysticks, in that order. Connect and disconnect notifications only set refreshPending and
 * restart the scan timer, so Initialize must run first because it creates that timer.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Interfaces;
using Rewired.Config;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource
{
    /// <summary>
    /// Number of live entries in joysticks. UpdateControllerData scans only up to this count, and
    /// deviceCount reports it.
    /// </summary>
    private int joystickCount;
    private IntPtr windowHandle; // window handle
    private List<Joystick> joysticks;
    private DirectInput directInput;
    private ConnectionState connectionState;
    /// <summary>
    /// Set when the device set may have changed, by system notifications or by a rescan whose check
    /// returned true. The pending-refresh step of Update reads it.
    /// </summary>
    private bool refreshPending;
    /// <summary>
    /// When true, BuildJoystickList discards any device that XInputDeviceDetector recognises as an
    /// XInput device.
    /// </summary>
    private bool skipInactive;
    private UpdateLoopSetting updateLoopSetting;
    private Action<int, ControllerDataUpdater> controllerDataUpdateDelegate;
    private PlatformInputManager primaryManager;
    private TimerRealTime deviceScanTimer;
    private AsyncWorker<bool>                           refreshDeferred;
    /// <summary>
    /// While this is zero, UpdateRescanState returns immediately and no rescan is scheduled.
    /// </summary>
    private int changeCount;
    private AsyncWorker<List<DeviceInfoEntry>> deviceInfos;
    /// <summary>
    /// Its HasChanged method is the work that refreshDeferred runs; the bool it returns decides
    /// whether a rescan sets refreshPending.
    /// </summary>
    private DeviceRefreshScheduler scanGate;

    /// <summary>
    /// Guards the joysticks list, which UpdateControllerData, BuildJoystickList and OnDestroy all
    /// read.
    /// </summary>
    private readonly object syncLock = new object();
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareJoystickMapFactory;
    private Func<int> newJoystickIdProvider;

    /// <summary>
    /// Write-only. It changes only skipInactive, so it affects only device lists built afterwards.
    /// </summary>
    public bool UseXInput
    {
        set
        {
            skipInactive = value;
        }
    }

    /// <summary>
    /// Creates a new instance
    /// </summary>
    public JoystickInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId)
    {
        // If any step throws, OnDestroy releases whatever was created before the exception is
        // rethrown. OnDestroy null-checks each field, so a partly built instance is handled.
        try
        {
            this.updateLoopSetting = updateLoopSetting;
            skipInactive = useXInput;
            this.windowHandle = windowHandle;
            hardwareJoystickMapFactory = getHardwareJoystickMap_InputManager;
            newJoystickIdProvider = getNewJoystickId;
            // This manager reports itself as the primary input manager.
            primaryManager = this;
            directInput = new DirectInput();
            controllerDataUpdateDelegate = this.UpdateControllerData;
            scanGate = new DeviceRefreshScheduler();
            refreshDeferred = new AsyncWorker<bool>(true, scanGate.HasChanged);
            // Worker whose work is GetHardwareJoysticks, producing DeviceInfoEntry lists.
            // OnDestroy disposes it.
            deviceInfos = new AsyncWorker<List<DeviceInfoEntry>>(true, () => GetHardwareJoysticks());
            RefreshDirectInputDevices();
        }
        catch (Exception ex)
        {
            OnDestroy();
            throw ex;
        }
    }

    #region Base Members

    /// <summary>
    /// Connected device count
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override int deviceCount { get { return joystickCount; } }

    /// <summary>
    /// A reference to this instance as a PlatformInputManager interface. If this instance is the CompoundInputManager,
    /// it should return the primary PlatformInputManager directly.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager { get { return primaryManager; } }

    /// <summary>
    /// Gets the native input source instance managed by this input manager.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override IInputSource inputSource { get { return new InputSourceWrapper<DirectInput>(directInput); } }

    /// <summary>
    /// Gets the native input source type managed by this input manager.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

    /// <summary>
    /// Initializes the input manager
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        connectionState = new ConnectionState();
        // Scan timer with an interval of 1f. UpdateRescanState and the device notifications
        // restart it to pace rescans.
        deviceScanTimer = new TimerRealTime(1f);
        deviceScanTimer.Start();
        InitializeJoysticks();
    }

    /// <summary>
    /// The main update method for the input manager
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop)
    {
        // The rescan step runs first so that a refreshPending it sets can be handled by
        // ProcessPendingRefresh in the same call, before UpdateJoysticks.
        UpdateRescanState();
        ProcessPendingRefresh();
        UpdateJoysticks();
    }

    /// <summary>
    /// Called when the input manager will be destroyed
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        // Both workers are disposed before the joysticks. The null checks matter because a failed
        // constructor also calls this method.
        if (deviceInfos != null)
        {
            deviceInfos.Dispose();
        }
        if (refreshDeferred != null)
        {
            refreshDeferred.Dispose();
        }

        if (joysticks != null)
        {
            // Holding syncLock keeps the teardown from interleaving with other code that walks the
            // list under the same lock. Null entries are skipped.
            lock (syncLock)
            {
                for (int i = 0; i < joysticks.Count; i++)
                {
                    if (joysticks[i] == null) continue;
                    joysticks[i].TryStopSource();
                    joysticks[i].Dispose3();
                }
            }
        }
    }

    /// <summary>
    /// Returns the delegate used to fill input data
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return controllerDataUpdateDelegate;
    }

    /// <summary>
    /// Fills input data for the specified device type and device.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
    {
        // Linear search by inputManagerId, and only the first match is filled. For example, with
        // ids 3 and 7 and a request for 7, the second joystick fills data and the method returns.
        // If nothing matches, the error is logged after the lock is released.
        lock (syncLock)
        {
            for (int i = 0; i < joystickCount; i++)
            {
                if (joysticks[i].inputManagerId != inputManagerId) continue;
                joysticks[i].FillData(data);
                return;
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    /// <summary>
    /// Called when the system knows a device was connected
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
        // No enumeration happens here. The flag and the restarted timer defer the actual refresh
        // to Update.
        refreshPending = true;
        deviceScanTimer.Start();
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    /// <summary>
    /// Called when the system knows a device was disconnected
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
        refreshPending = true;
        deviceScanTimer.Start();
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    /// <summary>
    /// Sets the Unity joystick ID
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
    {
    }

    /// <summary>
    /// Gets the IUnifiedMouseSource interface of the input manager.
    /// Only required if a supported input source provides it's
    /// own mouse. If not supported, return null.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource()
    {
        return null; // This input manager does not provide a mouse driver.
    }

    /// <summary>
    /// Gets the IUnifiedKeyboardSource interface of the input manager.
    /// Only required if a supported input source provides it's
    /// own keyboard. If not supported, return null.
    /// </summary>
    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        return null; // This input manager does not provide a keyboard driver.
    }

    #endregion

    #region Removable Device Support

    /// <summary>
    /// Rescan state machine, called once per Update. While refreshDeferred runs, nothing changes
    /// until it completes. Once it completes, the timer is stopped and deviceInfos is idle,
    /// refreshPending is set if HasChanged returned true, and the timer restarts. Otherwise a
    /// stopped timer is started, and an elapsed timer starts a new check.
    /// </summary>
    private void UpdateRescanState()
    {
        if (changeCount == 0) return;

        if (refreshDeferred.IsRunning)
        {
            if (!refreshDeferred.TryComplete()) return;
            // A completed check is acted on only when neither the timer nor the device-info worker
            // is running.
            if (deviceScanTimer.running) return;
            if (deviceInfos.IsRunning) return;
            if (refreshDeferred.Result) refreshPending = true;
            deviceScanTimer.Start();
            return;
        }

        if (!deviceScanTimer.running)
        {
            deviceScanTimer.Start();
            return;
        }

        // deviceScanTimer.Update returning true marks the interval as elapsed, which starts the
        // HasChanged check.
        if (deviceScanTimer.Update())
        {
            refreshDeferred.Start();
        }
    }

    #endregion

    #region HID Bridge Setup

    /// <summary>
    /// Builds one DeviceInfoEntry per usable DirectInput device. An exception while handling one
    /// device drops only that device, because the catch continues with the next one.
    /// </summary>
    private List<DeviceInfoEntry> BuildJoystickList()
    {
        var items = new List<DeviceInfoEntry>();
        var bridgedInfo = GetDirectInputDevices();
        for (int i = 0; i < bridgedInfo.Count; i++)
        {
            if (bridgedInfo[i] == null) continue;
            try
            {
                var info = bridgedInfo[i];
                var deviceGuid = info.InstanceGuid;

                var source = new PlatformJoystick(directInput, deviceGuid);
                var diInfo = source.Properties;

                bool isHardwareIdentified = false;
                // An XInput device is disposed at once and left out of the list.
                if (skipInactive)
                {
                    isHardwareIdentified = XInputDeviceDetector.IsXInputDevice(
                        diInfo.InterfacePath,
                        Rewired.Utils.StringTools.SanitizeDeviceString(info.InstanceName),
                        string.Empty,
                        info.Flags);
                    if (isHardwareIdentified)
                    {
                        source.Dispose();
                        continue;
                    }
                }

                // Stable key for the device: a SHA-256-based Guid of the interface path, or the
                // instance Guid when the path is empty. It is compared with instanceKey to
                // recognise devices that are already open.
                var productGuid = !string.IsNullOrEmpty(diInfo.InterfacePath) ? MiscTools.CreateGuidHashSHA256(diInfo.InterfacePath) : info.InstanceGuid;

                bool isConnected = false;

                // Don't reopen already open device handles
                lock (syncLock)
                {
                    // When an existing joystick has the same key, the newly opened source is
                    // disposed and the existing source and its properties are reused. isConnected
                    // then skips setup and acquisition.
                    if (joysticks != null)
                    {
                        for (int j = 0; j < joysticks.Count; j++)
                        {
                            if (joysticks[j] == null) continue;
                            if (joysticks[j].instanceKey != productGuid) continue;
                            source.Dispose();
                            source = joysticks[j].SourceJoystick.Source;
                            diInfo = source.Properties;
                            isConnected = true;
                            break;
                        }
                    }
                }

                // A new ButtonStateTracker and Joystick are created even when the source is
                // reused.
                var driver = new ButtonStateTracker(source, updateLoopSetting);
                var controller = new Joystick(driver, hardwareJoystickMapFactory);

                controller.Descriptor = info;
                controller.productName = info.ProductName;
                controller.instanceKey = productGuid;
                controller.baseName = Rewired.Utils.StringTools.SanitizeDeviceString(info.InstanceName);
                controller.hashSalt = info.Flags;
                controller.HardwareInfo = (ControllerReportCode)info.Type;

                var t = source.Capabilities;
                controller.hardwareProductId = diInfo.ProductId;
                controller.isCalibrated = isHardwareIdentified;
                // If reading JoystickId throws, spareCounter falls back to 0 instead of dropping
                // the device.
                try
                {
                    controller.spareCounter = diInfo.JoystickId;
                }
                catch (Exception)
                {
                    controller.spareCounter = 0;
                }
                controller.axisBase = t.AxisCount;
                controller.buttonBase = t.ButtonCount;
                // The single-pass loop lets break skip device setup for a reused source. Naming
                // and the relative-axis setup still run first.
                do
                {
                    controller.hatCount = t.PovCount;
                    ResolveControllerName(controller, diInfo, out controller.serialNumber);

                    ushort vendorId = (ushort)diInfo.VendorId;
                    ushort productId = (ushort)diInfo.ProductId;
                    var deviceDescription = diInfo.InstanceName;
                    int axisMin = 0, axisMax = 0;
                    int deadZoneToScaleFactor = 0;

                    // Special devices that report relative axes get a conversion to absolute
                    // values, but only if their ranges can be looked up.
                    if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion(vendorId, productId, deviceDescription))
                    {
                        if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges(vendorId, productId, deviceDescription, out axisMin, out axisMax, out deadZoneToScaleFactor))
                        {
                            controller.SourceJoystick.StartPendingTransition(axisMin, axisMax, deadZoneToScaleFactor, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout(vendorId, productId, deviceDescription));
                        }
                    }

                    // A reused source is already configured and acquired, so setup stops here.
                    if (isConnected) break;

                    var deviceObjects = source.GetObjects();
                    if (deviceObjects != null)
                    {
                        for (int j = 0; j < deviceObjects.Count; j++)
                        {
                            // Any axis object sets the range on source.Properties to
                            // -65535..65535, one range for the whole device.
                            if ((deviceObjects[j].ObjectId.Flags & DeviceObjectTypeFlags.Axis) != 0)
                            {
                                source.Properties.Range = new InputRange(-65535, 65535);
                            }
                        }
                    }
                    source.Properties.AxisMode = DeviceAxisMode.Absolute;
                    // Background, non-exclusive access tied to windowHandle, set after absolute
                    // axis mode and before Acquire.
                    source.SetCooperativeLevel(windowHandle, CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                    source.Acquire();
                } while (false);

                // Reached only if every step for this device succeeded.
                items.Add(new DeviceInfoEntry(controller, info));
            }
            catch (Exception)
            {
                continue;
            }
        }
        return items;
    }

    private void InitializeJoysticks()
    {
        // The first device list built at startup is passed straight to NotifyJoystickUpdates.
        NotifyJoystickUpdates(BuildJoystickList());
    }

    #endregion
}
