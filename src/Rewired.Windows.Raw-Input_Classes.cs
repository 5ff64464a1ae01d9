/*
 * Wraps raw-input HID devices as joystick input devices. HidControllerBase reads a device's
 * identity once at construction and works out its kind from the top-level usage. It caches the
 * product and display names on first read, and it owns the driver and device objects it disposes.
 * HidJoystick sizes its button, axis and hat state from a driver's counts. For each input report,
 * UpdateValue has the driver parse the report and then copies the driver's raw values into that
 * state. Update advances per-loop state, and UpdateFinished clears per-frame button flags.
 * DeviceStructBuffer sizes a native buffer for a fixed number of equal-sized structs.
 */
using System;

using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils.Classes.Data;

using Rewired.Windows.RawInput;

// Internal device data buffers

internal class DeviceStructBuffer : NativeBuffer {
    /// <summary>
    /// Holds a device count, not a byte size. For example, structSize 32 and maxDevices 4 give a
    /// 128-byte base buffer with MaxDevices 4 and StructSize 32.
    /// </summary>
    private readonly int bufferSize;
    private readonly int bufferItemSize;

    public int MaxDevices { get { return bufferSize; } }
    public int StructSize { get { return bufferItemSize; } }

    public DeviceStructBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
        this.bufferItemSize = structSize;
        this.bufferSize = maxDevices;
    }
}

/// <summary>
/// Shared base for raw-input HID controllers. Identity fields are fixed at construction, and
/// derived classes supply the acquire, unacquire and end-of-frame behavior.
/// </summary>
internal abstract class HidControllerBase : IDisposable, IInputDevice {

    #region Fields

    /// <summary>
    /// Not readonly, unlike the identity fields, and released by Dispose when disposing is true.
    /// </summary>
    protected RawHidDevice hidDevice;
    protected readonly int vendorId;
    protected readonly int productId;
    protected readonly Guid productGuid;
    protected readonly Guid hashGuid;
    protected readonly DeviceType deviceKind;
    protected readonly string serialNumber;

    protected HIDDeviceDriver hidDriver;
    protected Controller.Extension controllerExtension;

    private bool _isDisposed;

    #endregion

    #region Abstract Methods

    public abstract void UpdateFinished();

    public abstract void Acquire();

    public abstract void Unacquire();
    #endregion

    #region Properties

    public RawHidDevice HidDevice {
        get {
            return hidDevice;
        }
    }

    public string ProductName {
        get {
            // Only a non-empty name counts as cached, so the device is read on the first call
            // only, because any empty result is replaced by "Unknown" below.
            if(!string.IsNullOrEmpty(_deviceName)) return _deviceName;

            _deviceName = hidDevice.ReadProductName();
            if(string.IsNullOrEmpty(_deviceName)) _deviceName = "Unknown";
            return _deviceName;
        }
    }
    private string _deviceName;

    public int VendorId {
        get {
            return vendorId;
        }
    }

    public int ProductId {
        get {
            return productId;
        }
    }

    public Guid ProductGuid {
        get {
            return productGuid;
        }
    }

    public Guid HashGuid {
        get {
            return hashGuid;
        }
    }

    public DeviceType InputDeviceKind {
        get {
            return deviceKind;
        }
    }

    public bool IsPresent {
        get {
            return hidDevice.IsPresent;
        }
    }

    public string DevicePath {
        get {
            return hidDevice.DevicePath;
        }
    }

    public string DisplayName {
        get {
            // Uses a separate flag instead of a null check, so the formatter runs once even if it
            // returns null.
            if(_hasDisplayName) return _displayName;
            _displayName = ConfigFormatter.FormatDisplayName(hidDevice, productGuid, ProductName, DevicePath);
            _hasDisplayName = true;
            return _displayName;
        }
    }
    private string _displayName;
    private bool _hasDisplayName;

    public HIDDeviceDriver HidDriver {
        get {
            return hidDriver;
        }
    }

    public Controller.Extension ControllerExtension {
        get {
            return controllerExtension;
        }
    }

    /// <summary>
    /// Becomes false once Dispose has run through this base class.
    /// </summary>
    public virtual bool IsActive {
        get {
            return !this._isDisposed;
        }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Reads the device's capabilities, attributes and serial number immediately, so hidDevice must
    /// not be null here.
    /// </summary>
    public HidControllerBase(RawHidDevice hidDevice) {
        this.hidDevice = hidDevice;
        this.deviceKind = GetDeviceType((ushort)hidDevice.capabilities.usagePage, (ushort)hidDevice.capabilities.usage);
        this.vendorId = hidDevice.attributes.VendorId;
        this.productId = hidDevice.attributes.ProductId;
        this.serialNumber = hidDevice.ReadSerialNumber();
        // productGuid depends only on vendor and product id, so every unit of the same model gets
        // the same value.
        this.productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(vendorId, productId);
        // hashGuid depends only on the device's input-provider unique identifier, not on vendor or
        // product id.
        this.hashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.hidDevice.inputProviderUniqueIdentifier);
    }
    #endregion

    #region Main Methods

    /// <summary>
    /// With no driver this does nothing, and derived classes add their own per-loop work after this
    /// call.
    /// </summary>
    public virtual void Update(UpdateLoopType updateLoop) {
        if(hidDriver != null) hidDriver.Update(updateLoop);
    }

    #endregion

    #region Misc Methods

    /// <summary>
    /// Only usage page 0x01 (Generic Desktop) is classified. For example, page 0x01 with usage 0x05
    /// gives Gamepad, while page 0x0C with any usage, or page 0x01 with usage 0x03, gives Unknown.
    /// </summary>
    private static DeviceType GetDeviceType(ushort usagePage, ushort usage) {
        if(usagePage != 0x01) return DeviceType.Unknown;
        switch(usage) {
            case 0x04: // Joystick
                return DeviceType.Joystick;
            case 0x05: // Gamepad
                return DeviceType.Gamepad;
            case 0x08: // Multi-axis controller
                return DeviceType.MultiAxisController;
            case 0x06: // Keyboard
                return DeviceType.Keyboard;
            case 0x02: // Mouse
                return DeviceType.Mouse;
        }
        return DeviceType.Unknown;
    }
    #endregion

    #region Dispose

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path passes false, so the driver and device are not touched from the finalizer
    /// thread.
    /// </summary>
    ~HidControllerBase() {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing) {
        // Makes repeated Dispose calls harmless.
        if(_isDisposed) return; // already disposed
        if(disposing) {
            // Dispose managed resources
            if(hidDriver != null) hidDriver.Dispose();
            if(hidDevice != null) hidDevice.Dispose();
        }

        // Set on both paths, so a finalizer running after an explicit Dispose returns at the
        // guard.
        _isDisposed = true;
    }
    #endregion
}

/// <summary>
/// Joystick backed by a HID driver. The driver parses reports, and this class mirrors the driver's
/// button, axis and hat values into its own state.
/// </summary>
internal class HidJoystick : HidControllerBase, IDisposable, IInputDevice, Joystick {

    private int joystickId;
    private JoystickSourceType sourceType;
    private IntPtr source;

    private ButtonLoopSet buttons;
    private HidAxis[] axes;
    private HidHatSwitch[] hats;
    /// <summary>
    /// Hat angles, one per hat, set to -1 until the first report updates them.
    /// </summary>
    private int[] values;

    // Multi-element sources
    private Rewired.HID.HIDAccelerometer[] accelerometers;
    private Rewired.HID.HIDGyroscope[] gyroscopes;
    private Rewired.HID.HIDTouchpad[] touchpads;

    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private int accelerometerCount;
    private int gyroscopeCount;
    private int touchpadCount;

    private HidOutputReportHandler outputReportHandler;

    /// <summary>
    /// Collects each axis during construction and is finalized once all axes are added.
    /// </summary>
    private AxisRegistry idTable;
    /// <summary>
    /// Separate from the base class's private flag, so this class can guard its own override.
    /// </summary>
    private bool _isDisposed;

    public int JoystickId {
        get {
            return joystickId;
        }
    }

    public JoystickSourceType SourceType {
        get {
            return sourceType;
        }
    }

    public IntPtr SourceHandle {
        get {
            return source;
        }
    }

    public bool[] currentButtonValues {
        get {
            return buttons.Current.effectiveValue;
        }
    }

    public int[] HatValues {
        get {
            return values;
        }
    }

    public int ButtonCount {
        get {
            return buttonCount;
        }
    }

    public int AxisCount {
        get {
            return axisCount;
        }
    }

    public int HatCount {
        get {
            return hatCount;
        }
    }

    public bool HasInput {
        get {
            return buttonCount > 0 || axisCount > 0 || hatCount > 0;
        }
    }

    public bool HasVibration {
        get {
            if(hidDriver == null) return false;
            return hidDriver.VibrationMotorCount > 0;
        }
    }

    public int VibrationMotorCount {
        get {
            if(hidDriver == null) return 0;
            return hidDriver.VibrationMotorCount;
        }
    }

    public InputSource InputKind {
        get {
            return InputSource.JoystickHID;
        }
    }

    public AxisBuilder Layout {
        get {
            return idTable;
        }
    }

    public HidJoystick(
        int joystickId,
        JoystickSourceType joystickSourceType,
        IntPtr joystickSourceHandle,
        RawHidDevice hidDevice,
        HIDDeviceDriver driver,
        HidOutputReportHandler hidOutputReportHandler
    ) : base(hidDevice) {
        // The driver must be assigned before CreateButtonsAndAxes, which reads every count and
        // element array from it.
        this.hidDriver = driver;
        this.outputReportHandler = hidOutputReportHandler;
        if(this.hidDriver != null) this.controllerExtension = this.hidDriver.CreateControllerExtension();
        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;
        this.source = joystickSourceHandle;
        idTable = new AxisRegistry();
        CreateButtonsAndAxes();
        // Called only after CreateButtonsAndAxes has added all axes.
        idTable.Finish();
    }

    /// <summary>
    /// Copies the driver's element counts and allocates local state sized to match. Button, axis
    /// and hat indexes later line up with the driver's arrays.
    /// </summary>
    private void CreateButtonsAndAxes() {
        // Create buttons and axes

        this.buttonCount = this.hidDriver.ButtonCount;
        this.axisCount = this.hidDriver.AxisCount;
        this.hatCount = this.hidDriver.HatCount;
        this.accelerometerCount = this.hidDriver.AccelerometerCount;
        this.gyroscopeCount = this.hidDriver.GyroscopeCount;
        this.touchpadCount = this.hidDriver.TouchpadCount;
        // Buttons start on the configured update loop, and Update switches the loop per call.
        this.buttons = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
        this.axes = new HidAxis[axisCount];
        this.hats = new HidHatSwitch[hatCount];
        this.values = new int[hatCount];
        Rewired.Utils.ArrayTools.Fill(values, -1);

        // These arrays are assigned by reference, so gyroscope updates here act on the driver's
        // own objects.
        this.accelerometers = hidDriver.accelerometers;
        this.gyroscopes = hidDriver.gyroscopes;
        this.touchpads = hidDriver.touchpads;

        // Create element identifiers
        for(int i = 0; i < axisCount; i++) {
            // A null driver axis gives a null HidAxis here.
            axes[i] = GetRawAxis(hidDriver.axes[i]);
            idTable.AddAxis(axes[i]);
        }

        for(int i = 0; i < hatCount; i++) {
            hats[i] = GetRawHat(hidDriver.hats[i]);
        }
    }

    /// <summary>
    /// Runs the driver's update first, then moves button state to the current loop and updates each
    /// gyroscope for that loop.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        this.buttons.SetUpdateLoop(updateLoop);
        for(int i = 0; i < gyroscopeCount; i++) {
            gyroscopes[i].Update(updateLoop);
        }
    }

    public override void UpdateFinished() {
        // Runs at the end of a frame, so wasTrueThisFrame flags last for one frame only.
        buttons.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(IntPtr hDevice, int rawDataSize, int hidRawDataOffset, int numRawData, double timestamp) {
        // Empty or negative report sizes are dropped before the driver sees them.
        if(rawDataSize <= 0) return;
        // Parsing comes first so the copies below read values from this report and not the
        // previous one.
        hidDriver.ParseInputReport(hDevice, rawDataSize, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public void SetJoystickId(int id) {
        joystickId = id;
    }

    private void UpdateButtons() {
        if(buttonCount == 0) return;

        Rewired.HID.HIDButton[] _buttons = hidDriver.buttons;
        for(int i = 0; i < buttonCount; i++) {
            // Each button keeps the driver's timestamp, not the report timestamp passed to
            // UpdateValue.
            buttons.SetValue(i, _buttons[i].rawValue, _buttons[i].timestamp);
        }
    }

    private void UpdateHats() {
        if(hatCount == 0) return;
        // Raw values are written first and angles read afterwards. values has hatCount entries, so
        // both loops cover the same hats.
        for(int i = 0; i < hatCount; i++) {
            hats[i].RawValue = (uint)hidDriver.hats[i].rawValue;
        }
        for(int i = 0; i < values.Length; i++) {
            values[i] = hats[i].Angle;
        }
    }

    private void UpdateAxes() {
        if(axisCount == 0) return;
        for(int i = 0; i < axisCount; i++) {
            // The driver's raw value is cast to uint and handed to the HidAxis.
            axes[i].RawValue = (uint)hidDriver.axes[i].rawValue;
        }
    }

    /// <summary>
    /// Builds a HidAxis from the driver axis's report id and HID descriptor fields. It passes 0 as
    /// the next-to-last argument and takes the axis type from the usage page and usage.
    /// </summary>
    private HidAxis GetRawAxis(Rewired.HID.HIDAxis axis) {
        if(axis == null) return null;
        return new HidAxis(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize,
            axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp,
            0, HidUsageHelper.GetHidElementAxisType(axis.hidInfo.usagePage, axis.hidInfo.usage));
    }

    /// <summary>
    /// Builds a HidHatSwitch in the same way from the hat's descriptor fields, also passing 0 last.
    /// </summary>
    private HidHatSwitch GetRawHat(Rewired.HID.HIDHat hat) {
        if(hat == null) return null;
        return new HidHatSwitch(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize,
            hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
    }

    // Dispose

    protected override void Dispose(bool disposing) {
        if(_isDisposed) return; // already disposed
        // Set before calling the base, so a second call returns here; the base keeps its own guard
        // as well.
        _isDisposed = true;
        base.Dispose(disposing);
    }
}
