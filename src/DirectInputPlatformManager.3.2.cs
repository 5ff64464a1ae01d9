/*
 * Tracks DirectInput game controllers for a Rewired input manager. It notices when the set of
 * attached devices changes and reports devices that appeared or vanished through the connect and
 * disconnect events. It also wraps each device in a JoystickDevice that turns hardware readings
 * into Rewired axis and button arrays. HasDeviceChanged is the cheap check, ProcessDeviceChanges
 * compares two device lists by instance GUID, and RaiseDeviceEvent forwards each device left
 * unmatched. A JoystickDevice needs its hardware fields set before Initialize2, which sizes its
 * buffers and loads the hardware map that Update and FillData depend on.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IDirectInputPlatform
{
  /// <summary>
  /// Queried in HasDeviceChanged for the number of attached game-control devices.
  /// </summary>
  private Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
  /// <summary>
  /// While this is zero, HasDeviceChanged never asks changeNotifier for a state change.
  /// </summary>
  private int activeDeviceCount;
  /// <summary>
  /// Device count from the previous check. It is rewritten only when the new count differs, so one
  /// change in count yields exactly one true result.
  /// </summary>
  private int lastDeviceCount;
  private DirectInputPlatformManager.DeviceChangeNotifier changeNotifier;

    #region OtherEvents

    /// <summary>
    /// Raises one event for each non-null device in current whose instanceGuid appears nowhere in
    /// previous, and null lists count as empty. Argument order sets the direction: with current
    /// {A,B}, previous {B} and connected true, only A is reported as connected. Swapping the lists
    /// and passing false would report the vanished devices instead. The search is a nested scan, so
    /// the cost grows with the product of both list sizes.
    /// </summary>
    private void ProcessDeviceChanges(System.Collections.Generic.List<DirectInputPlatformManager.JoystickDevice> current, System.Collections.Generic.List<DirectInputPlatformManager.JoystickDevice> previous, bool connected)
    {
      int currentCount = 0;
      int previousCount;
      if (current != null)
      {
        currentCount = current.Count;
      }


      if (previous != null)
      {
        previousCount = previous.Count;
      }
      else
      {
        previousCount = 0;
      }


      int i = 0;
      while (i < currentCount)
      {
        DirectInputPlatformManager.JoystickDevice device = current[i];
        if (device != null)
        {
          bool found = false;
          int j = 0;
          while (j < previousCount)
          {
            DirectInputPlatformManager.JoystickDevice other = previous[j];
            // Null entries in previous are skipped and never match.
            if (other != null && device.instanceGuid == other.instanceGuid)
            {
              found = true;
              break;
            }


            j++;
          }


          if (!found)
          {
            RaiseDeviceEvent(current[i], connected);
          }


        }


        i++;
      }


    }
    /// <summary>
    /// Builds the event payload only when a handler is attached. A connect event carries a full
    /// BridgedController, while a disconnect carries only the device's rewired id.
    /// </summary>
    private void RaiseDeviceEvent(DirectInputPlatformManager.JoystickDevice device, bool connected)
    {
      if (connected)
      {
        if (_DeviceConnectedEvent != null)
        {
          _DeviceConnectedEvent(device.ToBridgedController());
        }
      }
      else if (_DeviceDisconnectedEvent != null)
      {
        _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
      }
    }
    /// <summary>
    /// A change in count is reported first and stored right away. Unplugging one device and
    /// plugging in another leaves the count unchanged, and this check alone cannot see that case.
    /// </summary>
    private bool HasDeviceChanged()
    {
      int deviceCount = directInput.GetDeviceCount(DeviceType.GameControl, DeviceFlags.AttachedOnly);


      if (lastDeviceCount != deviceCount)
      {
        lastDeviceCount = deviceCount;
        return true;
      }


      // Short-circuit evaluation means HasStateChanged is not called at all while
      // activeDeviceCount is zero.
      if (activeDeviceCount > 0 && changeNotifier.HasStateChanged())
        return true;
      return false;
    }
    /// <summary>
    /// Calls Dispose4 on every non-null device in previous that is absent from current, or on all
    /// of them when current is null. Presence is checked with List.Contains, so it depends on the
    /// element type's equality, not on instanceGuid as in ProcessDeviceChanges.
    /// </summary>
    private void RefreshMatchedControllers(System.Collections.Generic.List<DirectInputPlatformManager.JoystickDevice> current, System.Collections.Generic.List<DirectInputPlatformManager.JoystickDevice> previous)
    {
      if (previous == null) return;
      int i = 0;
      while (i < previous.Count)
      {
        if (previous[i] != null)
        {
          if (current != null)
          {
            if (!current.Contains(previous[i]))
            {
              previous[i].Dispose4();
            }
          }
          else
          {
            previous[i].Dispose4();
          }
        }
        i++;
      }
    }
    /// <summary>
    /// Because of the Conditional attribute, calls to this method and the evaluation of their
    /// arguments are removed unless the DEBUGTHIS symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void LogDebug(string message)
    {
      Rewired.Logger.Log(message);
    }
    /// <summary>
    /// Gets connected DirectInput devices list.
    /// </summary>
    /// <returns></returns>
    private System.Collections.Generic.List<DirectInputPlatformManager.ConnectedJoystick> GetControllerInfos()
    {
      return BuildJoystickList();
    }
    #endregion

    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
      /// <summary>
      /// Stays -1 until a rewired id is assigned, and is sent as the id in disconnect events.
      /// </summary>
      private int rewiredIdValue;
      /// <summary>
      /// Backs both inputManagerId and systemId, and starts at -1.
      /// </summary>
      private int sortOrder;
      public System.Guid ControllerTypeGuid;
      public string controllerName;
      public readonly DirectInputPlatformManager.ControllerEventWriter PlatformData;
      public ControllerDescriptor descriptor;
      public DirectInputPlatformManager.JoystickKind Kind;
      public string InstanceName;
      public string ProductName;
      public int ProductId;
      public System.Guid instanceGuidValue;
      public System.Guid HardwarePidVid;
      public System.Guid persistentGuidHash;
      public int SortPriority;
      public bool IsBluetoothDevice;
      public string BluetoothDeviceName;
      public string DefinitionMatchTag;
      public int AxisCount;
      public int ButtonCount;
      public int HardwareAxisCount;
      public int ControllerButtonCount;
      public int HardwareHatCount;
      public bool IsXInputDevice;
      private float[] axisValues;
      private bool[] ButtonStates;
      private Rewired.HardwareJoystickMap_InputManager hardwareMap;
      private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> hardwareMapFactory;
      /// <summary>
      /// Set when the loaded hardware map has an empty controller-type GUID.
      /// </summary>
      private bool hasEmptyGuid;
      /// <summary>
      /// Becomes true once any axis first reads a nonzero value. It is also carried over by
      /// CopyFrom.
      /// </summary>
      private bool IsInitialized;
      private bool isDisposed;

      [Rewired.CustomObfuscation(rename = false)]
      public int rewiredId
      {
        get
        {
          return rewiredIdValue;
        }
        set
        {
          rewiredIdValue = value;
        }
      }

      [Rewired.CustomObfuscation(rename = false)]
      public int inputManagerId
      {
        get
        {
          return sortOrder;
        }
        set
        {
          sortOrder = value;
        }
      }

      /// <summary>
      /// Prefers the name from the hardware map. If that name is "Unknown Controller", it falls
      /// back to the Bluetooth name, but only for Bluetooth devices that have one. Otherwise it
      /// returns ProductName.
      /// </summary>
      [Rewired.CustomObfuscation(rename = false)]
      public string name
      {
        get
        {
          if (controllerName != "Unknown Controller")
          {
            return controllerName;
          }
          if (IsBluetoothDevice && !string.IsNullOrEmpty(BluetoothDeviceName))
          {
            return BluetoothDeviceName;
          }
          return ProductName;
        }
      }

      /// <summary>
      /// Null while sortOrder is negative, which includes the -1 set by the constructor.
      /// </summary>
      [Rewired.CustomObfuscation(rename = false)]
      public System.Nullable<long> systemId
      {
        get
        {
          if (sortOrder < 0)
          {
            return null;
          }
          return sortOrder;
        }
      }

      [Rewired.CustomObfuscation(rename = false)]
      public int unityId
      {
        get
        {
          return 0;
        }
      }

      [Rewired.CustomObfuscation(rename = false)]
      public Rewired.Controller.Extension extension
      {
        get
        {
          return null;
        }
      }

      [Rewired.CustomObfuscation(rename = false)]
      public System.Guid instanceGuid
      {
        get
        {
          return instanceGuidValue;
        }
      }

      /// <summary>
      /// Returns the per-instance GUID, not persistentGuidHash.
      /// </summary>
      [Rewired.CustomObfuscation(rename = false)]
      public System.Guid persistentGuid
      {
        get
        {
          return instanceGuid;
        }
      }

      /// <summary>
      /// Vibration is accepted but has no effect for these devices.
      /// </summary>
      [Rewired.CustomObfuscation(rename = false)]
      public void SetVibration(float amount, int motorIndex)
      {
      }

      [Rewired.CustomObfuscation(rename = false)]
      public void StopVibration()
      {
      }

      /// <summary>
      /// Both ids start at -1 to mark the device as not yet assigned.
      /// </summary>
      public JoystickDevice(DirectInputPlatformManager.ControllerEventWriter sourceJoystick, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
      {
        PlatformData = sourceJoystick;
        hardwareMapFactory = getHardwareJoystickMap_InputManager;
        sortOrder = -1;
        rewiredIdValue = -1;
      }

      /// <summary>
      /// Order matters here. The counts are derived from the hardware fields, and both arrays must
      /// exist before Update runs at the end to read the initial state. Each hat adds 8 buttons: 12
      /// buttons and 1 hat give ButtonCount 12 + 8 = 20.
      /// </summary>
      public void Initialize2()
      {
        persistentGuidHash = Rewired.Utils.MiscTools.CreateGuidHashSHA1(string.Concat(ProductName, HardwarePidVid));
        AxisCount = HardwareAxisCount;
        ButtonCount = ControllerButtonCount + HardwareHatCount * 8;
        LoadHardwareMap();
        ControllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
        controllerName = hardwareMap.controllerName;
        hasEmptyGuid = ControllerTypeGuid == System.Guid.Empty;
        axisValues = new float[AxisCount];
        ButtonStates = new bool[ButtonCount];
        PlatformData.Suspend();
        Update();
      }

      /// <summary>
      /// Carries ids, input state and the initialized flag over from an older wrapper for the same
      /// device. When the array sizes differ, only the shared prefix is copied: 20 buttons against
      /// 16 copies the first 16.
      /// </summary>
      public void CopyFrom(DirectInputPlatformManager.JoystickDevice other)
      {
        if (other == null) return;
        sortOrder = other.sortOrder;
        rewiredIdValue = other.rewiredIdValue;
        int buttonLimit = Rewired.Utils.MathTools.Min(ButtonStates.Length, other.ButtonStates.Length);
        for (int i = 0; i < buttonLimit; i++)
        {
          ButtonStates[i] = other.ButtonStates[i];
        }
        int axisLimit = Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length);
        for (int i = 0; i < axisLimit; i++)
        {
          axisValues[i] = other.axisValues[i];
        }
        IsInitialized = other.IsInitialized;
        PlatformData.CopyFrom(other.PlatformData);
      }

      /// <summary>
      /// Axes and buttons are read from the same button-state and bit snapshot. The pressed flags
      /// are cleared only after both readers have used them.
      /// </summary>
      [Rewired.CustomObfuscation(rename = false)]
      public void Update()
      {
        PlatformData.SetUpdateLoop2();
        bool[] buttonStates = PlatformData.ButtonStates;
        int[] buttonBits = PlatformData.EventBuffer.ButtonBits;
        ReadAxes(buttonStates, buttonBits);
        ReadButtons(buttonStates, buttonBits);
        PlatformData.ClearPressedFlags();
      }

      /// <summary>
      /// Throws when the axis or button counts differ from the data object. hasReceivedInput is
      /// only ever set to true here, and only after a nonzero axis reading.
      /// </summary>
      [Rewired.CustomObfuscation(rename = false)]
      public void FillData(Rewired.ControllerDataUpdater dataUpdater)
      {
        if (AxisCount != dataUpdater.axisCount || ButtonCount != dataUpdater.buttonCount)
        {
          throw new System.Exception("This controller signature does not match the data object!");
        }
        for (int i = 0; i < AxisCount; i++)
        {
          dataUpdater.axisValues[i] = axisValues[i];
        }
        for (int i = 0; i < ButtonCount; i++)
        {
          dataUpdater.buttonValues[i] = ButtonStates[i];
        }
        if (IsInitialized && !dataUpdater.hasReceivedInput)
        {
          dataUpdater.hasReceivedInput = true;
        }
      }

      /// <summary>
      /// Scores a candidate as the same device. A matching rewired id returns 2 before the layouts
      /// are compared. After that, any difference in axis, button or hat count returns 0. A
      /// matching instance GUID returns 2, a matching persistent hash returns 1, and anything else
      /// returns 0. A reconnected unit of the same product with a new instance GUID scores 1.
      /// </summary>
      public int GetMatchScore(DirectInputPlatformManager.JoystickDevice other)
      {
        if (other.rewiredIdValue == rewiredIdValue) return 2;
        if (HardwareAxisCount != other.HardwareAxisCount) return 0;
        if (ControllerButtonCount != other.ControllerButtonCount) return 0;
        if (HardwareHatCount != other.HardwareHatCount) return 0;
        if (other.instanceGuid == instanceGuid) return 2;
        if (other.persistentGuidHash == persistentGuidHash) return 1;
        return 0;
      }

      private Rewired.BridgedControllerHWInfo CreateHardwareInfo()
      {
        Rewired.BridgedControllerHWInfo info = new Rewired.BridgedControllerHWInfo();
        FillHardwareInfo(info);
        return info;
      }

      [Rewired.CustomObfuscation(rename = false)]
      public Rewired.BridgedController ToBridgedController()
      {
        Rewired.BridgedController controller = new Rewired.BridgedController();
        FillControllerInfo(controller);
        return controller;
      }

      [Rewired.CustomObfuscation(rename = false)]
      public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
      {
        return new Rewired.ControllerDisconnectedEventArgs(rewiredIdValue);
      }

      /// <summary>
      /// Any exception thrown by Poll is swallowed and reported as false.
      /// </summary>
      public bool TryRefresh()
      {
        try
        {
          PlatformData.Source.Poll();
          return true;
        }
        catch
        {
          return false;
        }
      }

      /// <summary>
      /// Exceptions are swallowed, so release does not stop on a failing source.
      /// </summary>
      public void ReleaseResources()
      {
        try
        {
          if (PlatformData.Source != null)
          {
            PlatformData.Source.ReleaseResources();
          }
        }
        catch
        {
        }
      }

      /// <summary>
      /// Exceptions are swallowed, as in ReleaseResources.
      /// </summary>
      public void Deactivate()
      {
        try
        {
          if (PlatformData.Source != null)
          {
            PlatformData.Source.Deactivate();
          }
        }
        catch
        {
        }
      }

      /// <summary>
      /// Picks the axis list by the map's platform, and the cast assumes the map object matches
      /// that platform. For any other platform the axis values are left unchanged.
      /// </summary>
      private void ReadAxes(bool[] buttonStates, int[] buttonBits)
      {
        if (AxisCount <= 0) return;
        Rewired.InputPlatform platform = hardwareMap.map.platform;
        if (platform == Rewired.InputPlatform.RawInput)
        {
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] axes = rawInputMap.Axes_orig;
          if (axes == null) return;
          for (int i = 0; i < axes.Length; i++)
          {
            ReadAxis(axes[i], i, buttonStates, buttonBits);
          }
        }
        else if (platform == Rewired.InputPlatform.DirectInput)
        {
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base directInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes = directInputMap.Axes_orig;
          if (axes == null) return;
          for (int i = 0; i < axes.Length; i++)
          {
            ReadAxis(axes[i], i, buttonStates, buttonBits);
          }
        }
      }

      /// <summary>
      /// Same platform dispatch as ReadAxes, using the map's button list. Each map entry's position
      /// is the button index.
      /// </summary>
      private void ReadButtons(bool[] buttonStates, int[] buttonBits)
      {
        if (ButtonCount <= 0) return;
        Rewired.InputPlatform platform = hardwareMap.map.platform;
        if (platform == Rewired.InputPlatform.RawInput)
        {
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] buttons = rawInputMap.Buttons_orig;
          if (buttons == null) return;
          for (int i = 0; i < buttons.Length; i++)
          {
            UpdateButtonState(buttons[i], i, buttonStates, buttonBits);
          }
        }
        else if (platform == Rewired.InputPlatform.DirectInput)
        {
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base directInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons = directInputMap.Buttons_orig;
          if (buttons == null) return;
          for (int i = 0; i < buttons.Length; i++)
          {
            UpdateButtonState(buttons[i], i, buttonStates, buttonBits);
          }
        }
      }

      /// <summary>
      /// Throws when the hardware map lists more axes than the device reported. The first nonzero
      /// value sets IsInitialized, which FillData then reports as received input.
      /// </summary>
      private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] buttonStates, int[] buttonBits)
      {
        if (index >= AxisCount)
        {
          throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
        }
        axisValues[index] = CalculateAxisValue(axis, buttonStates, buttonBits);
        if (!IsInitialized && axisValues[index] != 0f)
        {
          IsInitialized = true;
        }
      }
    }
}
