/*
 * Presents a device driver's HID input as a joystick. The constructor stores the driver and
 * handles, then SetupElements sizes the button, axis and hat storage from the driver's counts, and
 * the axis builder is finished once all axes are added. Each incoming report goes through
 * UpdateValue: the driver parses it, then button, axis and hat values are copied from the driver's
 * elements by index. Update and UpdateFinished mark the start and end of a frame for the button
 * state and gyroscopes.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

internal class HidJoystick : HidJoystickBase, IDisposable, IRawInputDevice, IJoystickDevice {

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;

    private ButtonLoopSet _buttons;
    private HidAxisControl[] _axes;
    private HidHatSwitchControl[] _hats;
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
    private HidAxisBuilder _axisBuilder;
    private bool _disposed = false;

    public int Index { get { return _joystickId; } }
    public JoystickSourceType State { get { return _joystickSourceType; } }
    public IntPtr Handle { get { return _joystickSourceHandle; } }
    public bool[] ButtonStates { get { return _buttons.Current.effectiveValue; } }
    public int[] AxisValues { get { return _hatValues; } }
    public int ButtonCount { get { return _buttonCount; } }
    public int AxisCount { get { return _axisCount; } }
    public int HatCount { get { return _hatCount; } }

    public bool HasForceFeedback { get { return (_buttonCount > 0 || _axisCount > 0 || _hatCount > 0); } }

    public bool IsAcquired { get { if(driver == null) return false; return driver.VibrationMotorCount > 0; } }
    public int Priority { get { if(driver == null) return 0; return driver.VibrationMotorCount; } }

    public InputSource Origin { get { return InputSource.HID; } }

    public HidOutputReportHandler OutputReportHandler { get { return _outputReportHandler; } }

    public HidAxisBuilderBase Source { get { return _axisBuilder; } }

    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {
        this.driver = driver;
        this._outputReportHandler = hidOutputReportHandler;
        if(this.driver != null) this.driverExtension = this.driver.CreateControllerExtension();
        this._joystickId = joystickId;
        this._joystickSourceType = joystickSourceType;
        this._joystickSourceHandle = joystickSourceHandle;
        this._axisBuilder = new HidAxisBuilder();

        // This must run after the driver is assigned, because it reads every element count and
        // element array from the driver.
        SetupElements();

        // This is called once, after SetupElements has added every axis to the builder.
        _axisBuilder.Finish(); // finalize the elements
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        // This tells the button set which update loop's state later reads and writes apply to.
        // Then each gyroscope is advanced for the same loop.
        _buttons.SetUpdateLoop(updateLoop);
        for(int i = 0; i < _gyroscopeCount; i++) _gyroscopes[i].Update(updateLoop);
    }

    public override void UpdateFinished() {
        // Only the current loop's button state has its was-true-this-frame flags cleared.
        _buttons.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr joystickSourceHandle, int dataLength, int reserved1, int reserved2, double timestamp) {
        // An empty or negative-length report returns here before the driver parses anything, so
        // all stored values keep their previous readings.
        if(dataLength <= 0) return;
        driver.ParseInputReport(joystickSourceHandle, dataLength, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        return HidAttachmentState.IsAttached;
    }

    public void SetJoystickId(int value) {
        this._joystickId = value;
    }

    public void SetJoystickSourceHandle(IntPtr value) {
        this._joystickSourceHandle = value;
    }

    private void SetupElements() {
        _buttonCount = driver.ButtonCount;
        _axisCount = driver.AxisCount;
        _hatCount = driver.HatCount;
        _accelerometerCount = driver.AccelerometerCount;
        _gyroscopeCount = driver.GyroscopeCount;
        _touchpadCount = driver.TouchpadCount;

        // The button set starts on the configured update loop, with one slot per driver button.
        _buttons = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);
        _axes = new HidAxisControl[_axisCount];
        _hats = new HidHatSwitchControl[_hatCount];
        _hatValues = new int[_hatCount];
        // -1 marks a hat that has no reading yet. UpdateHats overwrites it with Degrees on the
        // first report.
        ArrayTools.Fill(_hatValues, -1);
        // These assign the driver's own arrays by reference, so the joystick and the driver share
        // the same sensor objects rather than copies.
        _accelerometers = driver.accelerometers;
        _gyroscopes = driver.gyroscopes;
        _touchpads = driver.touchpads;

        // Populate Elements

        for(int i = 0; i < _axisCount; i++) {
            // _axes[i] is built from driver.axes[i], so the indices line up. UpdateAxes relies on
            // this when it copies raw values across by index.
            _axes[i] = CreateAxis(driver.axes[i]);
            _axisBuilder.AddAxis(_axes[i]);
        }

        // Hats keep the same index alignment with driver.hats that UpdateHats relies on.
        for(int i = 0; i < _hatCount; i++) _hats[i] = CreateHat(driver.hats[i]);
    }

    private void UpdateButtons() {
        if(_buttonCount == 0) return;
        var buttons = driver.buttons;
        for(int i = 0; i < _buttonCount; i++) {
            // Each button's raw value is passed along with its timestamp, so the button set can
            // record when the change happened.
            _buttons.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void UpdateHats() {
        if(_hatCount == 0) return;
        for(int i = 0; i < _hatCount; i++) {
            // The unchecked cast keeps the bits of the signed raw value. For example, -1 becomes
            // 4294967295 instead of throwing in a checked context.
            _hats[i].rawValue = unchecked((uint)driver.hats[i].rawValue);
            // Degrees is derived by the hat control from the raw value just set. The result is
            // cached in _hatValues, the array exposed by AxisValues.
            _hatValues[i] = _hats[i].Degrees;
        }
    }

    private void UpdateAxes() {
        if(_axisCount == 0) return;
        for(int i = 0; i < _axisCount; i++) {
            _axes[i].rawValue = unchecked((uint)driver.axes[i].rawValue);
        }
    }

    private HidAxisControl CreateAxis(HIDAxis element) {
        // A null driver element yields a null control instead of throwing.
        if(element == null) return null;
        // The control is built from the driver's HID info, with the report ID narrowed to a byte.
        // Its display name is looked up from the usage page and usage.
        return new HidAxisControl(
            (byte)element.reportId,
            element.hidInfo.usagePage,
            element.hidInfo.usage,
            element.hidInfo.dataIndex,
            element.hidInfo.bitSize,
            element.hidInfo.logicalMin,
            element.hidInfo.logicalMax,
            element.hidInfo.physicalMin,
            element.hidInfo.physicalMax,
            element.hidInfo.units,
            element.hidInfo.unitsExp,
            0, // no initial value
            HidUsageLookup.GetAxisName(element.hidInfo.usagePage, element.hidInfo.usage)
        );
    }

    private HidHatSwitchControl CreateHat(HIDHat element) {
        // A null driver element yields a null control, the same as for axes.
        if(element == null) return null;
        return new HidHatSwitchControl(
            (byte)element.reportId,
            element.hidInfo.usagePage,
            element.hidInfo.usage,
            element.hidInfo.dataIndex,
            element.hidInfo.bitSize,
            element.hidInfo.logicalMin,
            element.hidInfo.logicalMax,
            element.hidInfo.physicalMin,
            element.hidInfo.physicalMax,
            element.hidInfo.units,
            element.hidInfo.unitsExp,
            0 // no initial value
        );
    }

    protected override void Dispose(bool disposing) {
        // The flag ensures that repeated Dispose calls reach base.Dispose only once.
        if(_disposed) return;
        _disposed = true;
        base.Dispose(disposing);
    }
}
