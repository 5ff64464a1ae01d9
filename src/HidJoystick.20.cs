/*
 * Exposes a HID device driver's parsed buttons, axes, hats and motion sensors as joystick state.
 * The constructor stores the driver and output report handler, creates the driver's controller
 * extension, then sizes every buffer from the driver's element counts and registers each axis with
 * a ReportAxisCollector before calling Finish on it. Each frame, Update runs before UpdateValue,
 * which is called per input report, and UpdateFinished runs last. UpdateValue has the driver parse
 * the report, then copies button, axis and hat values into this object's buffers.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Controller;
using Rewired.Utils;

/// <summary>
/// Wrapper class which uses Rewired.HID.Drivers.
/// </summary>
internal class HidJoystick : HidControllerBase, global::System.IDisposable, IControllerDevice, IJoystickDevice {

    //##### MEMBERS #####

    private int joystickId;
    /// <summary>
    /// Source type and handle can be replaced later through SetJoystickSourceHandle; the id through
    /// SetJoystickId.
    /// </summary>
    private JoystickSourceType joystickSourceType;
    private global::System.IntPtr joystickSourceHandle;
    private ButtonLoopSet _buttonSet;

    //##### FIELDS #####

    private ReportAxis[] _axisElements;
    private HatSwitch[] _povElements;
    private int[] _povDataBuffer;
    /// <summary>
    /// These hold references to the driver's own sensor arrays, not copies.
    /// </summary>
    private HIDAccelerometer[] _accelerometers = null;
    private HIDGyroscope[] _gyroscopes = null;
    private HIDTouchpad[] _touchpads = null;

    /// <summary>
    /// Counts are read once from the driver at construction, and every update loop iterates up to
    /// them.
    /// </summary>
    private int _numButtons;
    private int _numAxes;
    private int _numPOVs;

    private int _numAccelerometers;
    private int _numGyroscopes;
    private int _numTouchpads;

    private readonly HidOutputReportHandler _hidOutputReportHandler;
    private ReportAxisCollector _inputSourceData;

    /// <summary>
    /// Kept apart from the base class's private flag, so each level guards its own Dispose.
    /// </summary>
    private bool disposed;

    //##### PROPERTIES #####

    public int Id { get { return joystickId ; } }

    public JoystickSourceType SourceType { get { return joystickSourceType ; } }

    public global::System.IntPtr SourceHandle { get { return joystickSourceHandle ; } }

    /// <summary>
    /// Reads the effective values of whichever loop state Update last selected.
    /// </summary>
    public bool[] ButtonValues { get { return _buttonSet.Current.effectiveValue; } }

    /// <summary>
    /// One angle per hat; each entry is -1 until Update_povs writes it.
    /// </summary>
    public int[] HatValues { get { return _povDataBuffer; } }

    public int ButtonCount { get { return _numButtons; } }

    public int AxisCount { get { return _numAxes; } }

    public int HatCount { get { return _numPOVs; } }

    /// <summary>
    /// Sensors and touchpads are not counted as input here.
    /// </summary>
    public bool HasAnyInput { get { return _numButtons > 0 || _numAxes > 0 || _numPOVs > 0; } }

    /// <summary>
    /// Without a driver, vibration is reported as absent and the motor count as zero.
    /// </summary>
    public bool HasVibration { get { return Driver != null ? Driver.VibrationMotorCount > 0 : false; } }

    public int VibrationMotorCount { get { return Driver != null ? Driver.VibrationMotorCount : 0; } }

    public Rewired.InputSource Source { get { return InputSource.HID; } }

    public HidOutputReportHandler OutputReports { get { return _hidOutputReportHandler ; } }

    public AxisBuilder Layout { get { return _inputSourceData ; } }

    //##### CONSTRUCTORS #####

    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, global::System.IntPtr joystickSourceHandle, ControllerProfile hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {

        // Driver must be set before Populate_inputSourceData runs, since it reads all counts and
        // element arrays from it.
        this.Driver = driver;
        this._hidOutputReportHandler = hidOutputReportHandler;
        if(this.Driver != null) this.ExtensionHandle = this.Driver.CreateControllerExtension();

        this.joystickId = joystickId;

        this.joystickSourceType = joystickSourceType;

        this.joystickSourceHandle = joystickSourceHandle;

        // Get input source data
        _inputSourceData = new ReportAxisCollector();
        // All axes are added before Finish is called on the collector.
        Populate_inputSourceData();
        _inputSourceData.Finish();
    }

    //##### METHODS #####

    /// <summary>
    /// Updates device in general. This method is called before updating controllers
    /// </summary>
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // The base class advances the driver first, then the button set is switched to this loop.
        base.Update(updateLoop);

        _buttonSet.SetUpdateLoop(updateLoop);

        // Update smoothing
        for (int i = 0; i < _numGyroscopes; i++) {
            // Steps the smoothing of each gyroscope for this loop.
            _gyroscopes[i].Update(updateLoop);
        }
    }

    /// <summary>
    /// Updates any extra functions needed after main update process.
    /// </summary>
    public override void UpdateFinished() {
        // Clears the current loop's was-true flags after all controllers have been updated for the
        // frame.
        _buttonSet.Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Parses an input report and updates the element values.
    /// </summary>
    public void UpdateValue(global::System.IntPtr hDevice, int reportId, int reportType, int dataIndex, float value)
    {
        // Reports with an id of zero or less are ignored.
        if (reportId <= 0) return;
        // Parsing comes first so the copies below read fresh driver values.
        Driver.ParseInputReport(hDevice, reportId, value);
        Update_buttons();
        Update_circularAxes();
        Update_povs();
    }

    /// <summary>
    /// Acquire and Unacquire do nothing for HID joysticks.
    /// </summary>
    public override void Acquire() { }

    public override void Unacquire() { }

    /// <summary>
    /// Attachment follows the device's connection flag.
    /// </summary>
    public override bool IsAttached() { return Device.isConnected; }

    public void SetJoystickId(int id) {
        joystickId = id;
    }

    public void SetJoystickSourceHandle(global::System.IntPtr handle) {
        joystickSourceHandle = handle;
    }

    //##### PRIVATE METHODS #####

    private void Populate_inputSourceData() { // USED TO POPULATE DEVICE DATA
        // Store the buffer lengths
        _numButtons = Driver.ButtonCount;
        _numAxes = Driver.AxisCount;
        _numPOVs = Driver.HatCount;
        _numAccelerometers = Driver.AccelerometerCount;
        _numGyroscopes = Driver.GyroscopeCount;
        _numTouchpads = Driver.TouchpadCount;

        // Create the ButtonLoopSet
        _buttonSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _numButtons);

        // Create axes
        _axisElements = new ReportAxis[_numAxes];
        // Axes are converted and added to the collector in driver order.
        for (int i = 0; i < _numAxes; i++) {
            _axisElements[i] = MakeAxisElementData(Driver.axes[i]);
            _inputSourceData.AddAxis(_axisElements[i]);
        }

        // Create POVs
        _povElements = new HatSwitch[_numPOVs];
        for (int i = 0; i < _numPOVs; i++) {
            _povElements[i] = MakePOVElementData(Driver.hats[i]);
        }
        _povDataBuffer = new int[_numPOVs];
        // Hats start at -1 before any report has been parsed.
        ArrayTools.Fill(_povDataBuffer, -1);

        // Create accelerometers
        _accelerometers = Driver.accelerometers;

        // Create gyroscopes
        _gyroscopes = Driver.gyroscopes;

        // Create touchpads
        _touchpads = Driver.touchpads;
    }

    private void Update_buttons() {
        if (_numButtons == 0) return;

        HIDButton[] buttons = Driver.buttons;
        for (int i = 0; i < _numButtons; i++) {
            // Each button takes the driver's raw value together with its timestamp.
            _buttonSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void Update_povs() {
        if (_numPOVs == 0) return;

        for (int i = 0; i < _numPOVs; i++) {
            // The raw hat value is cast to uint, and the HatSwitch converts it to the angle stored
            // in the buffer.
            _povElements[i].RawValue = (uint)Driver.hats[i].rawValue;
            _povDataBuffer[i] = _povElements[i].HatAngle;
        }
    }

    private void Update_circularAxes() {
        if (_numAxes == 0) return;

        for (int i = 0; i < _numAxes; i++) {
            // Raw axis values are cast to uint before being stored in the report axis.
            _axisElements[i].RawValue = (uint)Driver.axes[i].rawValue;
        }
    }


    private ReportAxis MakeAxisElementData(HIDAxis element) {
        // A null driver element gives a null entry.
        if (element == null) return null;
        // The axis type comes from HidUsageMapper using the element's usage page and usage.
        return new ReportAxis(element.reportId, element.hidInfo.usagePage, element.hidInfo.usage, element.hidInfo.dataIndex, element.hidInfo.bitSize, element.hidInfo.logicalMin, element.hidInfo.logicalMax, element.hidInfo.physicalMin, element.hidInfo.physicalMax, element.hidInfo.units, element.hidInfo.unitsExp, 0, HidUsageMapper.GetAxisType(element.hidInfo.usagePage, element.hidInfo.usage));
    }

    private HatSwitch MakePOVElementData(HIDHat element) {
        if (element == null) return null;
        return new HatSwitch(element.reportId, element.hidInfo.usagePage, element.hidInfo.usage, element.hidInfo.dataIndex, element.hidInfo.bitSize, element.hidInfo.logicalMin, element.hidInfo.logicalMax, element.hidInfo.physicalMin, element.hidInfo.physicalMax, element.hidInfo.units, element.hidInfo.unitsExp, 0);
    }

    protected override void Dispose(bool disposing) {
        // Repeated calls return here, so the base class is asked to dispose only once; it releases
        // the driver and device only when disposing is true.
        if(this.disposed) return;
        this.disposed = true;
        base.Dispose(disposing);
    }

}
