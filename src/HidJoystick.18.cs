/*
 * Wraps a HID device driver as a joystick: the constructor reads element counts and descriptors
 * from the driver, builds axis and hat wrappers, and registers the axes with a normalized axis
 * reader that is finished once setup ends. Each input report goes to the driver to parse, and the
 * parsed button, axis and hat values are then copied into this object's state. Update passes the
 * active update loop to the button set and the gyroscopes, and UpdateFinished clears the per-frame
 * button flags. Acquiring does nothing, attachment comes from HidStatus, and Dispose runs its body
 * once.
 */
using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.HID.Drivers;

/// <summary>
/// A joystick game controller with a HID interface.
/// </summary>
internal class HidJoystick : JoystickBase, System.IDisposable, IJoystickHardware, IJoystickReport {

    // Non-serialized Fields

    private int _id;
    private JoystickSourceType _joystickSourceType;
    private nint _sourceHandle;
    private ButtonLoopSet _buttonSet;

    private HidAxis[] _axes;
    private HidHatSwitch[] _hats;
    /// <summary>
    /// Latest resolved value of each hat, indexed like _hats; every entry starts at -1 until a
    /// report updates it, and HatValues returns this array itself.
    /// </summary>
    private int[] _prevHatValues;
    private HIDAccelerometer[] _accelerometers;
    private HIDGyroscope[] _gyroscopes;
    private HIDTouchpad[] _touchpads;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private int _accelerometerCount;
    private int _gyroscopeCount;
    private int _touchpadCount;

    private HidOutputReportHandler _customOutputReportHandler;
    private NormalizedAxisReader _layout;
    private bool _disposed;

    #region Runtime Properties

    public int JoystickId { get { return _id; } }

    public JoystickSourceType JoystickSourceType { get { return _joystickSourceType; } }

    public nint JoystickSourceHandle { get { return _sourceHandle; } }

    /// <summary>
    /// Button states of the current input state.
    /// </summary>
    public bool[] ButtonValues { get { return _buttonSet.Current.effectiveValue; } }

    public int[] HatValues { get { return _prevHatValues; } }

    /// <summary>
    /// The number of buttons on the device.
    /// </summary>
    public int ButtonCount { get { return _buttonCount; } }

    public int AxisCount { get { return _axisCount; } }

    public int HatCount { get { return _hatCount; } }

    public bool HasInputElements { get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; } }

    /// <summary>
    /// With no driver, the device reports no vibration motors.
    /// </summary>
    public bool HasVibrationMotor { get { if(_driverExt == null) return false; else return _driverExt.VibrationMotorCount > 0; } }

    public int VibrationMotorCount { get { if(_driverExt == null) return 0; else return _driverExt.VibrationMotorCount; } }

    public Rewired.InputSource InputSource {
        get { return (Rewired.InputSource)49; }
    }

    public HidOutputReportHandler OutputReportHandler {
        get { return _customOutputReportHandler; }
    }

    public AxisBuilder Layout {
        get { return _layout; }
    }

    #endregion

    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, nint joystickSourceHandle, ControllerProfile hidDevice, HIDDeviceDriver driver,  
        HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {

        // SetupElements reads every count and element array from the driver, so the driver must be
        // stored before it runs.
        _driverExt = driver;
        _customOutputReportHandler = hidOutputReportHandler;
        if(_driverExt != null) controllerExtension = _driverExt.CreateControllerExtension();
        _id = joystickId;
        _joystickSourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;
        // The reader is created before SetupElements adds axes to it, and Finish is called only
        // after all axes are added.
        _layout = new NormalizedAxisReader();

        SetupElements();

        _layout.Finish();
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // The button set is given the current loop before the gyroscopes update for that same
        // loop.
        _buttonSet.SetUpdateLoop(updateLoop);

        for(int i = 0; i < _gyroscopeCount; i++) 
            _gyroscopes[i].Update(updateLoop);
    }

    public override void UpdateFinished() {
        // Runs at the end of a frame so per-frame flags on the current button state don't carry
        // into the next frame.
        _buttonSet.Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Parses a raw input report and updates the element values.
    /// </summary>
    /// <param name="report">Pointer to the start of the input report.</param>
    /// <param name="length">The byte length of the report.</param>
    /// <param name="timestamp">The timestamp of the input report.</param>
    public void UpdateValue(nint report, int length, int reportId, int hidDataOffsetForRawElements, float timestamp) {
        // A non-positive length returns before the driver parses anything, so all element values
        // keep their previous state.
        if(length <= 0) return; // invalid
        // The driver must parse first, because the three methods below read the rawValue fields it
        // fills in.
        _driverExt.ParseInputReport(report, length, timestamp);

        // First update the device values
        UpdateButtonValues();
        UpdateAxisValues();
        UpdateHatValues();
    }

    public override void Acquire() {
        // Do nothing; this device doesn't require acquiring
    }
    public override void Unacquire() {
        // Do nothing; this device doesn't require acquiring
    }

    public override bool IsAttached() {
        return HidStatus.IsAttached;
    }

    public void SetJoystickId(int id) {
        _id = id;
    }

    public void SetJoystickSourceHandle(nint handle) {
        _sourceHandle = handle;
    }

    private void SetupElements() {
        _buttonCount = _driverExt.ButtonCount;
        _axisCount = _driverExt.AxisCount;
        _hatCount = _driverExt.HatCount;

        // Sized to the button count and created for the update loop set in the user data config
        // vars.
        _buttonSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
        _axes = new HidAxis[_axisCount];
        _hats = new HidHatSwitch[_hatCount];
        _prevHatValues = new int[_hatCount];
        // -1 marks a hat with no report received yet.
        ArrayTools.Fill(_prevHatValues, -1);

        // These arrays are shared by reference with the driver, so the sensor objects updated here
        // are the driver's own.
        _accelerometers = _driverExt.accelerometers;
        _gyroscopes = _driverExt.gyroscopes;
        _touchpads = _driverExt.touchpads;

        _accelerometerCount = _driverExt.AccelerometerCount;
        _gyroscopeCount = _driverExt.GyroscopeCount;
        _touchpadCount = _driverExt.TouchpadCount;

        // Set up axis indices
        for(int i = 0; i < _axisCount; i++) {
            // Axes are wrapped and added to the reader in the driver's index order, so reader
            // order matches _axes.
            _axes[i] = CreateHIDAxis(_driverExt.axes[i]);
            _layout.AddAxis(_axes[i]);
        }

        // Set up hat indices
        for(int i = 0; i < _hatCount; i++) {
            _hats[i] = CreateHIDHat(_driverExt.hats[i]);
        }
    }

    private void UpdateButtonValues() {
        if(_buttonCount == 0) return;

        var buttons = _driverExt.buttons;
        for(int i = 0; i < _buttonCount; i++) {
            // Copies each button's raw value and timestamp by index; the driver's button array
            // must hold at least _buttonCount entries.
            _buttonSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void UpdateHatValues() {
        if(_hatCount == 0) return;

        for(int i = 0; i < _hatCount; i++) {
            // Setting RawValue and then reading Value stores the hat's value as computed by
            // HidHatSwitch, not the raw report bits.
            _hats[i].RawValue = (uint)_driverExt.hats[i].rawValue;
            _prevHatValues[i] = _hats[i].Value;
        }
    }

    private void UpdateAxisValues() {
        if(_axisCount == 0) return;

        for(int i = 0; i < _axisCount; i++) {
            // The driver's raw value is cast to uint before it is handed to the axis wrapper.
            _axes[i].RawValue = (uint)_driverExt.axes[i].rawValue;
        }
    }

    /// <summary>
    /// Returns null for a null descriptor; otherwise it copies the report id and HID info fields
    /// unchanged, and the last argument records whether HidUsageNames supports this usage page and
    /// usage pair.
    /// </summary>
    private HidAxis CreateHIDAxis(Rewired.HID.HIDAxis hidAxis) {
        if(hidAxis == null) return null;
        return new HidAxis(
            hidAxis.reportId,
            hidAxis.hidInfo.usagePage,
            hidAxis.hidInfo.usage,
            hidAxis.hidInfo.dataIndex,
            hidAxis.hidInfo.bitSize,
            hidAxis.hidInfo.logicalMin,
            hidAxis.hidInfo.logicalMax,
            hidAxis.hidInfo.physicalMin,
            hidAxis.hidInfo.physicalMax,
            hidAxis.hidInfo.units,
            hidAxis.hidInfo.unitsExp,
            0,
            HidUsageNames.SupportsUsage(hidAxis.hidInfo.usagePage, hidAxis.hidInfo.usage)
        );
    }

    /// <summary>
    /// Builds a hat wrapper the same way as CreateHIDAxis, copying the descriptor fields, but
    /// without the supported-usage flag.
    /// </summary>
    private HidHatSwitch CreateHIDHat(Rewired.HID.HIDHat hidHat) {
        if(hidHat == null) return null;
        return new HidHatSwitch(
            hidHat.reportId,
            hidHat.hidInfo.usagePage,
            hidHat.hidInfo.usage,
            hidHat.hidInfo.dataIndex,
            hidHat.hidInfo.bitSize,
            hidHat.hidInfo.logicalMin,
            hidHat.hidInfo.logicalMax,
            hidHat.hidInfo.physicalMin,
            hidHat.hidInfo.physicalMax,
            hidHat.hidInfo.units,
            hidHat.hidInfo.unitsExp,
            0
        );
    }

    protected override void Dispose(bool disposing) {
        // Later calls return here, so base.Dispose runs once.
        if(_disposed) return;

        // The flag is set before base.Dispose, so a call back into Dispose from the base returns
        // at the guard.
        _disposed = true;

        base.Dispose(disposing);
    }
}
