internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform
{
  /// <summary>
  /// A class for interacting with a joystick via the RAWINPUT or DIRECTINPUT API on Windows. This is used by
  /// PlatformInputManager to feed data to the engine.
  /// </summary>
  private partial class DeviceIdentity : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
  {
    public System.Guid ControllerTypeGuid;
    public string HardwareName;
    public readonly JoystickInputManager.ButtonStateSync ButtonSync;
    public DeviceDescriptor2 HardwareInfo;
    public JoystickInputManager.DeviceType JoystickType;
    public string DeviceLabel;
    public string BaseName;
    public int ProductId;
    public System.Guid InstanceIdentity;
    public System.Guid DevicePidVidGuid;
    public System.Guid IdentityHash;
    public int RevisionNumber;
    public bool IsBluetoothDevice;
    public string AlternateName;
    public string DefinitionMatchTag;
    public int AxisCount;
    public int ButtonCount;
    public int HardwareAxisCount;
    public int ButtonCount2;
    public int HatCount;
    public bool IsVirtual;
    private float[] axisValues;
    private bool[] buttonValues;
    private Rewired.HardwareJoystickMap_InputManager hardwareMap;
    private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> hardwareMapFactory;
    private bool hasHats;
    private bool hasInputChanged;
    private bool disposed;

    // System

    /// <summary>
    /// Gets or sets the Rewired id of this joystick.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public int rewiredId { get { return this.rewiredIdValue; } set { this.rewiredIdValue = value; } }
    private int rewiredIdValue;

    // Input Manager Properties

    /// <summary>
    /// Gets the Id assigned by the System to this device.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public int inputManagerId { get { return this.SortOrder; } set { this.SortOrder = value; } }
    private int SortOrder;

    /// <summary>
    /// Gets the name of the controller. This is only for debugging/display purposes. Do not branch code based on this.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public string name
    {
      get
      {
        // The mapped name is used unless the map falls back to "Unknown Controller". In that case
        // a Bluetooth device's alternate name is preferred over the base name.
        if(this.HardwareName != "Unknown Controller") return this.HardwareName;
        if(this.IsBluetoothDevice && !string.IsNullOrEmpty(this.AlternateName)) return this.AlternateName;
        return this.BaseName;
      }
    }

    /// <summary>
    /// Gets the system id of the joystick, or null if none has been assigned.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public long? systemId { get { return (this.SortOrder < 0) ? (long?)null : (long)this.SortOrder; } }

    /// <summary>
    /// Not used on this platform. Always 0.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public int unityId { get { return 0; } }

    /// <summary>
    /// Gets the Joystick extension if it exists, otherwise null.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public Rewired.Controller.Extension extension { get { return null; } }

    /// <summary>
    /// Gets the Joystick's instance identifier Guid.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public System.Guid instanceGuid { get { return this.InstanceIdentity; } }

    /// <summary>
    /// Gets the Joystick's persistent identifier Guid. This is the same as the instance Guid.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public System.Guid persistentGuid
    {
      get
      {
        return this.instanceGuid;
      }
    }

    // Methods

    /// <summary>
    /// Starts or stops vibration on a force feedback motor. (Not currently supported)
    /// </summary>
    /// <param name="amount">Amount of vibration [0, 1]. 0 = off.</param>
    /// <param name="motorIndex">Motor index.</param>
    [Rewired.CustomObfuscation(rename = false)]
    public void SetVibration(float amount, int motorIndex)
    {
      // Not currently supported
    }

    /// <summary>
    /// Stops vibration on all motors.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public void StopVibration()
    {
      // Not currently supported
    }

    public DeviceIdentity(JoystickInputManager.ButtonStateSync sourceJoystick, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
    {
      this.ButtonSync = sourceJoystick;
      this.hardwareMapFactory = getHardwareJoystickMap_InputManager;

      // -1 means no id has been assigned yet. systemId returns null while the sort order is
      // negative.
      this.SortOrder = -1;
      this.rewiredIdValue = -1;
    }

    public void Initialize2()
    {
      // The hash combines the base name and the product/vendor guid, so two identical devices get
      // the same hash. GetMatchScore therefore treats an equal hash only as a weak match.
      this.IdentityHash = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.BaseName + this.DevicePidVidGuid);
      this.AxisCount = this.HardwareAxisCount;
      // Each hat takes 8 slots at the end of the button buffer. For example, 12 buttons and 2 hats
      // give 12 + 2 * 8 = 28 buttons.
      this.ButtonCount = this.ButtonCount2 + this.HatCount * 8;

      // The hardware map has to be loaded before the next lines read its identifier guid and
      // controller name. The axis and button passes in Update also read from it.
      this.LoadHardwareMap();

      this.ControllerTypeGuid = this.hardwareMap.hardwareMapIdentifier.guid;
      this.HardwareName = this.hardwareMap.controllerName;
      // When no controller type was identified (empty guid), hats are treated as present.
      this.hasHats = (this.ControllerTypeGuid == System.Guid.Empty) ? true : false;

      // Setup buffer data
      this.axisValues = new float[this.AxisCount];
      this.buttonValues = new bool[this.ButtonCount];

      // The buffers have to exist before the first poll, because Update writes into them
      // immediately.
      this.ButtonSync.Enable();

      this.Update(); // Immediately poll the Joystick
    }

    public void CopyFrom(DeviceIdentity other)
    {
      // A null source leaves this device unchanged.
      if(other == null) return;

      // Transfer ids
      this.SortOrder = other.SortOrder;
      this.rewiredIdValue = other.rewiredIdValue;

      // Transfer buffer data
      for(int i = 0; i < System.Math.Min(this.axisValues.Length, other.axisValues.Length); i++)
      {
        this.axisValues[i] = other.axisValues[i];
      }
      for(int i = 0; i < System.Math.Min(this.buttonValues.Length, other.buttonValues.Length); i++)
      {
        this.buttonValues[i] = other.buttonValues[i];
      }
      // The first-input flag is carried over so that input already detected is not reported as new
      // after a reconnect.
      this.hasInputChanged = other.hasInputChanged;

      // Transfer the source joystick readings
      this.ButtonSync.ImportFrom(other.ButtonSync);
    }

    [Rewired.CustomObfuscation(rename = false)]
    public void Update()
    {
      // BeginUpdate is called before the raw arrays are read, and ClearFrameFlags only after both
      // passes. This way the axis and button passes see the same frame of readings.
      this.ButtonSync.BeginUpdate();

      bool[] rawButtons = this.ButtonSync.ButtonValues;
      int[] rawPOVs = this.ButtonSync.EventRecorder.ButtonStates;

      // Axes are read before buttons. Both passes can set the first-input flag, and the button
      // pass skips its check once it is set.
      this.ReadAxisValues(rawButtons, rawPOVs);
      this.UpdateButtons(rawButtons, rawPOVs);

      this.ButtonSync.ClearFrameFlags();
    }

    private void ReadAxisValues(bool[] rawButtons, int[] rawPOVs)
    {
      // A device with no axes skips the map entirely, so the map is never touched for it.
      if(this.AxisCount <= 0) return;

      Rewired.InputPlatform platform = this.hardwareMap.map.platform;

      // RAWINPUT
      if(platform == Rewired.InputPlatform.Win_RawInput)
      {
        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.hardwareMap.map;
        var axes = rMap.Axes_orig;
        // A map with no axis entries leaves the axis buffer unchanged.
        if(axes == null) return;
        // Polled axis values
        for(int i = 0; i < axes.Length; i++) this.UpdateAxis(axes[i], i, rawButtons, rawPOVs);
      }
      // DIRECTINPUT
      else if(platform == Rewired.InputPlatform.Win_DirectInput)
      {
        Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base dMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.hardwareMap.map;
        var axes = dMap.Axes_orig;
        if(axes == null) return;
        // Polled axis values
        for(int i = 0; i < axes.Length; i++) this.UpdateAxis(axes[i], i, rawButtons, rawPOVs);
      }
    }

    private void UpdateButtons(bool[] rawButtons, int[] rawPOVs)
    {
      // A device with no buttons skips the map entirely, so the map is never touched for it.
      if(this.ButtonCount <= 0) return;

      Rewired.InputPlatform platform = this.hardwareMap.map.platform;

      // RAWINPUT
      if(platform == Rewired.InputPlatform.Win_RawInput)
      {
        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.hardwareMap.map;
        var buttons = rMap.Buttons_orig;
        // A map with no button entries leaves the button buffer unchanged.
        if(buttons == null) return;
        // Polled button values
        for(int i = 0; i < buttons.Length; i++) this.UpdateButton(buttons[i], i, rawButtons, rawPOVs);
      }
      // DIRECTINPUT
      else if(platform == Rewired.InputPlatform.Win_DirectInput)
      {
        Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base dMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.hardwareMap.map;
        var buttons = dMap.Buttons_orig;
        if(buttons == null) return;
        // Polled button values
        for(int i = 0; i < buttons.Length; i++) this.UpdateButton(buttons[i], i, rawButtons, rawPOVs);
      }
    }

    // Data Functions

    [Rewired.CustomObfuscation(rename = false)]
    public void FillData(Rewired.ControllerDataUpdater dataUpdater)
    {
      // Set axis data
      if(this.AxisCount != dataUpdater.axisCount) throw new System.Exception("This controller signature does not match the data object!");
      // Both counts must match the data object exactly, or the copy below would index out of
      // range.
      if(this.ButtonCount != dataUpdater.buttonCount) throw new System.Exception("This controller signature does not match the data object!");
      for(int i = 0; i < this.AxisCount; i++)
      {
        dataUpdater.axisValues[i] = this.axisValues[i];
      }

      // Set button data
      for(int i = 0; i < this.ButtonCount; i++)
      {
        dataUpdater.buttonValues[i] = this.buttonValues[i];
      }

      // The flag is only ever raised here and never cleared, so the data object is not reset by
      // this method.
      if(this.hasInputChanged) dataUpdater.hasReceivedInput = true;
    }

    /// <summary>
    /// Scores how well this device matches another device. This can be used to recognize a re-connected device.
    /// </summary>
    /// <param name="other">Other controller to test.</param>
    /// <returns>2 for a strong match, 1 for a weaker match, 0 if the devices cannot be the same.</returns>
    public int GetMatchScore(DeviceIdentity other)
    {
      // Same Rewired id
      if(other.rewiredIdValue == this.rewiredIdValue) return 2;

      // Axis count must match
      if(other.HardwareAxisCount != this.HardwareAxisCount) return 0;

      // Button count must match
      if(other.ButtonCount2 != this.ButtonCount2) return 0;
      
      // Hat count must match
      if(other.HatCount != this.HatCount) return 0;

      // An equal instance guid counts as strong only after the axis, button and hat counts agree.
      if(other.instanceGuid == this.instanceGuid) return 2; // Instance guid

      // Identity hash of name and device guid. Identical devices may share it.
      if(other.IdentityHash == this.IdentityHash) return 1; 

      return 0;
    }

    private Rewired.BridgedControllerHWInfo CreateHardwareInfo()
    {
      Rewired.BridgedControllerHWInfo hwInfo = new Rewired.BridgedControllerHWInfo();
      FillHardwareInfo(hwInfo);
      return hwInfo;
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
      return new Rewired.ControllerDisconnectedEventArgs(this.rewiredIdValue);
    }

    /// <summary>
    /// Connects to the joystick.
    /// </summary>
    /// <returns>True if the connecting succeeded, otherwise false.</returns>
    public bool TryInitializeSource()
    {
      try
      {
        // Acquire the device
        this.ButtonSync.Source.Acquire();

        return true;
      }
      catch
      {
        // Catch all errors - do not allow the system to crash due to Joystick failure
        return false;
      }
    }

    public void NotifySourceAttached()
    {
      try
      {
        // Errors from the source are swallowed so a device notification can never throw into the
        // caller.
        if(this.ButtonSync.Source != null) this.ButtonSync.Source.NotifyAttached();
      }
      catch { }
    }

    public void NotifySourceDetached()
    {
      try
      {
        // Errors from the source are swallowed so a device notification can never throw into the
        // caller.
        if(this.ButtonSync.Source != null) this.ButtonSync.Source.NotifyDetached();
      }
      catch { }
    }

    private void UpdateAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base aMap, int i, bool[] rawButtons, int[] rawPOVs)
    {
      // A map with more axis entries than AxisCount is rejected here, before the buffer write
      // could go out of range.
      if(i >= this.AxisCount) throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");

      this.axisValues[i] = ReadAxisValue(aMap, rawButtons, rawPOVs);

      // Check whether axis magnitude is set (non-zero)
      if(this.axisValues[i] != 0.0f)
      {
        // Input detection
        if(!this.hasInputChanged)
        {
          this.hasInputChanged = true;
        }
      }
    }

    private void UpdateButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base bMap, int i, bool[] rawButtons, int[] rawPOVs)
    {
      // A map with more button entries than ButtonCount is rejected here, before the buffer write
      // could go out of range.
      if(i >= this.ButtonCount) throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

      // The value is stored before the early returns, so the buffer is refreshed every frame even
      // after input has been detected.
      this.buttonValues[i] = IsButtonPressed(bMap, rawButtons, rawPOVs);

      if(this.hasInputChanged) return; // Input has already been detected
      if(!this.buttonValues[i]) return; // No button press

      // Input detection
      this.hasInputChanged = true;
    }
  }
}
