/*
 * HidJoystick turns a HID device driver into a joystick source. The constructor stores the driver
 * and output handler, then InitDataStructures sizes the button, axis and hat containers from the
 * driver's counts and registers each axis in the element map before Finish seals it. Each incoming
 * report goes through UpdateValue: the driver parses the raw bytes, then the parsed button, axis
 * and hat values are copied into this object's containers. Update switches the button set to the
 * current update loop and advances the gyroscopes. UpdateFinished clears the per-frame button
 * flags, so it belongs after the frame's reads.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

class HidJoystick : HidControllerBase, IDisposable, IInputDevice, IJoystickSource
{
    int _joystickId;
    InputSourceType _sourceType;
    IntPtr _sourceHandle;
    ButtonLoopSet _buttonStates;
    HidAxisElement[] _axes;
    HidHatElement[] _hats;
    int[] _hatStateArray;
    HIDAccelerometer[] _accelerometers;
    HIDGyroscope[] _gyroscopeElements;
    HIDTouchpad[] _touchpads;
    int _buttonCount;
    int _axisCount;
    int _hatCount;
    int _accelerometerCount;
    int _gyroscopeCount;
    int _touchpadCount;
    HidOutputReportHandler _outputReportHandler;
    AnalogAxisCollection _elementMap;
    bool _isDisposed;

    public int JoystickId => _joystickId;
    public InputSourceType JoystickSourceType => _sourceType;
    public IntPtr JoystickSourceHandle => _sourceHandle;

    public bool[] ButtonStates => _buttonStates.Current.effectiveValue;
    public int[] HatValues => _hatStateArray;
    public int ButtonCount => _buttonCount;
    public int AxisCount => _axisCount;
    public int HatCount => _hatCount;

    /// <summary>
    /// Only buttons, axes and hats count here; accelerometers, gyroscopes and touchpads do not make
    /// this true.
    /// </summary>
    public bool HasInputs => _buttonCount > 0 || _axisCount > 0 || _hatCount > 0;

    public bool HasVibrationMotor => VibrationMotorCount > 0;
    /// <summary>
    /// A joystick built without a driver reports zero motors, so HasVibrationMotor is false.
    /// </summary>
    public int VibrationMotorCount => driver == null ? 0 : driver.VibrationMotorCount;

    public InputSource InputSource => InputSource.WindowsHID;
    public HidOutputReportHandler OutputReportHandler => _outputReportHandler;
    public AxisCollectionBase ElementMap => _elementMap;

    public HidJoystick(int joystickId, InputSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice)
    {
        this.driver = driver;
        _outputReportHandler = hidOutputReportHandler;

        if (this.driver != null)
        {
            // The controller extension is only created when a driver was supplied; otherwise it
            // stays null.
            controllerExtension = this.driver.CreateControllerExtension();
        }

        _joystickId = joystickId;
        _sourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;
        _elementMap = new AnalogAxisCollection();

        // Create data containers
        InitDataStructures();

        // Finish runs only after InitDataStructures has added every axis element to the map.
        _elementMap.Finish();
    }

    public override void Update(UpdateLoopType updateLoopType)
    {
        base.Update(updateLoopType);

        // Update data containers
        _buttonStates.SetUpdateLoop(updateLoopType);

        // These gyroscope objects are the driver's own array, so this advances the driver's sensor
        // state for the given loop.
        for (int i = 0; i < _gyroscopeCount; i++) _gyroscopeElements[i].Update(updateLoopType);
    }

    public override void UpdateFinished()
    {
        // Clearing the frame flags here keeps a press from being reported again in the next frame.
        _buttonStates.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr rawData, int length, int valueStatus, int elementId, double timestamp)
    {
        // Reports with zero or negative length are dropped before reaching the driver.
        if (length <= 0) return;

        // Parsing must come first, because the three update methods read values the driver has
        // just stored.
        driver.ParseInputReport(rawData, length, timestamp);

        // Update all values
        UpdateButtonValues();
        UpdateAxisValues();
        UpdateHatValues();
    }

    /// <summary>
    /// Both acquire methods do nothing; input arrives only through UpdateValue.
    /// </summary>
    public override void Acquire()
    {
    }

    public override void Unacquire()
    {
    }

    public override bool IsAttached()
    {
        // This reports physical connection, which is separate from the IsOnline state exposed by
        // the base class.
        return hidDevice.IsConnected;
    }

    /// <summary>
    /// Sets the joystick ID.
    /// </summary>
    /// <param name="id">ID.</param>
    public void SetJoystickId(int id)
    {
        _joystickId = id;
    }

    /// <summary>
    /// Sets the joystick source handle.
    /// </summary>
    /// <param name="handle">Source handle.</param>
    public void SetJoystickSourceHandle(IntPtr handle)
    {
        _sourceHandle = handle;
    }

    void InitDataStructures()
    {
        _buttonCount = driver.ButtonCount;
        _axisCount = driver.AxisCount;
        _hatCount = driver.HatCount;
        _accelerometerCount = driver.AccelerometerCount;

        _gyroscopeCount = driver.GyroscopeCount;
        _touchpadCount = driver.TouchpadCount;

        // Button values
        _buttonStates = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);

        _axes = new HidAxisElement[_axisCount];
        _hats = new HidHatElement[_hatCount];

        // Initialize hat values
        _hatStateArray = new int[_hatCount];
        // Every hat entry reads -1 until a report sets its angle.
        ArrayTools.Fill(_hatStateArray, -1);

        // Get HID data containers
        _accelerometers = driver.accelerometers;
        // These fields hold the driver's own arrays, not copies, so they always show the driver's
        // latest values.
        _gyroscopeElements = driver.gyroscopes;
        _touchpads = driver.touchpads;

        // Axis values
        for (int i = 0; i < _axisCount; i++)
        {
            _axes[i] = CreateAxisElement(driver.axes[i]);
            _elementMap.AddAxis(_axes[i]);
        }

        // Hat values
        for (int i = 0; i < _hatCount; i++)
        {
            _hats[i] = CreateHatElement(driver.hats[i]);
        }
    }

    void UpdateButtonValues()
    {
        if (_buttonCount == 0) return;

        var buttons = driver.buttons;
        // Each button keeps the timestamp the driver recorded for it, not the report timestamp
        // passed to UpdateValue.
        for(int i = 0; i < _buttonCount; i++) _buttonStates.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
    }

    void UpdateHatValues()
    {
        if (_hatCount == 0) return;

        for (int i = 0; i < _hatCount; i++)
        {
            // The driver's raw value is cast to uint; HatAngle is then read back from the element
            // and stored in the public hat array.
            _hats[i].RawValue = (uint)driver.hats[i].rawValue;
            _hatStateArray[i] = _hats[i].HatAngle;
        }
    }

    void UpdateAxisValues()
    {
        if (_axisCount == 0) return;

        for (int i = 0; i < _axisCount; i++)
        {
            // Axis elements only receive raw values here; any scaling is left to HidAxisElement.
            _axes[i].RawValue = (uint)driver.axes[i].rawValue;
        }
    }

    HidAxisElement CreateAxisElement(HIDAxis element)
    {
        if (element == null) return null;
        // The axis type is chosen from the element's usage page and usage through HidUsageTools.
        return new HidAxisElement(
            element.reportId,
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
            0,
            HidUsageTools.GetAxisType(element.hidInfo.usagePage, element.hidInfo.usage)
        );
    }

    HidHatElement CreateHatElement(HIDHat element)
    {
        if (element == null) return null;
        return new HidHatElement(
            element.reportId,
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
            0
        );
    }

    protected override void Dispose(bool disposing)
    {
        if (_isDisposed) return;

        // The flag is set before calling the base, so a repeated call returns at once; the base
        // also guards with its own flag.
        _isDisposed = true;
        base.Dispose(disposing);
    }
}
