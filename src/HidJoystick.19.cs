/*
 * Presents a HID device driver as a joystick whose button, axis and hat state is refreshed from
 * incoming input reports. The constructor stores the driver and the output report handler, and
 * creates a driver extension when a driver is supplied. It then builds axis and hat snapshots from
 * the driver's counts and elements, and registers every axis with the output serializer before
 * finishing it. UpdateValue has the driver parse each report before copying element values into
 * local state. Update selects the button set for the current loop and updates gyroscopes, and
 * UpdateFinished clears per-frame flags on that set.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

internal class HidJoystick : HidControllerBase, IDisposable, IControllerUpdate, IControllerState {

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;
    /// <summary>
    /// Holds button state per update loop; buttonValues reads from whichever set the last
    /// SetUpdateLoop call selected.
    /// </summary>
    private ButtonLoopSet _buttons;
    private HidAxis[] _axes;
    private HidHatAxis[] _hats;
    /// <summary>
    /// One entry per hat, kept in the same order as _hats and refreshed together with it in
    /// UpdateHats.
    /// </summary>
    private int[] _hatData;
    private HIDAccelerometer[] accelerometerElements;
    private HIDGyroscope[] gyroElements;
    private HIDTouchpad[] touchpadElements;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private int _accelerometerCount;
    private int _gyroCount;
    private int _touchpadCount;
    private HidOutputReportHandler _hidOutputReportHandler;
    /// <summary>
    /// Exposed as an AxisBuilder through hidOutputDataSerializer; it gets one axis per driver axis,
    /// in driver order, during setup.
    /// </summary>
    private HidAxisSet _hidOutputReportSerializer;
    private bool isDisposed;

    #region ControllerExtension

    public int joystickId {
        get {
            return _joystickId;
        }
    }

    public JoystickSourceType joystickSourceType {
        get {
            return _joystickSourceType;
        }
    }

    public IntPtr joystickSourceHandle {
        get {
            return _joystickSourceHandle;
        }
    }

    #endregion
    #region Abstract Data

    public bool[] buttonValues {
        get {
            return _buttons.Current.effectiveValue;
        }
    }

    public int[] hatValues {
        get {
            return _hatData;
        }
    }

    public int buttonCount {
        get {
            return _buttonCount;
        }
    }

    public int axisCount {
        get {
            return _axisCount;
        }
    }

    public int hatCount {
        get {
            return _hatCount;
        }
    }

    /// <summary>
    /// Reports true as soon as any button, axis or hat count is positive; motion sensor counts are
    /// not consulted.
    /// </summary>
    public bool hasMotionData {
        get {
            return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0;
        }
    }

    public bool hasForceFeedback {
        get {
            if(_driver == null) return false;
            return _driver.VibrationMotorCount > 0;
        }
    }

    public int forceFeedbackMotorCount {
        get {
            if(_driver == null) return 0;
            return _driver.VibrationMotorCount;
        }
    }

    public InputSource inputType {
        get {
            return InputSource.HID;
        }
    }

    #endregion
    #region Public Members

    public HidOutputReportHandler hidOutputReportHandler {
        get {
            return _hidOutputReportHandler;
        }
    }

    public AxisBuilder hidOutputDataSerializer {
        get {
            return _hidOutputReportSerializer;
        }
    }

    #endregion



    /// <summary>
    /// The order of steps matters here: _driver must be assigned before PopulateElementCollections,
    /// which reads every count and element from it. Finish is called only after all axes have been
    /// added to the serializer.
    /// </summary>
    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, ControllerMap hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {

        this._driver = driver;
        this._hidOutputReportHandler = hidOutputReportHandler;

        if(_driver != null) _driverExtension = _driver.CreateControllerExtension();

        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;

        _hidOutputReportSerializer = new HidAxisSet();
        PopulateElementCollections();
        _hidOutputReportSerializer.Finish();
    }

    #region Update Loop

    /// <summary>
    /// The base update runs first, then the button set is switched to this loop. Gyroscopes are the
    /// only sensors advanced per loop here; accelerometers and touchpads are not updated in this
    /// method.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {

        // Update device update loop
        base.Update(updateLoop);

        // Update the Data Sets for the current Update Loop

        _buttons.SetUpdateLoop(updateLoop);
        for(int i = 0; i < _gyroCount; i++) {
            gyroElements[i].Update(updateLoop);
        }
    }

    /// <summary>
    /// Called after the update loop has finished.
    /// </summary>
    public override void UpdateFinished() {
        // Only the set selected by the most recent SetUpdateLoop call is cleared; sets for other
        // loops keep their flags.
        _buttons.Current.ClearWasTrueThisFrame();
    }

    #endregion
    #region Input Events

    /// <summary>
    /// A report length of zero or less returns early and leaves all previous values in place.
    /// Otherwise the driver parses the report first, so the rawValue fields read by the three
    /// update methods reflect this report.
    /// </summary>
    public void UpdateValue(IntPtr reportPtr, int reportLength, int reportId, int where, float timestamp) {

        if(reportLength <= 0) return;
        _driver.ParseInputReport(reportPtr, reportLength, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    #endregion
    #region HID Device Property Handlers

    public override void Acquire() {
        // Nothing to do here for Windows
    }

    public override void Unacquire() {
        // Nothing to do here for Windows
    }
    #endregion


    public override bool IsAttached() {
        // Attachment is taken from HidConnectionState rather than from the driver.
        return HidConnectionState.IsConnected;
    }

    /// <summary>
    /// Only the stored id changes; no element collections are rebuilt.
    /// </summary>
    public void SetJoystickId(int value) {
        _joystickId = value;
    }

    public void SetJoystickSourceHandle(IntPtr value) {
        _joystickSourceHandle = value;
    }

    #region Setup

    private void PopulateElementCollections() {

        // Counts are read once here, and every later loop uses these cached values rather than the
        // driver's current counts.
        _buttonCount = _driver.ButtonCount;
        _axisCount = _driver.AxisCount;
        _hatCount = _driver.HatCount;
        _accelerometerCount = _driver.AccelerometerCount;
        _gyroCount = _driver.GyroscopeCount;
        _touchpadCount = _driver.TouchpadCount;

        // Buttons are sized from the cached count and start on the update loop configured in
        // ReInput user data.
        _buttons = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
        _axes = new HidAxis[_axisCount];

        _hats = new HidHatAxis[_hatCount];
        _hatData = new int[_hatCount];
        ArrayTools.Fill(_hatData, -1); // default all hats to null state

        // Keeps whatever arrays the driver properties return; gyroElements is indexed up to
        // _gyroCount in Update.
        accelerometerElements = _driver.accelerometers;
        gyroElements = _driver.gyroscopes;
        touchpadElements = _driver.touchpads;

        // Index i of _axes mirrors driver axis i. For example, with three driver axes, snapshots
        // 0, 1 and 2 are added to the serializer in that order.
        for(int i = 0; i < _axisCount; i++) {
            _axes[i] = MakeAxisSnapshot(_driver.axes[i]);
            _hidOutputReportSerializer.AddAxis(_axes[i]);
        }

        for(int i = 0; i < _hatCount; i++) {
            _hats[i] = MakeHatSnapshot(_driver.hats[i]);
        }
    }

    #endregion
    #region Data Updates

    #region Internal Data

    private void UpdateButtons() {
        var hidButtons = _driver.buttons;
        // The driver's button array is read before the count check; with zero buttons the method
        // returns without touching it.
        if(_buttonCount <= 0) return;

        for(int i = 0; i < _buttonCount; i++) {
            // Button i receives both the raw value and the timestamp of driver button i.
            _buttons.SetValue(i, hidButtons[i].rawValue, hidButtons[i].timestamp);
        }
    }

    private void UpdateHats() {
        if(_hatCount <= 0) return; // no hat

        for(int i = 0; i < _hatCount; i++) {
            // The raw value is stored on the snapshot, and _hatData then takes the snapshot's
            // computed Value, so hatValues reflects the converted state.
            _hats[i].CurrentRawValue = (uint)_driver.hats[i].rawValue;
            _hatData[i] = _hats[i].Value;
        }
    }

    private void UpdateAxes() {
        if(_axisCount <= 0) return;

        for(int i = 0; i < _axisCount; i++) {
            // Only raw values are stored here; any scaling is left to HidAxis.
            _axes[i].CurrentRawValue = (uint)_driver.axes[i].rawValue;
        }
    }

    #endregion
    #region Property Creation

    private HidAxis MakeAxisSnapshot(HIDAxis element) {
        if(element == null) return null;
        // The axis type is derived from the element's usage page and usage, and the remaining
        // descriptor fields are copied as they stand.
        return new HidAxis(element.reportId, element.hidInfo.usagePage, element.hidInfo.usage, element.hidInfo.dataIndex, element.hidInfo.bitSize, element.hidInfo.logicalMin, element.hidInfo.logicalMax, element.hidInfo.physicalMin, element.hidInfo.physicalMax, element.hidInfo.units, element.hidInfo.unitsExp, 0, HidUsageHelper.GetAxisType(element.hidInfo.usagePage, element.hidInfo.usage));
    }

    private HidHatAxis MakeHatSnapshot(HIDHat element) {
        if(element == null) return null;
        return new HidHatAxis(element.reportId, element.hidInfo.usagePage, element.hidInfo.usage, element.hidInfo.dataIndex, element.hidInfo.bitSize, element.hidInfo.logicalMin, element.hidInfo.logicalMax, element.hidInfo.physicalMin, element.hidInfo.physicalMax, element.hidInfo.units, element.hidInfo.unitsExp, 0);
    }

    #endregion

    #endregion

    protected override void Dispose(bool disposing) {
        // The flag makes repeated Dispose calls return early, so base.Dispose runs at most once.
        if(isDisposed) return;
        isDisposed = true;
        base.Dispose(disposing);
    }
}
