/*
 * Presents a HID device as a joystick whose element values come from a driver object that parses
 * raw input reports. The constructor caches the driver's element counts and builds axis and hat
 * elements that mirror the driver's axes and hats. It registers each axis with an axis builder and
 * then finishes that builder. Each UpdateValue call hands one report to the driver, then copies
 * the parsed button, axis and hat values into the local state, so parsing must come before
 * copying. Update selects the button set for the current update loop and advances the gyroscopes,
 * and UpdateFinished clears that set's per-frame flags.
 */
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using System;

internal class HidJoystick : JoystickBase, IDisposable, IHidOutputDevice, IJoystickDevice {

    /// <summary>
    /// Every instance reports this same input source through Source.
    /// </summary>
    private const InputSource nativeInputSource = (InputSource)49;

    /// <summary>
    /// Stays -1 until the constructor assigns the joystick ID; SetJoystickId can replace it later.
    /// </summary>
    private int _id = -1;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickHandle;
    private ButtonLoopSet _buttonLoopSet; // button data across update loops
    private HidAxisElement[] _cachedAxisElements;
    private HidHatSwitchElement[] _cachedHatElements;
    /// <summary>
    /// Holds the last resolved value of each hat, as read back from its element after each report.
    /// </summary>
    private int[] _previousHatDataValues;
    private HIDAccelerometer[] _sourceAccelerometers;
    private HIDGyroscope[] _sourceGyroscopes;
    private HIDTouchpad[] _sourceTouchpads;
    private int _buttonCount; // cached HIDDevice button count
    private int _axisCount; // cached HIDDevice axis count
    private int _hatCount; // cached HIDDevice hat count
    private int _accelerometerCount; // cached HIDDevice accelerometer count
    private int _gyroscopeCount; // cached HIDDevice gyroscope count
    private int _touchpadCount; // cached HIDDevice touchpad count
    private HidOutputReportHandler _hidOutputReportHandler;
    /// <summary>
    /// Receives every axis element during setup and is exposed through Mapping.
    /// </summary>
    private HidAxisBuilder _state;
    private bool _disposed;

    // Exposed variables

    /// <summary>
    /// The joystick ID
    /// </summary>
    public int DeviceIndex { get { return _id; } }
    /// <summary>
    /// The joystick source type.
    /// </summary>
    public JoystickSourceType State { get { return _joystickSourceType; } }
    /// <summary>
    /// The handle to the joystick source.
    /// </summary>
    public IntPtr SourceHandle { get { return _joystickHandle; } }
    /// <summary>
    /// Gets the current scan state of the buttons.
    /// </summary>
    public bool[] ButtonStates { get { return _buttonLoopSet.Current.effectiveValue; } }
    /// <summary>
    /// Gets the current scan state of the hats.
    /// </summary>
    public int[] AxisValues { get { return _previousHatDataValues; } }

    public int PovCount { get { return _buttonCount; } }
    public int AxisElementCount { get { return _axisCount; } }
    public int AxisCount { get { return _hatCount; } }

    /// <summary>
    /// Does the device have any controller elements?
    /// </summary>
    public bool IsConnected { get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; } }

    /// <summary>
    /// Does the device have vibration motors?
    /// </summary>
    public bool IsVirtual {
        get {
            if(_driver == null) return false;
            return _driver.VibrationMotorCount > 0;
        }
    }

    /// <summary>
    /// Gets the vibration motor count.
    /// </summary>
    public int Priority {
        get {
            if(_driver == null) return 0;
            return _driver.VibrationMotorCount;
        }
    }

    public InputSource Source { get { return nativeInputSource; } }
    public HidOutputReportHandler OutputReportHandler { get { return _hidOutputReportHandler; } }
    public AxisBuilderBase Mapping { get { return _state; } }

    public HidJoystick(
            int joystickId,
            JoystickSourceType joystickSourceType,
            IntPtr joystickSourceHandle,
            HidDevice hidDevice,
            HIDDeviceDriver driver,
            HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) 
    {
        // Stored first because SetupDataForPolling reads every count and element array from the
        // driver.
        this._driver = driver;
        this._hidOutputReportHandler = hidOutputReportHandler;
        // A controller extension is created only when a driver was supplied.
        if(this._driver != null) this._controllerExt = this._driver.CreateControllerExtension();
        this._id = joystickId;
        this._joystickSourceType = joystickSourceType;
        this._joystickHandle = joystickSourceHandle;
        // The builder must exist before SetupDataForPolling adds axes to it, and Finish runs only
        // after every axis has been added.
        this._state = new HidAxisBuilder();
        SetupDataForPolling();
        this._state.Finish();
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Selecting the loop before any report is copied makes SetValue and ButtonStates work on
        // this loop's button set.
        _buttonLoopSet.SetUpdateLoop(updateLoop);

        // Update gyroscopes
        for(int i = 0; i < _gyroscopeCount; i++) _sourceGyroscopes[i].Update(updateLoop);
    }

    public override void UpdateFinished() {
        // Only the button set of the most recently selected loop has its per-frame flags cleared.
        _buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Updates the joystick element values.
    /// </summary>
    public void UpdateValue(IntPtr reportBuffer, int size, int reportId, int structIndex, double timestamp) {

        // Reports with a size of zero or less are skipped, so neither the driver nor the cached
        // elements change.
        if(size <= 0) {
            // This isn't actually an input report.
            return;
        }

        // Send the report data to the driver
        _driver.ParseInputReport(reportBuffer, size, timestamp);

        // Update the joystick elements
        CopyButtonData();
        // Axis and hat copies read the values ParseInputReport just produced, so they must stay
        // after that call.
        CopyAxisData();
        CopyHatData();
    }

    public override void Acquire() { }

    public override void Unacquire() { }

    public override bool IsAttached() {
        // Attachment follows the HID connection state, not the stored source handle.
        return HidConnectionState.IsConnected;
    }

    public void SetJoystickId(int id) {
        _id = id;
    }

    public void SetJoystickSourceHandle(IntPtr value) {
        _joystickHandle = value;
    }

    private void SetupDataForPolling() {
        // Counts are read once here, and every later copy loops over these cached counts.
        _buttonCount = _driver.ButtonCount;
        _axisCount = _driver.AxisCount;
        _hatCount = _driver.HatCount;
        _accelerometerCount = _driver.AccelerometerCount;
        _gyroscopeCount = _driver.GyroscopeCount;
        _touchpadCount = _driver.TouchpadCount;

        // One button slot per driver button, starting from the configured update loop.
        this._buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);

        _cachedAxisElements = new HidAxisElement[_axisCount];
        for(int i = 0; i < _axisCount; i++) {
            // Each axis element is both cached for per-report copying and added to the axis
            // builder.
            _cachedAxisElements[i] = CreateAxisForJoystick(_driver.axes[i]);
            _state.AddAxis(_cachedAxisElements[i]);
        }

        _cachedHatElements = new HidHatSwitchElement[_hatCount];
        for(int i = 0; i < _hatCount; i++) _cachedHatElements[i] = CreateHatForJoystick(_driver.hats[i]);
        _previousHatDataValues = new int[_hatCount];
        // Until a report is copied, every hat reads -1.
        ArrayTools.Fill(_previousHatDataValues, -1);

        // These are references to the driver's own arrays, so Update advances the driver's
        // gyroscope objects directly.
        _sourceAccelerometers = _driver.accelerometers;
        _sourceGyroscopes = _driver.gyroscopes;
        _sourceTouchpads = _driver.touchpads;
    }

    private void CopyButtonData() {
        // With no buttons, the driver's button array is never read.
        if(_buttonCount == 0) return;
        var buttons = _driver.buttons;
        for(int i = 0; i < _buttonCount; i++) {
            // Each button's raw value and its timestamp from the driver go into the current loop's
            // button set.
            _buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void CopyHatData() {
        if(_hatCount == 0) return;
        for(int i = 0; i < _hatCount; i++) {
            // The raw value is cast to uint and set on the element, and Value is then read back.
            // Whatever conversion the element applies is therefore what AxisValues exposes; for
            // example, a raw 2 yields the element's resolved value for 2.
            _cachedHatElements[i].RawValue = (uint)_driver.hats[i].rawValue;
            _previousHatDataValues[i] = _cachedHatElements[i].Value;
        }
    }

    private void CopyAxisData() {
        if(_axisCount == 0) return;
        for(int i = 0; i < _axisCount; i++) {
            // Only the raw value is stored; the resolved axis value is left to the element.
            _cachedAxisElements[i].RawValue = (uint)_driver.axes[i].rawValue;
        }
    }

    private HidAxisElement CreateAxisForJoystick(HIDAxis hidAxis) {
        // A missing driver axis produces a null element instead of throwing here.
        if(hidAxis == null) return null;
        return new HidAxisElement(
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
            HidUsageHelper.GetAxisFunction(hidAxis.hidInfo.usagePage, hidAxis.hidInfo.usage)
        );
    }

    private HidHatSwitchElement CreateHatForJoystick(HIDHat hidHat) {
        // A missing driver hat likewise produces a null element.
        if(hidHat == null) return null;
        return new HidHatSwitchElement(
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
        // The flag makes repeated Dispose calls return early, so base.Dispose runs once.
        if(_disposed) return;
        _disposed = true;
        base.Dispose(disposing);
    }
}
