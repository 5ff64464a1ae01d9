/*
 * Turns raw HID input reports into joystick state by way of a HID device driver. The constructor
 * stores the driver, builds per-element arrays from the driver's counts, and registers each axis
 * with a RawAxisCollector before calling Finish on it. For each report, UpdateValue has the driver
 * parse the bytes, then copies button, axis and hat raw values out of the driver's element arrays.
 * Update and UpdateFinished bracket each frame: they pick the button set for the update loop and
 * clear its per-frame flags. HidAxisElement turns each axis's unsigned raw bits into a signed
 * output from -65535 to 65535, repairing unusable logical ranges from the field's bit size.
 */
using System;

using Rewired;
using Rewired.Internal;
using Rewired.Utils.Classes.Utility;

using UnityEngine;
using Rewired.HID;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;

/// <summary>
/// Holds copies of the driver's button, axis and hat values, and shares the driver's own
/// accelerometer, gyroscope and touchpad arrays.
/// </summary>
internal class HidJoystick : HidJoystickBase, IDisposable, HidJoystick3, IHidJoystick {

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;
    private ButtonLoopSet _buttons;
    private HidAxisElement[] _axes;
    private HatSwitch[] _hats;
    private int[] _hatValuesInt;
    private HIDAccelerometer[] _accelerometers;
    private HIDGyroscope[] _gyros;
    private HIDTouchpad[] _touchpads;

    private int _buttonCount = 0;
    private int _axisCount = 0;
    private int _hatCount = 0;
    private int _accelCount = 0;
    private int _gyroCount = 0;
    private int _touchpadCount = 0;

    private HidOutputReportHandler _hidOutputReportHandler;
    private RawAxisCollector _controllerCreationLogger;

    private bool _isDisposed;

    public int JoystickId {
        get { return _joystickId; }
    }

    public JoystickSourceType JoystickSourceType {
        get { return _joystickSourceType; }
    }

    public IntPtr JoystickSourceHandle {
        get { return _joystickSourceHandle; }
    }

    public bool[] ButtonStates {
        get { return _buttons.Current.effectiveValue; }
    }

    public int[] HatValues {
        // Each entry is -1 from construction until the first report is copied in, and then holds
        // that hat's HatAngle.
        get { return _hatValuesInt; }
    }

    public int ButtonCount {
        get { return _buttonCount; }
    }

    public int AxisCount {
        get { return _axisCount; }
    }

    public int HatCount {
        get { return _hatCount; }
    }

    public bool HasControls {
        // Only buttons, axes and hats count here, so a device with only motion sensors or
        // touchpads reports no controls.
        get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; }
    }

    public bool HasVibrationMotor {
        // Guards against a null driver, which the constructor accepts for the controller
        // extension.
        get { return _driver != null && _driver.VibrationMotorCount > 0; }
    }

    public int VibrationMotorCount {
        get { return _driver != null ? _driver.VibrationMotorCount : 0; }
    }

    public InputSource InputSourceType {
        get { return InputSource.HID; }
    }

    public HidOutputReportHandler OutputReportHandler {
        get { return _hidOutputReportHandler; }
    }

    public AxisCollectorBase ElementBuilder {
        get { return _controllerCreationLogger; }
    }

    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, ControllerMapping hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {

        // The driver is assigned before InitializeComponents, because that method reads every
        // count and element array from it.
        this._driver = driver;
        this._hidOutputReportHandler = hidOutputReportHandler;

        if (this._driver != null) {
            this._controllerExtension = this._driver.CreateControllerExtension();
        }
        
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;
        _controllerCreationLogger = new RawAxisCollector();
        InitializeComponents();
        // Finish runs only after InitializeComponents has added every axis to the collector.
        _controllerCreationLogger.Finish();
    }

    public override void Update(UpdateLoopType updateLoop) {
        // The base update runs first, then the button set is switched to this loop before the
        // gyroscopes update.
        base.Update(updateLoop);

        _buttons.SetUpdateLoop(updateLoop);

        for (int i = 0; i < _gyroCount; i++) {
            _gyros[i].Update(updateLoop);
        }
    }

    public override void UpdateFinished() {
        // Resets the was-true-this-frame flags of the current button set once the frame's reads
        // are done.
        _buttons.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr adjustedData, int byteSize, int reportIndex, int timestamp, float deltaTime) {
        // An empty or negative-size report is ignored, so the previous values stay in place.
        if (byteSize <= 0) return;
        // The driver parses first, and the three copy steps below then read the values it has just
        // written.
        _driver.ParseInputReport(adjustedData, byteSize, deltaTime);
        UpdateButtonValueBool();
        UpdateAxisValue();
        UpdateHatValue();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        return HidConnectionState.IsConnected;
    }

    public void SetJoystickId(int value) {
        _joystickId = value;
    }

    public void SetJoystickSourceHandle(IntPtr value) {
        _joystickSourceHandle = value;
    }

    private void InitializeComponents() {
        // Initialize Value Arrays
        _buttonCount = _driver.ButtonCount;
        // The button set starts on the update loop from the configured user data, and Update
        // switches it later.
        _buttons = new ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
        _axisCount = _driver.AxisCount;
        _axes = new HidAxisElement[_axisCount];
        _hatCount = _driver.HatCount;
        _hats = new HatSwitch[_hatCount];
        _hatValuesInt = new int[_hatCount];
        Rewired.Utils.ArrayTools.Fill<int>(_hatValuesInt, -1);
        _accelCount = _driver.AccelerometerCount;
        _gyroCount = _driver.GyroscopeCount;
        // These fields hold the driver's own array references, so the driver's parsing is visible
        // here without any copying.
        _accelerometers = _driver.accelerometers;
        _gyros = _driver.gyroscopes;
        _touchpads = _driver.touchpads;
        _touchpadCount = _driver.TouchpadCount;

        // Populate arrays

        for (int i = 0; i < _axisCount; i++) {
            // Create the axis arrays
            _axes[i] = CreateAxisElement(_driver.axes[i]);
            // Each axis is added to the collector in driver order, so collector order matches axis
            // index.
            _controllerCreationLogger.AddAxis(_axes[i]);
        }

        for (int i = 0; i < _hatCount; i++) {
            // Create the hat array
            _hats[i] = CreateHatSwitch(_driver.hats[i]);
        }
    }

    private void UpdateButtonValueBool() {
        if (_buttonCount == 0) return;
        HIDButton[] buttons = _driver.buttons;
        for (int i = 0; i < _buttonCount; i++) {
            // Each button takes both the driver's raw state and its timestamp.
            _buttons.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
        }
    }

    private void UpdateAxisValue() {
        if (_axisCount == 0) return;
        for (int i = 0; i < _axisCount; i++) {
            // The driver's value is stored as uint bits, and HidAxisElement.Value sign-extends it
            // again where the axis is signed.
            _axes[i].RawValue = (uint)_driver.axes[i].rawValue;
        }
    }

    private void UpdateHatValue() {
        if (_hatCount == 0) return;
        for (int i = 0; i < _hatCount; i++) {
            _hats[i].RawValue = (uint)_driver.hats[i].rawValue;
            // HatAngle is read right after RawValue is set, so it reflects this report.
            _hatValuesInt[i] = _hats[i].HatAngle;
        }
    }

    /// <summary>
    /// Copies the driver axis's HID report layout, sets the report index to 0, and asks
    /// HidUsageMapper whether the usage should act as a one-sided axis button.
    /// </summary>
    private HidAxisElement CreateAxisElement(HIDAxis el) {
        if (el == null) return null;
        return new HidAxisElement(
            el.reportId,
            el.hidInfo.usagePage,
            el.hidInfo.usage,
            el.hidInfo.dataIndex,
            el.hidInfo.bitSize,
            el.hidInfo.logicalMin,
            el.hidInfo.logicalMax,
            el.hidInfo.physicalMin,
            el.hidInfo.physicalMax,
            el.hidInfo.units,
            el.hidInfo.unitsExp,
            0,
            HidUsageMapper.IsAxisButton(el.hidInfo.usagePage, el.hidInfo.usage)
        );
    }

    private HatSwitch CreateHatSwitch(HIDHat el) {
        if (el == null) return null;
        return new HatSwitch(
            el.reportId,
            el.hidInfo.usagePage,
            el.hidInfo.usage,
            el.hidInfo.dataIndex,
            el.hidInfo.bitSize,
            el.hidInfo.logicalMin,
            el.hidInfo.logicalMax,
            el.hidInfo.physicalMin,
            el.hidInfo.physicalMax,
            el.hidInfo.units,
            el.hidInfo.unitsExp,
            0
        );
    }

    protected override void Dispose(bool disposing) {
        // The flag makes repeated Dispose calls reach the base class only once.
        if (_isDisposed) return;
        _isDisposed = true;
        base.Dispose(disposing);
    }
}

/// <summary>
/// Locates one control inside a report by report id, data index and bit size, and identifies it by
/// usage page and usage.
/// </summary>
internal abstract class HidElement {

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public abstract void Clear();

    public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}

/// <summary>
/// Holds a normalized logical range and center for one axis, and converts RawValue to output on
/// each read of Value.
/// </summary>
internal class HidAxisElement : HidElement {
    public readonly bool isSigned;

    private int _signThreshold;
    private int _signOffset;
    private bool _signExtend;

    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int LogicalCenter;
    public readonly int OutputMin;
    public readonly int OutputMax;
    public readonly int zeroValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public uint RawValue;

    public virtual int Value {
        get {
            int value = (int)RawValue;
            // Example, an 8-bit signed axis: raw 255 is above the threshold 127 and gets the
            // offset -256, giving -1. Scaling from -128..127 gives (-1+128)*131070/255-65535 =
            // -257.
            if (isSigned && _signExtend && value > _signThreshold) value += _signOffset;
            // A value at the center returns exactly zeroValue and skips the float scaling, which
            // could otherwise round to a nonzero value.
            if (value == LogicalCenter) return zeroValue;
            return (int)ScaleValue((float)value, (float)LogicalMin, (float)LogicalMax, (float)OutputMin, (float)OutputMax);
        }
    }

    public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
        : base(reportId, usagePage, usage, dataIndex, bitSize) {

        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;

        // The axis counts as signed if either logical bound is negative.
        isSigned = logicalMin < 0 || logicalMax < 0;

        // Handle artificial defaults
        if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // Zero minimums with negative maximums on both logical and physical ranges are treated
            // as unsigned.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                isSigned = false;
            }
            // Only widths from 2 to 31 bits are derived here, and any other width falls back to
            // the 16-bit defaults below.
            if (bitSize > 1 && bitSize < 32) {
                // For an 8-bit field, i = 256, giving 0..255 with center 128 when unsigned, or
                // -128..127 when signed.
                int i = 1 << bitSize;
                if (isSigned) {
                    LogicalCenter = 0;
                    LogicalMin = (i >> 1) * -1;
                    LogicalMax = (i >> 1) - 1;
                } else {
                    LogicalCenter = i >> 1;
                    LogicalMin = 0;
                    LogicalMax = i - 1;
                }
            } else if (isSigned) {
                LogicalCenter = 0;
                LogicalMin = -32768;
                LogicalMax = 32767;
            } else {
                LogicalCenter = 32768;
                LogicalMin = 0;
                LogicalMax = 65535;
            }
        } else {
            // This is the midpoint of the range. For 0..255 it gives 127.
            LogicalCenter = LogicalMin + (LogicalMax - LogicalMin) / 2;
        }

        zeroValue = 0;
        // Both signed and unsigned axes map to this symmetric output range.
        OutputMin = -65535;
        OutputMax = 65535;

        if (isSigned) {
            InitializeSignExtension();
            // Replaces any center set above: a signed axis rests at the sign-extended value 0.
            LogicalCenter = 0;
        }

        // An axis button rests at 0 and maps from 0 to its logical max onto 0..65535, so it never
        // reports a negative value.
        if (isAxisButton) {
            LogicalMin = 0;
            LogicalCenter = 0;
            OutputMin = 0;
        }

        // Raw starts at the center, so Value returns zeroValue until a report arrives.
        Clear();
    }

    public override void Clear() {
        RawValue = (uint)LogicalCenter;
    }

    private static float ScaleValue(float value, float logicalMin, float logicalMax, float physicalMin, float physicalMax) {
        float result;
        float den = logicalMax - logicalMin;

        // A zero-width logical range returns physicalMin instead of dividing by zero.
        if (MathTools.Approximately(den, 0.0f)) {
            result = physicalMin;
        } else {
            float num = physicalMax - physicalMin;
            result = (value - logicalMin) * num / den + physicalMin;
        }
        return result;
    }

    private static int ScaleValue(int value, int logicalMin, int logicalMax, int physicalMin, int physicalMax) {
        long result;
        int den = logicalMax - logicalMin;

        if (den == 0) {
            result = physicalMin;
        } else {
            int num = physicalMax - physicalMin;
            result = (long)(value - logicalMin) * (long)num / den + physicalMin;
        }
        return (int)result;
    }

    private void InitializeSignExtension() {
        // Widths outside 1..31 leave _signExtend false, so Value uses the raw bits unchanged.
        if (BitSize <= 0 || BitSize >= 32) return;

        int max = 1 << BitSize;
        int halfMax = max >> 1;

        // For 8 bits, max is 256, the threshold is 127 and the offset is -256, so raw values
        // 128..255 become -128..-1.
        _signThreshold = halfMax - 1;
        _signOffset = max * -1;
        _signExtend = true;
    }
}

/// <summary>
/// Returns RawValue unscaled. The zero arguments form an unusable range with bit size 0, so the
/// base sets an unsigned 0..65535 range with center 32768, and Clear makes RawValue 32768 until
/// something is assigned.
/// </summary>
internal class HidInfoAxisElement : HidAxisElement {
    public override int Value {
        get { return (int)RawValue; }
    }

    public HidInfoAxisElement(HIDControllerElement.HIDInfo hidInfo)
        : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) {
    }
}
