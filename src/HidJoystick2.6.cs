using System;
using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.Utils.Interfaces;
using Rewired.HID.Drivers;

/** \cond PRIVATE */
/// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="PublicClass"]/*' />

internal class HidJoystick2 : DeviceBase, IDisposable, IDeviceSource, IPollable {
    
    private int _joystickId;
    private InputSourceType _sourceType;
    private nint _sourceHandle;
    private ButtonLoopSet _buttons;
    private Axis2[] _axes;
    private ButtonElement[] _hats;
    private int[] _hatValues;
    private HIDAccelerometer[] _accelerometers;
    private HIDGyroscope[] _gyroscopes;
    private HIDTouchpad[] _touchpads;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private int _accelerometerCount;
    private int _gyroscopeCount;
    private int _touchpadCount;
    private HidOutputReportHandler _outputReportHandler;
    private ListAxisSource _elementSet;
    private bool _disposed;
    

    #region Public Properties

    /// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="Id"]/*' />
    public int JoystickId { get { return _joystickId; } }
    
    /// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="SourceType"]/*' />
    public InputSourceType SourceType { get { return _sourceType; } }
    
    /// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="SourceHandle"]/*' />
    public nint SourceHandle { get { return _sourceHandle; } }

    /// <summary>
    /// Gets an array of all Button values from the last hardware state update.
    /// DO NOT modify this array or its contents!
    /// </summary>
    public bool[] ButtonStates { get { return _buttons.Current.effectiveValue; } }
        
    /// <summary>
    /// Gets an array of all HAT values from the last hardware state update.
    /// DO NOT modify this array or its contents!
    /// </summary>
    public int[] HatValues { get { return _hatValues; } }
        
    /// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="ButtonCount"]/*' />
    public int ButtonCount { get { return _buttonCount; } }
    
    /// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="AxisCount"]/*' />
    public int AxisCount { get { return _axisCount; } }
    
    /// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="HatCount"]/*' />
    public int HatCount { get { return _hatCount; } }

    /// <summary>
    /// Checks if the joystick supports input. Currently this is just a check for any buttons, axes or hats.
    /// </summary>
    public bool HasRawElements {
        get {
            // Sensors and touchpads are not counted here, so a device that has only those reports
            // false.
            return _buttonCount > 0 ||
            _axisCount > 0 ||
            _hatCount > 0;
        }
    }

    /// <summary>
    /// Checks if the joystick has a vibration motor.
    /// </summary>
    public bool HasVibrationMotor {
        get { 
            // A null driver reads as having no motors, not as an error.
            if(_driver == null) return false;
            return _driver.VibrationMotorCount > 0;
        }
    }

    /// <summary>
    /// Gets the number of vibration motors supported.
    /// </summary>
    public int VibrationMotorCount {
        get { 
            if(_driver == null) return 0;
            return _driver.VibrationMotorCount;
        }
    }

    /// <summary>
    /// Gets the source of the Joystick data.
    /// </summary>
    public InputSource InputSource { get { return InputSource.CustomHid; } }

    public HidOutputReportHandler OutputReportHandler { get { return _outputReportHandler; } }

    public IAxisSource ElementSet { get { return _elementSet; } }

    #endregion

    public HidJoystick2(int joystickId, InputSourceType joystickSourceType, nint joystickSourceHandle, HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {
        _driver = driver;
        _outputReportHandler = hidOutputReportHandler;

        // The driver may be null at this point, so no controller extension is created; later input
        // and Initialize calls still use _driver.
        if(_driver != null) {
            DeviceSpecificControllerExtension = _driver.CreateControllerExtension();
        }

        _joystickId = joystickId;
        _sourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;
        _elementSet = new ListAxisSource();

        // Initialize reads every count and element array from _driver, so a null driver throws
        // here even though the vibration properties tolerate one.
        Initialize();
        // Finish is called only after Initialize has added every axis, so the element set is
        // closed with its full axis list; adding axes after this point is outside the shown flow.
        _elementSet.Finish();
    }

    /// <summary>
    /// Internal use only. Do not call directly.
    /// Updates the status of the Joystick. Call ReInput.UpdateControllers() to update all Controllers.
    /// </summary>
    public override void Update(UpdateLoopType a) {
        base.Update(a);

        // Buttons keep state per update loop, so the loop is selected before any value is read or
        // written for it.
        _buttons.SetUpdateLoop(a);
        
        // Only gyroscopes receive the per-loop update here; accelerometers and touchpads are
        // exposed as the driver's own arrays and are not stepped.
        for(int i = 0; i < _gyroscopeCount; i++) {
            _gyroscopes[i].Update(a);
        }
    }

    /// <summary>
    /// Internal use only. Do not call directly.
    /// Finalizes the Update with controllers that require finalization
    /// </summary>
    public override void UpdateFinished() {
        // This runs once the update is finished, so "was true this frame" flags set during the
        // update stay readable until then and start clear on the next one.
        _buttons.Current.ClearWasTrueThisFrame();
    }

    /// <include file='Documentation/InternalCoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="PublicMethod"]/Method[@name="UpdateValues"]/*' />
    public void UpdateValue(nint a, int b, int n, int o, float p) {
        // An empty or negative-length report is ignored before parsing, so the previous button,
        // axis and hat values stay as they were.
        if(b <= 0) return;
        // The driver must parse the report before the copy steps below, since each of them reads
        // the driver's element values as they stand after parsing.
        _driver.ParseInputReport(a, b, p);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    /// <summary>
    /// Internal use only. Do not call directly.
    /// </summary>
    public override void Acquire() { }

    /// <summary>
    /// Internal use only. Do not call directly.
    /// </summary>
    public override void Unacquire() { }

    /// <summary>
    /// Gets whether the device is attached.
    /// </summary>
    public override bool IsAttached() { return HidDeviceStatus.IsConnected; }

    /// <summary>
    /// Specifies the Joystick Id updates are for.
    /// This is needed for the initial device listing prior to the native Id becoming available.
    /// </summary>
    public void SetJoystickId(int a) {
        _joystickId = a;
    }
    
    /// <summary>
    /// Setting the Joystick Source Handle is needed for IdentificationSet.SetId to work on the fake Joysticks created for the initial device list.
    /// </summary>
    public void SetJoystickSourceHandle(nint a) {
        _sourceHandle = a;
    }

    #region Init

    /// <summary>
    /// Sets up buttons, axes, POV hats and sensors from the driver
    /// </summary>
    private void Initialize() {
        _buttonCount = _driver.ButtonCount;
        _axisCount = _driver.AxisCount;
        _hatCount = _driver.HatCount;
        _accelerometerCount = _driver.AccelerometerCount;
        _gyroscopeCount = _driver.GyroscopeCount;
        _touchpadCount = _driver.TouchpadCount;

        _buttons = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);

        // Set up axes and element data structures
        _axes = new Axis2[_axisCount];
        for(int i = 0; i < _axisCount; i++) {
            // A null driver axis gives a null entry here, and UpdateAxes would then throw when it
            // assigns RawValue to it.
            _axes[i] = CreateAxis(_driver.axes[i]);
            _elementSet.AddAxis(_axes[i]);
        }

        // Set up hats and element data structures
        _hats = new ButtonElement[_hatCount];
        _hatValues = new int[_hatCount];
        // Hats start at -1 so that a hat with no report yet reads as -1 instead of 0.
        ArrayTools.Fill(_hatValues, -1);
        for(int i = 0; i < _hatCount; i++) {
            // A null driver hat gives a null entry, which UpdateHats would dereference.
            _hats[i] = CreateHat(_driver.hats[i]);
        }

        // These are the driver's arrays, not copies, so the driver's later writes to them show
        // through this joystick.
        _accelerometers = _driver.accelerometers;
        _gyroscopes = _driver.gyroscopes;
        _touchpads = _driver.touchpads;
    }

    /// <summary>
    /// Populates the buttons from the most recent State update.
    /// </summary>
    private void UpdateButtons() {
        if(_buttonCount == 0) return;

        var buttons = _driver.buttons;

        for(int i = 0; i < _buttonCount; i++) {
            // Each button keeps the timestamp the driver recorded for it, not the time of this
            // copy.
            _buttons.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    /// <summary>
    /// Populates the POV hats with the most recent State update.
    /// </summary>
    private void UpdateHats() {
        if(_hatCount == 0) return;

        for(int i = 0; i < _hatCount; i++) {
            // The hat element turns the raw value into Value, and HatValues caches that result for
            // callers.
            _hats[i].RawValue = (uint)_driver.hats[i].rawValue;
            _hatValues[i] = _hats[i].Value;
        }
    }

    /// <summary>
    /// Populates the Axis' from the most recent State update.
    /// </summary>
    private void UpdateAxes() {
        if(_axisCount == 0) return;

        for(int i = 0; i < _axisCount; i++) {
            // Axes keep only the raw value here; no scaled value is cached.
            _axes[i].RawValue = (uint)_driver.axes[i].rawValue;
        }
    }

    /// <summary>
    /// Creates a new axis element for each axis
    /// </summary>
    private Axis2 CreateAxis(HIDAxis hidElement) {
        if(hidElement == null) return null;
        return new Axis2(hidElement.reportId, hidElement.hidInfo.usagePage, hidElement.hidInfo.usage, hidElement.hidInfo.dataIndex, hidElement.hidInfo.bitSize,
            hidElement.hidInfo.logicalMin, hidElement.hidInfo.logicalMax, hidElement.hidInfo.physicalMin, hidElement.hidInfo.physicalMax, hidElement.hidInfo.units, hidElement.hidInfo.unitsExp,
            0, HidCapsHelper.GetTouchpadElementType(hidElement.hidInfo.usagePage, hidElement.hidInfo.usage));
    }

    /// <summary>
    /// Creates a new hat element for each hat
    /// </summary>
    private ButtonElement CreateHat(HIDHat hidElement) {
        if(hidElement == null) return null;
        return new ButtonElement(hidElement.reportId, hidElement.hidInfo.usagePage, hidElement.hidInfo.usage, hidElement.hidInfo.dataIndex, hidElement.hidInfo.bitSize,
            hidElement.hidInfo.logicalMin, hidElement.hidInfo.logicalMax, hidElement.hidInfo.physicalMin, hidElement.hidInfo.physicalMax, hidElement.hidInfo.units, hidElement.hidInfo.unitsExp, 0);
    }

    #endregion

    #region Dispose

    /// <summary> 
    /// Releases unmanaged and - optionally - managed resources 
    /// </summary>
    /// <param name="disposing">True, to release both managed and unmanaged resources; false, to release only unmanaged resources.</param>
    /// <include file='Documentation/InternalCoreAPI.xml' path='CoreAPI/API[@name="Joystick"]/Members/Member[@name="PublicMethod"]/Method[@name="Dispose"]/*' />
    protected override void Dispose(bool disposing) {
        // A repeat Dispose returns at once, so base.Dispose runs only on the first call.
        if(_disposed) return;
        _disposed = true;
        base.Dispose(disposing);
    }

    #endregion
}
/** \endcond */
