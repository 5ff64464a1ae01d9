/*
 * Discovers DirectInput joysticks on Windows, builds a JoystickEntry for each attached device, and
 * feeds their state to the input system. Initialize starts the poll timer and runs a first
 * enumeration through ApplyDeviceRecords. Each Update advances the timer and deferred device
 * check, handles any pending device change, and then updates the joysticks. System connect and
 * disconnect notifications only raise deviceChangePending and restart the timer, so the actual
 * rescan happens later inside Update. The joysticks list is shared by enumeration, data filling
 * and teardown, and each of them reads or changes it under syncLock.
 */
using Rewired;
using Rewired.Config;
using Rewired.HID;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;
using SharpDirectInput = Rewired.Libraries.SharpDX.DirectInput.DirectInput;

internal partial class DirectInputJoystickManager : PlatformInputManager, IPlatformInputSource
{
  private const PlatformConfig defaultPlatformConfig = PlatformConfig.Default;
  private const PlatformKind platformKind = PlatformKind.Windows;
  /// <summary>
  /// Window handle passed to SetCooperativeLevel when a newly found device is configured.
  /// </summary>
  private IntPtr windowHandle;
  private SharpDirectInput directInput;
  private List<DirectInputJoystickManager.JoystickEntry> joysticks;
  /// <summary>
  /// Bounds the search loop in UpdateControllerData, so it must never exceed joysticks.Count.
  /// </summary>
  private int deviceCountValue;
  private DirectInputJoystickManager.AssignmentStrategy assignmentStrategy;
  private bool deviceChangePending;
  /// <summary>
  /// When true, enumeration drops devices that SpecialDeviceMatcher identifies as XInput devices;
  /// the UseXInput setter writes this same field.
  /// </summary>
  private bool skipUnchangedUpdates;
  private UpdateLoopSetting updateLoopSetting;
  private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
  private PlatformInputManager primaryManager;
  private TimerRealTime pollTimer;
  private IDeferredValue<bool> deferredRebuild;
  private int connectedCount;
  private int deviceCount2;
  private IDeferredValue<List<DirectInputJoystickManager.DeviceRecord>> deviceEnumerationGate;
  private DirectInputJoystickManager.DeviceChangeTracker countListener;
  /// <summary>
  /// Guards joysticks against concurrent access from enumeration, UpdateControllerData and
  /// OnDestroy.
  /// </summary>
  private readonly object syncLock;
  private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap;
  private Func<int> getNewJoystickId;

  public bool UseXInput
  {
    set => this.skipUnchangedUpdates = value;
  }

  public DirectInputJoystickManager(
    UpdateLoopSetting updateLoopSetting,
    bool useXInput,
    IntPtr windowHandle,
    Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager,
    Func<int> getNewJoystickId)
  {
    // Created before the try block so that OnDestroy, called from the catch, can lock it even if
    // construction fails early.
    this.syncLock = new object();
    try
    {
      this.updateLoopSetting = updateLoopSetting;
      this.skipUnchangedUpdates = useXInput;
      this.windowHandle = windowHandle;
      this.getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
      this.getNewJoystickId = getNewJoystickId;
      this.primaryManager = (PlatformInputManager) this;
      this.directInput = new SharpDirectInput();
      this.inputDataUpdateDelegate = new Action<int, ControllerDataUpdater>(this.UpdateControllerData);
      this.countListener = new DirectInputJoystickManager.DeviceChangeTracker();
      // Both deferred values wrap a worker method: deferredRebuild yields the HasDeviceChanged
      // result that PollDeviceTimer inspects, and deviceEnumerationGate wraps
      // GetJoystickDescriptors.
      this.deferredRebuild = new IDeferredValue<bool>(true, new Func<bool>(this.HasDeviceChanged));
      this.deviceEnumerationGate = new IDeferredValue<List<DirectInputJoystickManager.DeviceRecord>>(true, new Func<List<DirectInputJoystickManager.DeviceRecord>>(this.GetJoystickDescriptors));
      this.InitializeDeviceTracking();
    }
    catch (System.Exception ex)
    {
      // OnDestroy null-checks each field it uses, so it releases whatever part of the object was
      // built before the exception is rethrown.
      this.OnDestroy();
      throw ex;
    }
  }

  [CustomObfuscation(rename = false)]
  public override int deviceCount => this.deviceCountValue;

  [CustomObfuscation(rename = false)]
  public override PlatformInputManager primaryInputManager => this.primaryManager;

  [CustomObfuscation(rename = false)]
  public override IInputSource inputSource
  {
    get
    {
      SharpDirectInput o = this.directInput;
      // Returns a new wrapper around the shared DirectInput instance on every access.
      return (IInputSource) new InputSourceWrapper<SharpDirectInput>(o);
    }
  }

  [CustomObfuscation(rename = false)]
  public override InputSource inputSourceType => InputSource.DirectInput;

  [CustomObfuscation(rename = false)]
  public override void Initialize()
  {
    this.assignmentStrategy = new DirectInputJoystickManager.AssignmentStrategy();
    this.pollTimer = new TimerRealTime(1.0);
    this.pollTimer.Start();
    this.RegisterDevices();
  }

  [CustomObfuscation(rename = false)]
  public override void Update(UpdateLoopType updateLoop)
  {
    // The timer step runs first, so a change it flags is handled by ProcessPendingDeviceChanges in
    // the same Update.
    this.PollDeviceTimer();
    this.ProcessPendingDeviceChanges();
    this.UpdateJoysticks();
  }

  [CustomObfuscation(rename = false)]
  public override void OnDestroy()
  {
    // The deferred workers are disposed first; if the joystick list was never built there is
    // nothing more to release.
    if (this.deviceEnumerationGate != null)
      this.deviceEnumerationGate.Dispose();
    if (this.deferredRebuild != null)
      this.deferredRebuild.Dispose();
    if (this.joysticks == null)
      return;
    lock (this.syncLock)
    {
      for (int index = 0; index < this.joysticks.Count; ++index)
      {
        if (this.joysticks[index] != null)
        {
          this.joysticks[index].TryResumeSource();
          this.joysticks[index].ReleaseAll();
        }
      }
    }
  }

  [CustomObfuscation(rename = false)]
  public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() => this.inputDataUpdateDelegate;

  [CustomObfuscation(rename = false)]
  public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
  {
    lock (this.syncLock)
    {
      // Linear search by inputManagerId; on a miss the lock is released before the error is
      // logged.
      for (int index = 0; index < this.deviceCountValue; ++index)
      {
        if (this.joysticks[index].inputManagerId == inputManagerId)
        {
          this.joysticks[index].FillData(data);
          return;
        }
      }
    }
    Logger.LogError((object) ("Invalid joystick Id " + (object) inputManagerId + "!"));
  }

  [CustomObfuscation(rename = false)]
  public override void SystemDeviceConnected()
  {
    // The rescan is not done here; setting the flag and restarting the timer hands the work to the
    // next Update.
    this.deviceChangePending = true;
    this.pollTimer.Start();
    Action deviceConnectedEvent = this._SystemDeviceConnectedEvent;
    if (deviceConnectedEvent == null)
      return;
    deviceConnectedEvent();
  }

  [CustomObfuscation(rename = false)]
  public override void SystemDeviceDisconnected()
  {
    this.deviceChangePending = true;
    this.pollTimer.Start();
    Action deviceDisconnectedEvent = this._SystemDeviceDisconnectedEvent;
    if (deviceDisconnectedEvent == null)
      return;
    deviceDisconnectedEvent();
  }

  [CustomObfuscation(rename = false)]
  public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
  {
  }

  [CustomObfuscation(rename = false)]
  public override IUnifiedMouseSource GetUnifiedMouseSource() => (IUnifiedMouseSource) null;

  [CustomObfuscation(rename = false)]
  public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() => (IUnifiedKeyboardSource) null;

  /// <summary>
  /// Two-phase cycle: while no deferred check is running, the timer is restarted if stopped, and
  /// when its Update reports true the check begins. Once the check has started, the method waits
  /// until the check has completed, the timer has stopped and no enumeration is in progress. It
  /// then flags a device change if the check returned true and restarts the timer. For example, a
  /// check returning false just restarts the timer, with no rescan.
  /// </summary>
  private void PollDeviceTimer()
  {
    if (!this.deferredRebuild.IsStarted)
    {
      if (!this.pollTimer.running)
      {
        this.pollTimer.Start();
        return;
      }
      if (this.pollTimer.Update())
        this.deferredRebuild.Begin();
      return;
    }
    if (!this.deferredRebuild.IsCompleted())
      return;
    if (this.pollTimer.running)
      return;
    if (this.deviceEnumerationGate.IsStarted)
      return;
    if (this.deferredRebuild.Value)
      this.deviceChangePending = true;
    this.pollTimer.Start();
  }

  /// <summary>
  /// Builds one DeviceRecord per usable attached device; an exception for one device is swallowed,
  /// so that device is left out while the rest are still returned.
  /// </summary>
  private List<DirectInputJoystickManager.DeviceRecord> EnumerateDevices()
  {
    List<DirectInputJoystickManager.DeviceRecord> infoList = new List<DirectInputJoystickManager.DeviceRecord>();
    IList<ControllerConfig> value = this.GetAttachedDevices();
    int count = ((ICollection<ControllerConfig>) value).Count;
    for (int i = 0; i < count; ++i)
    {
      if (value[i] == null)
        continue;
      try
      {
        ControllerConfig deviceInstance = value[i];
        Guid appHashKey = deviceInstance.InstanceGuid;
        DeviceInstanceReader reader = new DeviceInstanceReader(this.directInput, appHashKey);
        DeviceProperties properties = reader.Properties;
        bool flag = false;
        if (this.skipUnchangedUpdates)
        {
          flag = SpecialDeviceMatcher.IsXInputDevice(properties.InterfacePath, StringTools.SanitizeDeviceString(deviceInstance.ProductName), string.Empty, deviceInstance.ProductGuid);
          if (flag)
            continue;
        }
        // The id is derived from a SHA-256 hash of the interface path when one exists, so a device
        // keeps the same id across rescans; otherwise the DirectInput instance GUID is used.
        Guid guid = !string.IsNullOrEmpty(properties.InterfacePath) ? MiscTools.CreateGuidHashSHA256(properties.InterfacePath) : deviceInstance.InstanceGuid;
        bool existsAtStartup = false;
        lock (this.syncLock)
        {
          if (this.joysticks != null)
          {
            for (int index1 = 0; index1 < this.joysticks.Count; ++index1)
            {
              if (this.joysticks[index1] != null && this.joysticks[index1].instanceId == guid)
              {
                // An already tracked device reuses its existing reader, and existsAtStartup later
                // skips reconfiguring and reacquiring it.
                reader = this.joysticks[index1].Manager.Source;
                existsAtStartup = true;
                break;
              }
            }
          }
        }
        DirectInputJoystickManager.JoystickEntry entry = new DirectInputJoystickManager.JoystickEntry(new DirectInputJoystickManager.InputQueueHandle(reader, this.updateLoopSetting), this.getHardwareJoystickMap);
        entry.config = deviceInstance;
        entry.productName = deviceInstance.InstanceName;
        entry.instanceId = guid;
        entry.fallbackName = StringTools.SanitizeDeviceString(deviceInstance.ProductName);
        entry.devicePathId = deviceInstance.ProductGuid;
        entry.info = (DirectInputJoystickManager.ControllerInfo) deviceInstance.Type;
        DeviceCapabilities capabilities = reader.Capabilities;
        entry.deviceFlags = properties.ProductId;
        entry.isVirtual = flag;
        try
        {
          // Reading the joystick id can throw; the entry then falls back to sequence number 0.
          entry.sequenceNumber = properties.JoystickId;
        }
        catch (Exception)
        {
          entry.sequenceNumber = 0;
        }
        entry.vendorId = capabilities.AxeCount;
        entry.ButtonCount = capabilities.ButtonCount;
        entry.HatCount = capabilities.PovCount;
        this.ReadSerialNumber(entry, properties, out entry.serialNumber);
        try
        {
          string str;
          // If the device's product name can't be read, the sanitized product name from the
          // instance is used for the special-device lookups.
          try
          {
            str = properties.ProductName;
          }
          catch
          {
            str = entry.fallbackName;
          }
          int axisMin;
          int axisMax;
          int eventTimeoutMilliseconds;
          // Devices that report relative axes get their ranges and timeouts queued on the entry's
          // manager for conversion to absolute values; any failure here is ignored, and the device
          // is still added.
          if (SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort) properties.VendorId, (ushort) properties.ProductId, str))
          {
            if (SpecialDevices.GetRelativeAxisRanges((ushort) properties.VendorId, (ushort) properties.ProductId, str, out axisMin, out axisMax, out eventTimeoutMilliseconds))
              entry.Manager.QueueEvent(axisMin, axisMax, eventTimeoutMilliseconds, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort) properties.VendorId, (ushort) properties.ProductId, str));
          }
        }
        catch (Exception)
        {
        }
        if (!existsAtStartup)
        {
          IList<IDeviceObject> deviceObjects = reader.GetObjects();
          if (deviceObjects != null)
          {
            for (int index = 0; index < ((ICollection<IDeviceObject>) deviceObjects).Count; ++index)
            {
              // Each axis object found sets the device-wide range to -65535..65535 through
              // reader.Properties, not a per-object range.
              if ((deviceObjects[index].TypeInfo.Flags & ObjectTypeFlags.Axis) != 0)
                reader.Properties.Range = new AxisRange2(-65535, 65535);
            }
          }
          // Only new devices are configured: absolute axes, non-exclusive background access so
          // input is still read when the window is unfocused, and then acquisition.
          reader.Properties.AxisMode = DeviceAxisMode.Absolute;
          reader.SetCooperativeLevel(this.windowHandle, CooperativeLevel.NonExclusive | CooperativeLevel.Background);
          reader.Acquire();
        }
        infoList.Add(new DirectInputJoystickManager.DeviceRecord(entry, deviceInstance));
      }
      catch (Exception)
      {
      }
    }
    return infoList;
  }

  /// <summary>
  /// Used once by Initialize to run the first enumeration directly, outside the deferred polling
  /// path.
  /// </summary>
  private void RegisterDevices() => this.ApplyDeviceRecords(this.EnumerateDevices());
}
