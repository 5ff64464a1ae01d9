/*
 * Exposes a HID device, read through a driver, as a joystick with buttons, axes and hats. The
 * constructor copies the driver's element counts and builds axis and hat wrappers from the
 * driver's element descriptions. It registers each axis with a ListAxisProvider, then finishes
 * that provider. Each input report passes through UpdateValue: the driver parses the buffer, then
 * the parsed raw values are copied into this object's button set, axes and hat values. Update
 * chooses the active update loop for buttons and forwards it to the gyroscopes, and UpdateFinished
 * clears the current loop's per-frame button flags.
 */
using System;

using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.HID.Drivers;

internal class HidJoystickController : HidControllerSource, IDisposable, IJoystickInput, IJoystickState {

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;
    private ButtonLoopSet _buttonLoopSet;
    private HidScaledAxis[] _axes;
    private HidHatSwitch[] _hats;
    private int[] hatPOVValues;
    private HIDAccelerometer[] accelerometers;
    private HIDGyroscope[] gyroscopes;
    private HIDTouchpad[] touchpads;
    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private int accelerometerCount;
    private int gyroscopeCount;
    private int touchpadCount;
    private HidOutputReportHandler _hidOutputReportHandler;
    private ListAxisProvider _hidDescriptorBuilder;
    private bool _isDisposed;

    public int JoystickId {
        get { return _joystickId; }
    }

    public JoystickSourceType SourceType {
        get { return _joystickSourceType; }
    }

    public IntPtr SourceHandle {
        get { return _joystickSourceHandle; }
    }

    public bool[] ButtonStates {
        // Reads the button set of whichever update loop Update selected last.
        get { return _buttonLoopSet.Current.effectiveValue; }
    }

    public int[] HatValues {
        get { return hatPOVValues; }
    }

    public int ButtonCount {
        get { return buttonCount; }
    }

    public int AxisCount {
        get { return axisCount; }
    }

    public int HatCount {
        get { return hatCount; }
    }

    public bool HasInputs {
        // Accelerometers, gyroscopes and touchpads do not count here.
        get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; }
    }

    public bool HasVibrationMotor {
        get {
            // With no driver this reports no motors instead of throwing.
            if (_driver == null) return false;
            return _driver.VibrationMotorCount > 0;
        }
    }

    public int VibrationMotorCount {
        get {
            if (_driver == null) return 0;
            return _driver.VibrationMotorCount;
        }
    }

    public InputSource managedSource {
        get { return (InputSource)49; }
    }

    public HidOutputReportHandler OutputReportHandler {
        get { return _hidOutputReportHandler; }
    }

    public AxisSourceBase LayoutBuilder {
        get { return _hidDescriptorBuilder; }
    }

    public HidJoystickController(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, IHIDDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {
        _driver = driver;
        _hidOutputReportHandler = hidOutputReportHandler;
        // The controller extension is created only when a driver is supplied.
        if (_driver != null) _driverExtension = _driver.CreateControllerExtension();
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;

        // The builder must exist before Initialize, which adds every axis to it. Finish runs only
        // after all axes are added.
        _hidDescriptorBuilder = new ListAxisProvider();

        Initialize();

        _hidDescriptorBuilder.Finish();
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Called after the base update, so ButtonStates and UpdateFinished then work on this
        // loop's button values.
        _buttonLoopSet.SetUpdateLoop(updateLoop);
        for(int i = 0; i < gyroscopeCount; i++) {
            gyroscopes[i].Update(updateLoop);
        }
    }

    public override void UpdateFinished() {
        // Clears the per-frame flags only for the loop that is current.
        _buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr buffer, int bufferSize, int reportId, int coldstart, double timestamp) {
        // An empty or negative-size buffer is ignored, and the previous values stay.
        if (bufferSize <= 0) return;
        // The driver must parse first, because the three update steps below read the values it has
        // just parsed.
        _driver.ParseInputReport(buffer, bufferSize, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }
    
    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        return HidDeviceState.IsAttached;
    }

    public void SetJoystickId(int value) {
        _joystickId = value;
    }

    public void SetJoystickSourceHandle(IntPtr value) {
        _joystickSourceHandle = value;
    }

    private void Initialize() {

        // Read Driver Elements //

        buttonCount = _driver.ButtonCount;
        axisCount = _driver.AxisCount;
        hatCount = _driver.HatCount;
        accelerometerCount = _driver.AccelerometerCount;
        gyroscopeCount = _driver.GyroscopeCount;
        touchpadCount = _driver.TouchpadCount;
        // Buttons are tracked per update loop, starting from the configured loop, with one slot
        // per driver button.
        _buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);

        _axes = new HidScaledAxis[axisCount];
        for (int i = 0; i < axisCount; i++) {
            // _axes[i] mirrors driver.axes[i], and UpdateAxes relies on this index match when it
            // copies raw values.
            _axes[i] = IniHIDAxis(_driver.axes[i]);
            _hidDescriptorBuilder.AddAxis(_axes[i]);
        }

        _hats = new HidHatSwitch[hatCount];
        for (int i = 0; i < hatCount; i++) {
            _hats[i] = IniHIDHat(_driver.hats[i]);
        }
        hatPOVValues = new int[hatCount];
        // Each hat reads -1 until the first report sets it.
        ArrayTools.Fill(hatPOVValues, -1);

        accelerometers = _driver.accelerometers;
        gyroscopes = _driver.gyroscopes;
        touchpads = _driver.touchpads;
    }

    private void UpdateButtons() {
        if (buttonCount == 0) return;
        var buttons = _driver.buttons;
        for (int i = 0; i < buttonCount; i++) {
            // Each button's raw value is stored with its driver timestamp, so the button set can
            // record changes per loop.
            _buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void UpdateAxes() {
        if (axisCount == 0) return;
        for (int i = 0; i < axisCount; i++) {
            // Only the raw value is set here; the scaled axis object works out its own output from
            // it.
            _axes[i].RawValue = (uint)_driver.axes[i].rawValue;
        }
    }

    private void UpdateHats() {
        if (hatCount == 0) return;
        for (int i = 0; i < hatCount; i++) {
            _hats[i].RawValue = (uint)_driver.hats[i].rawValue;
            // Value is read right after RawValue is set, so HatValues reflects the newest report.
            hatPOVValues[i] = _hats[i].Value;
        }
    }

    private HidScaledAxis IniHIDAxis(HIDAxis driverAxis) {
        if (driverAxis == null) return null;
        // The HID caps lookup uses the same usage page and usage that identify the element.
        return new HidScaledAxis(driverAxis.reportId, driverAxis.hidInfo.usagePage, driverAxis.hidInfo.usage, driverAxis.hidInfo.dataIndex, driverAxis.hidInfo.bitSize, driverAxis.hidInfo.logicalMin, driverAxis.hidInfo.logicalMax, driverAxis.hidInfo.physicalMin, driverAxis.hidInfo.physicalMax, driverAxis.hidInfo.units, driverAxis.hidInfo.unitsExp, 0, HidCapsUtility.Lookup(driverAxis.hidInfo.usagePage, driverAxis.hidInfo.usage));
    }

    private HidHatSwitch IniHIDHat(HIDHat driverHat) {
        if (driverHat == null) return null;
        // Same fields as the axis wrapper, but with no caps lookup.
        return new HidHatSwitch(driverHat.reportId, driverHat.hidInfo.usagePage, driverHat.hidInfo.usage, driverHat.hidInfo.dataIndex, driverHat.hidInfo.bitSize, driverHat.hidInfo.logicalMin, driverHat.hidInfo.logicalMax, driverHat.hidInfo.physicalMin, driverHat.hidInfo.physicalMax, driverHat.hidInfo.units, driverHat.hidInfo.unitsExp, 0);
    }

    protected override void Dispose(bool disposing) {
        // The flag means the base dispose runs at most once, even if Dispose is called again.
        if (_isDisposed) return;
        _isDisposed = true;
        base.Dispose(disposing);
    }
}
