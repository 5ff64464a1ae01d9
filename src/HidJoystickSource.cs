/*
 * Adapts a HID device driver into a joystick input source. The constructor reads the driver's
 * element counts, sizes button, axis and hat state to them, and adds each axis to an axis
 * collector before finishing it. For each input report, UpdateValue has the driver parse the raw
 * buffer, then copies the driver's parsed buttons, axes and hats into local state. Update points
 * the button set at the current update loop and ticks the gyroscopes, and UpdateFinished clears
 * the per-frame button flags afterwards.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Internal;
using Rewired.Data.Mapping;
using Rewired.HID;
using Rewired.HID.Drivers;
using UnityEngine;

internal class HidJoystickSource : IJoystickSource, IDisposable, IJoystickInput, IJoystickSetup {

    private int joystickId;
    private JoystickSourceType sourceType;
    private IntPtr sourceHandle;
    /// <summary>
    /// Button state kept per update loop; reads and writes go through the set's Current entry,
    /// chosen by SetUpdateLoop.
    /// </summary>
    private ButtonLoopSet buttonValues;
    private HidAxisElement[] axisElements;
    private HatSwitchElement[] hatElements;
    /// <summary>
    /// One angle per hat, starting at -1 until a report arrives; HatValues hands out this same
    /// array, so callers see later updates without re-reading.
    /// </summary>
    private int[] hatAngles;

    private HIDAccelerometer[] accelerometers;
    private HIDGyroscope[] gyroscopes;
    private HIDTouchpad[] touchpads;

    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private int accelerometerCount;
    private int gyroscopeCount;
    private int touchpadCount;

    private HidOutputReportHandler outputReportHandler;
    private AxisCollector axisCollector;

    private bool disposed;

    public int JoystickId { get { return joystickId; } }
    public JoystickSourceType JoystickSourceType { get { return sourceType; } }
    public IntPtr JoystickSourceHandle { get { return sourceHandle; } }
    public bool[] vrGVHfVxRyFgHuHqsgsafVOUqiHc { get { return buttonValues.Current.effectiveValue; } }

    public int[] HatValues { get { return hatAngles; } }

    public int ButtonCount { get { return buttonCount; } }
    public int AxisCount { get { return axisCount; } }
    public int HatCount { get { return hatCount; } }

    /// <summary>
    /// Only buttons, axes and hats count here; accelerometers, gyroscopes and touchpads do not make
    /// this true.
    /// </summary>
    public bool HasInputs { get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; } }

    public bool HasVibrationMotor { get { return _driver == null ? false : _driver.VibrationMotorCount > 0; } }
    public int VibrationMotorCount { get { return _driver == null ? 0 : _driver.VibrationMotorCount; } }

    public InputSource SourceType { get { return InputSource.WindowsHID; } }

    public HidOutputReportHandler OutputReportHandler { get { return outputReportHandler; } }

    public AxisCollectorBase ElementBuilder { get { return axisCollector; } }

    public HidJoystickSource(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, IHidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
        this._driver = driver;
        this.outputReportHandler = hidOutputReportHandler;
        // The controller extension is created only when a driver was supplied; otherwise it is
        // left unset.
        if (this._driver != null) this._controllerExtension = _driver.CreateControllerExtension();

        this.joystickId = joystickId;
        sourceType = joystickSourceType;
        sourceHandle = joystickSourceHandle;

        axisCollector = new AxisCollector();
        // Axes must be added to the collector between its creation and Finish, so SetupElements
        // has to run at exactly this point.
        SetupElements();

        axisCollector.Finish();
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Switching the loop first makes the following reads and the gyroscope updates target this
        // loop's state.
        buttonValues.SetUpdateLoop(updateLoop);
        for(int i = 0; i < gyroscopeCount; i++) gyroscopes[i].Update(updateLoop);
    }

    public override void UpdateFinished() {
        // Clears the frame's was-true flags so a press is reported for one frame only.
        buttonValues.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr reportBuffer, int reportBufferSize, int deviceIndex, int reportType, double timeStamp) {
        // A zero or negative size returns before the driver is called, so all state keeps its
        // previous values.
        if (reportBufferSize <= 0) return;

        // Parsing must come first, because the three updates below read the driver's freshly
        // parsed element values.
        _driver.ParseInputReport(reportBuffer, reportBufferSize, timeStamp);

        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    public override void Acquire() { }

    public override void Unacquire() { }

    public override bool IsAttached() { return Device.IsConnected; }

    public void SetJoystickId(int id) {
        joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        sourceHandle = handle;
    }

    private void SetupElements() {
        buttonCount = _driver.ButtonCount;
        axisCount = _driver.AxisCount;
        hatCount = _driver.HatCount;
        accelerometerCount = _driver.AccelerometerCount;
        gyroscopeCount = _driver.GyroscopeCount;
        touchpadCount = _driver.TouchpadCount;

        // The set is built for the configured update loop and holds one slot per driver button.
        buttonValues = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);

        axisElements = new HidAxisElement[axisCount];
        hatElements = new HatSwitchElement[hatCount];
        hatAngles = new int[hatCount];
        ArrayTools.Fill<int>(hatAngles, -1);

        // These are the driver's own arrays, not copies, so the gyroscope updates in Update act on
        // the driver's objects.
        accelerometers = _driver.accelerometers;
        gyroscopes = _driver.gyroscopes;
        touchpads = _driver.touchpads;

        for(int i = 0; i < axisCount; i++) {
            // CreateAxis returns null for a null driver entry, and that null is what is stored and
            // added to the collector.
            axisElements[i] = CreateAxis(_driver.axes[i]);
            axisCollector.AddAxis(axisElements[i]);
        }

        for(int i = 0; i < hatCount; i++) {
            hatElements[i] = CreateHat(_driver.hats[i]);
        }
    }

    private void UpdateButtons() {
        if (buttonCount <= 0) return;

        var reportButtons = _driver.buttons;
        for(int i = 0; i < buttonCount; i++) {
            // Each button's raw value is copied together with its own timestamp from the driver.
            buttonValues.SetValue(i, reportButtons[i].rawValue, reportButtons[i].timestamp);
        }
    }

    private void UpdateHats() {
        if (hatCount <= 0) return;

        for(int i = 0; i < hatCount; i++) {
            // Writing RawValue lets the element compute the angle, which is copied into hatAngles
            // on every report.
            hatElements[i].RawValue = (uint)_driver.hats[i].rawValue;
            hatAngles[i] = hatElements[i].Angle;
        }
    }

    private void UpdateAxes() {
        if (axisCount <= 0) return;

        for(int i = 0; i < axisCount; i++) {
            // Only RawValue is set here; any conversion to an axis value is left to the element.
            axisElements[i].RawValue = (uint)_driver.axes[i].rawValue;
        }
    }

    private HidAxisElement CreateAxis(HIDAxis info) {
        if(info == null) return null;
        // Passes the descriptor's logical and physical ranges and units; the final argument is
        // looked up from the usage page and usage.
        return new HidAxisElement(info.reportId, info.hidInfo.usagePage, info.hidInfo.usage, info.hidInfo.dataIndex, info.hidInfo.bitSize, info.hidInfo.logicalMin, info.hidInfo.logicalMax, info.hidInfo.physicalMin, info.hidInfo.physicalMax, info.hidInfo.units, info.hidInfo.unitsExp, 0, hjseCaodeenHusGMlETxVuCggIS.zyFjeWgwEBmkWgXjsljDSySbqpE(info.hidInfo.usagePage, info.hidInfo.usage));
    }

    private HatSwitchElement CreateHat(HIDHat info) {
        if(info == null) return null;
        return new HatSwitchElement(info.reportId, info.hidInfo.usagePage, info.hidInfo.usage, info.hidInfo.dataIndex, info.hidInfo.bitSize, info.hidInfo.logicalMin, info.hidInfo.logicalMax, info.hidInfo.physicalMin, info.hidInfo.physicalMax, info.hidInfo.units, info.hidInfo.unitsExp, 0);
    }

    protected override void Dispose(bool isDisposing) {
        // The flag makes a repeated Dispose a no-op, so the base is disposed only once.
        if (disposed) return;
        disposed = true;
        base.Dispose(isDisposing);
    }
}
