/*
 * Presents a HID device driver as a joystick. The constructor stores the driver and output report
 * handler, then copies the driver's element counts, builds calibrated axis and hat elements, and
 * registers each axis with a list-based collector that is finished once. Each raw report goes
 * through UpdateValue, which has the driver parse it and then copies button, axis and hat raw
 * values into this object, in that order. Update switches the button loop set to the running
 * update loop and advances the gyroscopes, while UpdateFinished clears per-frame button flags.
 * Accelerometer, gyroscope and touchpad arrays are taken from the driver rather than built here.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;

internal class DirectInputJoystick : JoystickBase, IDisposable, IInputDevice, IHidJoystick {

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;

    private ButtonLoopSet _buttonLoopSet;
    private CalibratedAxisElement[] _axes;
    private HatSwitchElement[] _hats;

    // Input Data
    private int[] _hatRawValues;

    private HIDAccelerometer[] _accelerometers;
    private HIDGyroscope[] _gyroscopes;
    private HIDTouchpad[] _touchpads;

    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private int _accelerometerCount;
    private int _gyroscopeCount;
    private int _touchpadCount;

    // Output Reporting

    private HidOutputReportHandler _outputReportHandler;

    private ListAxisCollector _elementBuilder;
    private bool _disposed;

    // Properties

    public int JoystickId {
        get { return this._joystickId; }
    }

    public JoystickSourceType SourceType {
        get { return this._joystickSourceType; }
    }

    public IntPtr SourceHandle {
        get { return this._joystickSourceHandle; }
    }

    public bool[] ButtonStates {
        // Reads the effective button values of whichever update loop the loop set currently points
        // at, so the result depends on the last Update call.
        get { return this._buttonLoopSet.Current.effectiveValue; }
    }

    public int[] HatValues {
        // Each entry stays -1 from construction until the first report reaches UpdateHats, and
        // after that holds the hat element's angle.
        get { return _hatRawValues; }
    }

    public int ButtonCount {
        get { return this._buttonCount; }
    }

    public int AxisCount {
        get { return this._axisCount; }
    }

    public int HatCount {
        get { return this._hatCount; }
    }

    public bool HasInputElements {
        // Counts only buttons, axes and hats; a device with only accelerometers, gyroscopes or
        // touchpads reports false.
        get { return this._buttonCount > 0 || this._axisCount > 0 || this._hatCount > 0; }
    }

    public bool HasVibrationMotor {
        get { return this._driver != null ? this._driver.VibrationMotorCount > 0 : false; }
    }

    public int VibrationMotorCount {
        get { return this._driver != null ? this._driver.VibrationMotorCount : 0; }
    }

    public InputSource ControllerSource {
        get { return InputSource.DirectInputJoystick; }
    }

    public HidOutputReportHandler OutputReportHandler { get { return this._outputReportHandler; } }

    public AxisCollectorBase ElementBuilder { get { return this._elementBuilder; } }

    // Constructors

    public DirectInputJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, DeviceProfile hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {

        // The driver must be stored before CreateControllerElements runs, because every element
        // count and array comes from it.
        this._driver = driver;
        this._outputReportHandler = hidOutputReportHandler;
        if (this._driver != null) { this._controllerExtension = this._driver.CreateControllerExtension(); }

        this._joystickId = joystickId;
        this._joystickSourceType = joystickSourceType;
        this._joystickSourceHandle = joystickSourceHandle;

        _elementBuilder = new ListAxisCollector();

        // Elements are added to the collector here, so Finish must follow after the last axis has
        // been added.
        CreateControllerElements();
        _elementBuilder.Finish();
    }

    // Loops

    public override void Update(UpdateLoopType updateLoopType) {
        base.Update(updateLoopType);
        // Points the button loop set at this loop, so later SetValue calls and ButtonStates use
        // that loop's data.
        this._buttonLoopSet.SetUpdateLoop(updateLoopType);
        for (int i = 0; i < _gyroscopeCount; i++) { _gyroscopes[i].Update(updateLoopType); }
    }

    public override void UpdateFinished() {
        // Clears only the current loop's per-frame flags, so the other loops keep theirs until
        // their own frame ends.
        this._buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr rawData, int rawDataSize, int rawDataTutUpToBit, int rawDataOffset, float maxAxisValue) {
        // A report with zero or negative size is dropped before parsing, and all element values
        // keep their previous state.
        if (rawDataSize <= 0) return; // invalid data
        // Parsing must come first because UpdateButtons, UpdateAxes and UpdateHats read the raw
        // values the driver has just decoded.
        this._driver.ParseInputReport(rawData, rawDataSize, maxAxisValue);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    public override void Acquire() { }

    public override void Unacquire() { }

    public override bool IsAttached() {
        return HidDeviceState.IsConnected;
    }

    // Methods
    public void SetJoystickId(int value) {
        this._joystickId = value;
    }

    public void SetJoystickSourceHandle(IntPtr value) {
        this._joystickSourceHandle = value;
    }

    private void CreateControllerElements() {
        this._buttonCount = _driver.ButtonCount;
        this._axisCount = _driver.AxisCount;
        this._hatCount = _driver.HatCount;
        this._accelerometerCount = _driver.AccelerometerCount;
        this._gyroscopeCount = _driver.GyroscopeCount;
        this._touchpadCount = _driver.TouchpadCount;

        // Create the data loop objects
        this._buttonLoopSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, this._buttonCount);
        // Array sizes come from the driver counts, so a count of zero gives an empty array and the
        // matching update loop is skipped.
        this._axes = new CalibratedAxisElement[_axisCount];
        this._hats = new HatSwitchElement[_hatCount];
        this._hatRawValues = new int[_hatCount];

        // Initialize the hat data
        Rewired.Utils.ArrayTools.Fill(_hatRawValues, -1);

        // Create accelerometer controllers
        this._accelerometers = _driver.accelerometers;

        // Create gyroscope controllers
        this._gyroscopes = _driver.gyroscopes;

        // Create touch pad controllers
        this._touchpads = _driver.touchpads;

        // Create data objects
        for (int i = 0; i < _axisCount; i++) {
            // Index i here matches driver axis i, and UpdateAxes depends on that pairing; axes are
            // added to the collector in the same order.
            _axes[i] = Convert(_driver.axes[i]);
            _elementBuilder.AddAxis(_axes[i]);
        }
        for (int i = 0; i < _hatCount; i++) {
            _hats[i] = Convert(_driver.hats[i]);
        }
    }

    private void UpdateButtons() {
        if (this._buttonCount == 0) return;

        // Update buttons
        HIDButton[] buttons = _driver.buttons;
        for (int i = 0; i < _buttonCount; i++) {
            // Each button's timestamp is passed with its raw value, so the loop set gets both from
            // the same parse.
            this._buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void UpdateHats() {
        if (this._hatCount == 0) return;

        for (int i = 0; i < _hatCount; i++) {
            // The driver's raw value is cast to uint before being stored, and Angle is then read
            // from the element that was just updated.
            _hats[i].CurrentValue = (uint)_driver.hats[i].rawValue;
            this._hatRawValues[i] = _hats[i].Angle;
        }
    }

    private void UpdateAxes() {
        if (this._axisCount == 0) return;

        for (int i = 0; i < _axisCount; i++) {
            _axes[i].CurrentValue = (uint)_driver.axes[i].rawValue;
        }
    }

    private CalibratedAxisElement Convert(HIDAxis axis) {
        // A null driver axis gives a null element instead of throwing.
        if (axis == null) return null;
        return new CalibratedAxisElement(
            axis.reportId,
            axis.hidInfo.usagePage,
            axis.hidInfo.usage,
            axis.hidInfo.dataIndex,
            axis.hidInfo.bitSize,
            axis.hidInfo.logicalMin,
            axis.hidInfo.logicalMax,
            axis.hidInfo.physicalMin,
            axis.hidInfo.physicalMax,
            axis.hidInfo.units,
            axis.hidInfo.unitsExp,
            0,
            HidUsageHelper.GetControlElementIndex(axis.hidInfo.usagePage, axis.hidInfo.usage)
            );
    }

    private HatSwitchElement Convert(HIDHat hat) {
        if (hat == null) return null;
        return new HatSwitchElement(
            hat.reportId,
            hat.hidInfo.usagePage,
            hat.hidInfo.usage,
            hat.hidInfo.dataIndex,
            hat.hidInfo.bitSize,
            hat.hidInfo.logicalMin,
            hat.hidInfo.logicalMax,
            hat.hidInfo.physicalMin,
            hat.hidInfo.physicalMax,
            hat.hidInfo.units,
            hat.hidInfo.unitsExp,
            0
            );
    }

    protected override void Dispose(bool disposing) {
        // The flag makes repeated Dispose calls return early, so the base dispose runs at most
        // once.
        if (this._disposed) return;
        this._disposed = true;
        base.Dispose(disposing); // call base class
    }
}
