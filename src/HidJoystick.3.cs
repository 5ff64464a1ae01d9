using System;
using Rewired.Utils;
using Rewired.HID;

/// <summary>
/// Internal class - not for public use.
/// </summary>
internal class HidJoystick : HidControllerBase, IDisposable, IInputDevice, IInputController {

    #region Privates

    /// <summary>
    /// Cast to Rewired.InputSource by the Source property; every instance reports this same source.
    /// </summary>
    private const int INPUT_SOURCE_ID = 49;

    private int _joystickId;
    private DeviceDescriptor _JoystickSourceType;
    private IntPtr _sourceHandle;

    private Rewired.ButtonLoopSet mainButtonLoopSet;

    private HidAxisItem[] axes;
    private HidHatSwitchItem[] hats;
    private int[] hatValues;

    private HIDAccelerometer[] accelerometers;
    private HIDGyroscope[] gyroscopes;
    private HIDTouchpad[] touchpads;

    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private int _accelerometerCount;
    private int _gyroscopeCount;
    private int _touchpadCount;

    private HidOutputReportHandler _hidOutputReportHandler;

    private ReportCollector _reportCollector;

    private bool _isDisposed;
    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the joystick identifier.
    /// Internal property - not for public use.
    /// </summary>
    public int SlotCount {
        get {
            return _joystickId;
        }
    }

    /// <summary>
    /// Gets the joystick Source Type.
    /// Internal property - not for public use.
    /// </summary>
    public DeviceDescriptor Descriptor {
        get {
            return _JoystickSourceType;
        }
    }

    /// <summary>
    /// Gets the hardware joystick source handle. Perform Marshaling operations on it to get more.
    /// Internal property - not for public use.
    /// </summary>
    public IntPtr NativeHandle {
        get {
            return _sourceHandle;
        }
    }

    /// <summary>
    /// Gets the button states. This is a direct reference to the internal array. If you mess with the values, you can break stuff. You've been warned!
    /// Internal property - not for public use.
    /// </summary>
    public bool[] ButtonStates {
        get {
            return this.mainButtonLoopSet.Current.effectiveValue;
        }
    }

    /// <summary>
    /// Gets the hat states.
    /// Internal property - not for public use.
    /// </summary>
    public int[] AxisValues {
        get {
            return this.hatValues;
        }
    }

    /// <summary>
    /// Gets the number of buttons on the joystick.
    /// Internal property - not for public use.
    /// </summary>
    public int MaxAxes {
        get {
            return this._buttonCount;
        }
    }

    /// <summary>
    /// Gets the number of axes on the joystick.
    /// Internal property - not for public use.
    /// </summary>
    public int ButtonCount {
        get {
            return this._axisCount;
        }
    }

    /// <summary>
    /// Gets the number of hats on the joystick.
    /// Internal property - not for public use.
    /// </summary>
    public int AxisCount {
        get {
            return this._hatCount;
        }
    }

    /// <summary>
    /// Gets whether the joystick has any buttons, axes or hats.
    /// Internal property - not for public use.
    /// </summary>
    public bool IsConnected2 {
        get {
            return this._buttonCount > 0 || this._axisCount > 0 || this._hatCount > 0;
        }
    }

    /// <summary>
    /// Gets whether the joystick has vibration.
    /// Internal property - not for public use.
    /// </summary>
    public bool IsEnabled {
        get {
            if(this.driver == null) return false;
            return this.driver.VibrationMotorCount > 0;
        }
    }

    /// <summary>
    /// Gets the Vibration Motor count.
    /// Internal property - not for public use.
    /// </summary>
    public int Priority {
        get {
            if(this.driver == null) return 0;
            return this.driver.VibrationMotorCount;
        }
    }

    /// <summary>
    /// Gets the Input Source.
    /// Internal property - not for public use.
    /// </summary>
    public Rewired.InputSource Source {
        get {
            return (Rewired.InputSource)INPUT_SOURCE_ID;
        }
    }

    /// <summary>
    /// Gets the report collector.
    /// Internal property - not for public use.
    /// </summary>
    public ReportSinkBase Mapping {
        get {
            return this._reportCollector;
        }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Creates an instance.
    /// Internal constructor - not for public use.
    /// </summary>
    /// <param name="joystickId">The joystick identifier.</param>
    /// <param name="joystickSourceType">The joystick Source Type.</param>
    /// <param name="joystickSourceHandle">The joystick hardware source handle. Perform Marshaling operations on it to get more.</param>
    /// <param name="hidDevice">The HID device.</param>
    /// <param name="driver">The HID device driver, if needed for the device.</param>
    /// <param name="hidOutputReportHandler">The HID output report handler.</param>
    public HidJoystick(int joystickId, DeviceDescriptor joystickSourceType, IntPtr joystickSourceHandle, IHidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {
        // Set initial values
        this.driver = driver;
        // Stored here but not read anywhere in this class.
        this._hidOutputReportHandler = hidOutputReportHandler;
        // A driver is optional at this point, so the extension is only created when one was
        // supplied; controllerExtension stays null otherwise.
        if(this.driver != null) {
            this.controllerExtension = this.driver.CreateControllerExtension();
        }
        this._joystickId = joystickId;
        this._JoystickSourceType = joystickSourceType;
        this._sourceHandle = joystickSourceHandle;
        // Created before InitializeElements, which adds one report per axis to it.
        this._reportCollector = new ReportCollector();

        // Reads all element counts and arrays from the driver when one was supplied; otherwise
        // every element count stays zero.
        InitializeElements();

        // Called only after every axis report has been added; nothing is added after this.
        this._reportCollector.Finish();
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Updates the Joystick. Important to call or things won't work!
    /// Internal method - not for public use.
    /// </summary>
    /// <param name="updateLoop">The update loop type.</param>
    public override void ProcessUpdate(Rewired.UpdateLoopType updateLoop) {
        // Lets the base update the driver first, so sensor data read below reflects this loop.
        base.ProcessUpdate(updateLoop);

        // Selects which per-loop button state Current refers to, so later reads and
        // ClearWasTrueThisFrame act on this loop's set.
        this.mainButtonLoopSet.SetUpdateLoop(updateLoop);

        // Only gyroscopes are updated per loop; accelerometers and touchpads are held but not
        // stepped here.
        for(int i = 0; i < this._gyroscopeCount; i++) {
            this.gyroscopes[i].Update(updateLoop);
        }
    }

    /// <summary>
    /// Prepares the joystick input loop.
    /// Internal method - not for public use.
    /// </summary>
    public override void Initialize() {
        // Clears the per-frame "was true" flags on the current loop's button state only.
        this.mainButtonLoopSet.Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Passes input report data to the driver to do something with. Not all driver types will need this.
    /// </summary>
    /// <param name="buffer">The buffer pointer.</param>
    /// <param name="bufferLen">The buffer length.</param>
    /// <param name="reserved0">Not used.</param>
    /// <param name="reserved1">Not used.</param>
    /// <param name="timestamp">The timestamp associated with the buffer data.</param>
    public void UpdateAxis(IntPtr buffer, int bufferLen, int reserved0, int reserved1, double timestamp) {
        // Empty or negative-length reports are ignored, so the driver never sees them and no
        // values change.
        if(bufferLen <= 0) return;

        // The driver must parse before the copies below, because they read the driver's element
        // values.
        this.driver.ParseInputReport(buffer, bufferLen, timestamp);

        // Update inputs

        if(this._buttonCount > 0) UpdateButtonValues();
        // The count checks here and inside each Update method both skip empty element sets.
        if(this._axisCount > 0) UpdateAxisValues();
        if(this._hatCount > 0) UpdateHatValues();
    }

    public override void Poll() {
    }

    public override void Reset() {
    }

    /// <summary>
    /// Sets the joystick Id of the Joystick instance.
    /// Internal method - not for public use.
    /// </summary>
    /// <param name="id">The id.</param>
    public void SetPollRate(int id) {
        // Replaces the value that SlotCount returns.
        this._joystickId = id;
    }
    #endregion

    #region Private Methods

    private void InitializeElements() {
        // Counts are taken once from the driver; the arrays below are sized from them and are not
        // resized later.
        if(this.driver != null) {
            this._buttonCount = this.driver.ButtonCount;
            this._axisCount = this.driver.AxisCount;
            this._hatCount = this.driver.HatCount;
            this._accelerometerCount = this.driver.AccelerometerCount;
            this._gyroscopeCount = this.driver.GyroscopeCount;
            this._touchpadCount = this.driver.TouchpadCount;
        }

        axes = new HidAxisItem[this._axisCount];
        hats = new HidHatSwitchItem[this._hatCount];
        hatValues = new int[this._hatCount];

        // Every hat starts at -1 until its first report, so an unread hat is distinct from any
        // scaled value.
        ArrayTools.Fill<int>(hatValues, -1);

        // These arrays are shared with the driver rather than copied, so driver updates show up
        // here directly.
        if(this.driver != null) {
            accelerometers = this.driver.accelerometers;
            gyroscopes = this.driver.gyroscopes;
            touchpads = this.driver.touchpads;
        }

        for(int i = 0; i < this._axisCount; i++) {
            // Create an Axis wrapper for the DeviceElement
            axes[i] = CreateAxisFromElement(this.driver.axes[i]);
            // A null axis wrapper from a null driver element is passed straight to the collector.
            _reportCollector.AddReport(axes[i]);
        }

        for(int i = 0; i < this._hatCount; i++) {
            // Create a Hat wrapper for the DeviceElement
            hats[i] = CreateHatFromElement(this.driver.hats[i]);
        }

        // Uses the global update loop setting at construction time; later loops are selected in
        // ProcessUpdate.
        this.mainButtonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, this._buttonCount);
    }

    private void UpdateButtonValues() {
        if(this._buttonCount == 0) return;
        var buttons = this.driver.buttons;
        for(int i = 0; i < this._buttonCount; i++) {
            // The driver's timestamp is passed with each value so the loop set keeps when the
            // button changed.
            this.mainButtonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void UpdateAxisValues() {
        if(this._axisCount == 0) return;
        for(int i = 0; i < this._axisCount; i++) {
            // The raw value is reinterpreted as unsigned; a negative raw value becomes a large
            // uint, e.g. -1 becomes 4294967295.
            axes[i].RawValue = (uint)this.driver.axes[i].rawValue;
        }
    }

    private void UpdateHatValues() {
        if(this._hatCount == 0) return;
        for(int i = 0; i < this._hatCount; i++) {
            hats[i].RawValue = (uint)this.driver.hats[i].rawValue;
            // Hat values are stored in scaled form, and that is what AxisValues exposes.
            hatValues[i] = hats[i].ScaledValue;
        }
    }

    /// <summary>
    /// Returns null for a null element, and the null is stored in the array.
    /// </summary>
    private HidAxisItem CreateAxisFromElement(HIDAxis axis) {
        if(axis == null) return null;
        return new HidAxisItem(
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
            0, // collectionIndex
            HidUsageHelper.GetAxisType(axis.hidInfo.usagePage, axis.hidInfo.usage)
        );
    }

    private HidHatSwitchItem CreateHatFromElement(HIDHat hat) {
        if(hat == null) return null;
        return new HidHatSwitchItem(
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
            0 // collectionIndex
        );
    }

    /// <summary>
    /// Override to control how this is disposed and finalized.
    /// </summary>
    /// <param name="disposing">If set to <c>true</c> disposing.</param>
    protected override void DisposeCore(bool disposing) {
        // Guarded separately from the base flag so base disposal runs at most once through this
        // override.
        if(_isDisposed) return;
        _isDisposed = true;
        base.DisposeCore(disposing);
    }

    #endregion
}
