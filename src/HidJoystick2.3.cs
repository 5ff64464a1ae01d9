/*
 * Presents a HID device as a joystick with buttons, axes, hats and motion sensors, with report
 * parsing left to a driver. The constructor stores the driver and output-report handler, wraps the
 * driver's axes and hats in Initialize, and only then finishes the axis builder. UpdateValue lets
 * the driver parse each incoming report, then copies the driver's button, axis and hat values into
 * this object. Update picks the update loop whose button data is current and advances the
 * gyroscopes, and UpdateFinished then clears the per-frame button flags.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.HID.Drivers;

internal class HidJoystick2 : HidControllerBase, IDisposable, HidJoystickBase, IJoystickData {

    #region Public Properties

    public int JoystickId {
        get {
            return _joystickId;
        }
    }

    public JoystickSourceType SourceKind {
        get {
            return _joystickSourceType;
        }
    }

    public IntPtr SourceHandle {
        get {
            return _joystickSourceHandle;
        }
    }

    /// <summary>
    /// Reads the button set that the most recent Update call selected for its update loop.
    /// </summary>
    public bool[] ButtonStates {
        get {
            return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttons).Current.effectiveValue;
        }
    }

    public int[] HatValues {
        get {
            return _hatValues;
        }
    }

    public int ButtonCount {
        get {
            return _buttonCount;
        }
    }

    public int AxisCount {
        get {
            return _axisCount;
        }
    }

    public int HatCount {
        get {
            return _hatCount;
        }
    }

    /// <summary>
    /// Sensor counts are not considered here, only buttons, axes and hats.
    /// </summary>
    public bool HasElements {
        get {
            return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0;
        }
    }

    /// <summary>
    /// Without a driver this reports no vibration, and MotorCount reports zero.
    /// </summary>
    public bool HasVibration { // supports vibration motors
        get {
            if(hidDriver == null) return false;
            return hidDriver.VibrationMotorCount > 0;
        }
    }

    public int MotorCount {
        get {
            if(hidDriver == null) return 0;
            return hidDriver.VibrationMotorCount;
        }
    }

    public InputSource Source {
        get {
            return InputSource.HID;
        }
    }

    public HidOutputReportHandler OutputReportHandler {
        get {
            return _hidOutputReportHandler;
        }
    }

    public AxisBuilder Elements {
        get {
            return _hid;
        }
    }

    #endregion

    #region Private Members

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;

    private ButtonLoopSet _buttons;

    private HidAxisElement[] _axes;
    private HidHatElement[] _hats;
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

    private HidOutputReportHandler _hidOutputReportHandler;

    private SimpleAxisBuilder _hid;

    private bool _isDisposed;
    #endregion

    #region Constructors

    public HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
        hidDriver = driver;
        _hidOutputReportHandler = hidOutputReportHandler;
        if(hidDriver != null) _extension = hidDriver.CreateControllerExtension();
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;

        // Initialize adds every axis to this builder, so Finish runs only once all of them are
        // registered.
        _hid = new SimpleAxisBuilder();
        Initialize();
        _hid.Finish();
    }

    #endregion

    #region Init Methods

    #region Init_Start

    private void Initialize() {
        // Buttons
        _buttonCount = hidDriver.ButtonCount;

        // Axes
        _axisCount = hidDriver.AxisCount;
        // Counts and sensor arrays are read from the driver once, and the Process loops later
        // iterate these cached counts.
        _hatCount = hidDriver.HatCount;
        _accelerometerCount = hidDriver.AccelerometerCount;
        _gyroscopeCount = hidDriver.GyroscopeCount;
        _touchpadCount = hidDriver.TouchpadCount;

        _accelerometers = hidDriver.accelerometers;
        _gyroscopes = hidDriver.gyroscopes;
        _touchpads = hidDriver.touchpads;

        // Button data is kept per update loop, built from the configured update-loop setting and
        // sized to the button count.
        _buttons = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);

        _axes = new HidAxisElement[_axisCount];
        _hats = new HidHatElement[_hatCount];
        _hatValues = new int[_hatCount];
        // Hats hold -1 until ProcessHats copies in a value from a parsed report.
        ArrayTools.Fill<int>(_hatValues, -1);
        {
            int count = _axisCount;
            var arr = _axes;
            for(int i = 0; i < count; i++) {
                // Wrappers match the driver's axes index for index, which ProcessAxes relies on,
                // and each one is also registered with the builder exposed as Elements.
                arr[i] = CreateAxisElement(hidDriver.axes[i]);
                _hid.AddAxis(arr[i]);
            }
        }
        {
            int count = _hatCount;
            var arr = _hats;
            for(int i = 0; i < count; i++) {
                // Hats are wrapped the same way but are not added to the axis builder.
                arr[i] = CreateHatElement(hidDriver.hats[i]);
            }
        }
    }

    #endregion

    #endregion

    #region Update Methods

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Buttons, Axes, Pov
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttons).SetUpdateLoop(updateLoop);
        {
            // Button data has just been switched to this loop's set; of the sensors, only the
            // gyroscopes are advanced here.
            int count = _gyroscopeCount;
            var arr = _gyroscopes;
            for(int i = 0; i < count; i++) {
                arr[i].Update(updateLoop);
            }
        }
    }

    /// <summary>
    /// Runs after the frame's processing and clears the was-true-this-frame flags of the current
    /// button data.
    /// </summary>
    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttons).Current.ClearWasTrueThisFrame();
    }

    #region BufferUpdate

    public void UpdateValue(IntPtr buffer, int length, int deviceIndex, int reportId, float updateTime) {
        // A zero or negative length skips parsing, so every element keeps its previous value.
        if(length <= 0) return;
        hidDriver.ParseInputReport(buffer, length, updateTime);

        // The driver must parse first, because the three Process steps read the values it has just
        // stored.
        ProcessButtons();
        ProcessAxes();
        ProcessHats();
    }

    #endregion

    #endregion

    public override void Acquire() { }

    public override void Unacquire() { }

    public override bool IsAttached() {
        return freeformUpdater.isAttached;
    }

    public void SetJoystickId(int id) {
        _joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        _joystickSourceHandle = handle;
    }

    #region Private Update Methods

    #region UpdateStates

    #region UpdateStates_Buttons

    private void ProcessButtons() {
        if(_buttonCount == 0) return;
        var buttons = hidDriver.buttons;
        // Each button's raw value and timestamp from the driver are stored into the button set by
        // index.
        for(int i = 0; i < _buttonCount; i++) _buttons.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
    }

    #endregion

    #region UpdateStates_Axes_Povs

    private void ProcessHats() {
        if(_hatCount == 0) return;
        for(int i = 0; i < _hatCount; i++) {
            // The driver's raw value is cast to uint and given to the hat wrapper, whose resulting
            // Value is then copied into _hatValues for HatValues.
            _hats[i].RawValue = (uint)hidDriver.hats[i].rawValue;
            _hatValues[i] = _hats[i].Value;
        }
    }

    private void ProcessAxes() {
        if(_axisCount == 0) return;
        for(int i = 0; i < _axisCount; i++) {
            // Axes only receive the raw value here; unlike hats, nothing is copied out.
            _axes[i].RawValue = (uint)hidDriver.axes[i].rawValue;
        }
    }

    #endregion

    #endregion
    #region UpdateWrappers

    private HidAxisElement CreateAxisElement(HIDAxis axis) {
        if(axis == null) return null;
        // Copies the axis's report ID and descriptor fields into a new wrapper, adds axis info
        // looked up by usage page and usage, and returns null for a null axis.
        return new HidAxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidParser.GetAxisInfo(axis.hidInfo.usagePage, axis.hidInfo.usage));
    }

    private HidHatElement CreateHatElement(HIDHat hat) {
        if(hat == null) return null;
        // Uses the same descriptor fields without axis info, and returns null for a null hat.
        return new HidHatElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
    }

    #endregion
    #endregion

    #region Dispose

    protected override void Dispose(bool disposing) {
        // The flag turns repeated Dispose calls into no-ops, so the base is disposed only once.
        if(_isDisposed) return;
        _isDisposed = true;

        base.Dispose(disposing);
    }

    #endregion
}
