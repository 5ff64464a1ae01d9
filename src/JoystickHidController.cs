/// <summary>
/// Presents a HID device as a joystick source whose elements are described and parsed by a driver
/// object. The constructor copies element counts and arrays from the driver, builds one value item
/// per axis (registered in an element table) and one element per hat. Each UpdateValue call hands
/// the raw report to the driver to parse, then copies the driver's button, axis and hat raw values
/// into local state. Update selects the active update loop for buttons and gyroscopes, and
/// UpdateFinished clears per-frame button flags for that loop.
/// </summary>
internal class JoystickHidController : HidJoystickBase, System.IDisposable, IJoystickSource, IHidReportReceiver {
    private int _joystickId;

    private JoystickSourceType _sourceType;

    private nint _sourceHandle;

    /// <summary>
    /// Button states are kept per update loop, and ButtonStates returns the effective values of
    /// whichever loop is current.
    /// </summary>
    private Rewired.ButtonLoopSet _buttonLoopSet;

    private HidValueItem[] _axes;

    private AxisElement[] _hats;

    /// <summary>
    /// One entry per hat. It holds -1 from initialization until the first report sets it.
    /// </summary>
    private int[] _hatValues;

    private Rewired.HID.HIDAccelerometer[] _accelerometers;

    private Rewired.HID.HIDGyroscope[] _gyroscopes;

    private Rewired.HID.HIDTouchpad[] _touchpads;

    private int _buttonCount;

    private int _axisCount;

    private int _hatCount;

    private int _accelerometerCount;

    private int _gyroscopeCount;

    private int _touchpadCount;

    private Rewired.HID.HidOutputReportHandler _outputReportHandler;

    /// <summary>
    /// Axis table filled in driver axis order during construction and sealed by Finish before the
    /// constructor returns.
    /// </summary>
    private AxisValueTable _elements;

    private bool _disposed;
    public int JoystickId {
        get {
            return _joystickId;
        }
    }

    public JoystickSourceType SourceType {
        get {
            return _sourceType;
        }
    }

    public nint SourceHandle {
        get {
            return _sourceHandle;
        }
    }

    public bool[] ButtonStates {
        get {
            return _buttonLoopSet.Current.effectiveValue;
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
    /// Only buttons, axes and hats count here, so a device exposing only accelerometers, gyroscopes
    /// or touchpads reports false.
    /// </summary>
    public bool HasInputElements {
        get {
            return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0;
        }
    }

    /// <summary>
    /// With no driver the device is treated as having no motors.
    /// </summary>
    public bool HasVibrationMotors {
        get {
            if (Driver == null) {
                return false;
            }
            return Driver.VibrationMotorCount > 0;
        }
    }

    public int VibrationMotorCount {
        get {
            if (Driver == null) {
                return 0;
            }
            return Driver.VibrationMotorCount;
        }
    }

    public Rewired.InputSource Source {
        get {
            return (Rewired.InputSource)49;
        }
    }

    public AxisTableBase Elements {
        get {
            return _elements;
        }
    }

    /// <summary>
    /// Driver must be assigned before InitializeElements, which reads counts and element arrays
    /// from it. Finish runs only after every axis has been added.
    /// </summary>
    public JoystickHidController(int joystickId, JoystickSourceType joystickSourceType, nint joystickSourceHandle, HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
        Driver = driver;
        _outputReportHandler = hidOutputReportHandler;
        if (Driver != null) {
            ControllerExtension = Driver.CreateControllerExtension();
        }
        _joystickId = joystickId;
        _sourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;
        _elements = new AxisValueTable();
        InitializeElements();
        _elements.Finish();
    }
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // The base update runs first, and the button set is then pointed at this loop so later
        // SetValue calls and ButtonStates use that loop's state.
        base.Update(updateLoop);
        _buttonLoopSet.SetUpdateLoop(updateLoop);
        for (int j = 0; j < _gyroscopeCount; j++) {
            _gyroscopes[j].Update(updateLoop);
        }
    }
    /// <summary>
    /// Only the current loop's was-true-this-frame flags are cleared.
    /// </summary>
    public override void UpdateFinished() {
        _buttonLoopSet.Current.ClearWasTrueThisFrame();
    }
    /// <summary>
    /// The two reserved arguments are ignored. The driver parses the report into its own element
    /// arrays, and the three update steps then copy those results here.
    /// </summary>
    public void UpdateValue(nint reportData, int reportLength, int reserved1, int reserved2, float timestamp) {
        // A zero or negative length is returned early, so the driver never sees an empty report.
        if (reportLength <= 0) {
            return;
        }
        Driver.ParseInputReport(reportData, reportLength, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }
    /// <summary>
    /// Acquire and Unacquire do nothing, and input arrives only through UpdateValue.
    /// </summary>
    public override void Acquire() {
    }
    public override void Unacquire() {
    }
    public void SetJoystickId(int joystickId) {
        _joystickId = joystickId;
    }
    private void InitializeElements() {
        _buttonCount = Driver.ButtonCount;
        _axisCount = Driver.AxisCount;
        _hatCount = Driver.HatCount;
        _accelerometerCount = Driver.AccelerometerCount;
        _gyroscopeCount = Driver.GyroscopeCount;
        _touchpadCount = Driver.TouchpadCount;
        // The button set starts on the update loop from the configuration variables.
        _buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
        _axes = new HidValueItem[_axisCount];
        _hats = new AxisElement[_hatCount];
        _hatValues = new int[_hatCount];
        // Hats start at -1 so that reading HatValues before any report returns -1 rather than 0.
        Rewired.Utils.ArrayTools.Fill<int>(_hatValues, -1);
        // These sensor arrays are the driver's own instances, assigned by reference, so the
        // driver's parsing updates them directly.
        _accelerometers = Driver.accelerometers;
        _gyroscopes = Driver.gyroscopes;
        _touchpads = Driver.touchpads;
        for (int i = 0; i < _axisCount; i++) {
            // Axis index i here matches driver axis index i, which UpdateAxes relies on.
            _axes[i] = CreateAxis(Driver.axes[i]);
            _elements.AddAxis(_axes[i]);
        }
        for (int j = 0; j < _hatCount; j++) {
            _hats[j] = CreateHat(Driver.hats[j]);
        }
    }
    private void UpdateButtons() {
        if (_buttonCount == 0) {
            return;
        }
        Rewired.HID.HIDButton[] buttons = Driver.buttons;
        for (int j = 0; j < _buttonCount; j++) {
            // Each value carries the driver's timestamp for that button rather than the report
            // timestamp.
            _buttonLoopSet.SetValue(j, buttons[j].rawValue, buttons[j].timestamp);
        }
    }
    private void UpdateHats() {
        if (_hatCount == 0) {
            return;
        }
        for (int i = 0; i < _hatCount; i++) {
            // The raw value is stored as uint, and the converted Value is read back immediately
            // into the public hat array.
            _hats[i].RawValue = (uint)Driver.hats[i].rawValue;
            _hatValues[i] = _hats[i].Value;
        }
    }
    private void UpdateAxes() {
        if (_axisCount == 0) {
            return;
        }
        for (int i = 0; i < _axisCount; i++) {
            _axes[i].RawValue = (uint)Driver.axes[i].rawValue;
        }
    }
    private HidValueItem CreateAxis(Rewired.HID.HIDAxis axis) {
        if (axis == null) {
            return null;
        }
        // The axis type is derived from the usage page and usage pair.
        return new HidValueItem(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageHelper.GetAxisType(axis.hidInfo.usagePage, axis.hidInfo.usage));
    }
    private AxisElement CreateHat(Rewired.HID.HIDHat hat) {
        if (hat == null) {
            return null;
        }
        return new AxisElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
    }
    protected override void Dispose(bool disposing) {
        // The flag makes repeated Dispose calls reach the base class only once.
        if (_disposed) {
            return;
        }
        _disposed = true;
        base.Dispose(disposing);
    }
}
