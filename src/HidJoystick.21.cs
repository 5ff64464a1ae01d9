/// <summary>
/// Adapts a HID device driver into a joystick that exposes buttons, axes and hats, and holds motion
/// sensors and touchpads. The constructor reads element counts and descriptors from the driver and
/// builds the matching arrays, registering each axis with an input buffer. Each call to UpdateValue
/// has the driver parse one input report, then copies the driver's raw values into the button loop
/// set, the axis elements and the hat items. Update chooses which update loop's button state is
/// current and steps the gyroscopes, and UpdateFinished clears that loop's per-frame button flags.
/// </summary>
internal class HidJoystick : JoystickBase, System.IDisposable, IJoystickSource, IInputPollable {
    private int joystickId;
    private JoystickSourceType sourceType;
    private nint sourceHandle = 0;
    private Rewired.ButtonLoopSet buttonLoopSet;
    private AxisElement[] axes;
    private HatSwitchItem[] hats;
    private int[] hatValues;
    private Rewired.HID.HIDAccelerometer[] accelerometers;
    private Rewired.HID.HIDGyroscope[] gyroscopes;
    private Rewired.HID.HIDTouchpad[] touchpads;
    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private int accelerometerCount;
    private int gyroscopeCount;
    private int touchpadCount;
    private Rewired.HID.HidOutputReportHandler outputReportHandler;
    private HidInputBuffer inputBuffer;
    private bool disposed;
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
    public nint SourceHandle {
        get {
            return sourceHandle;
        }
    }
    public bool[] ButtonValues {
        get {
            // Returns the effective values of whichever loop set the last Update call selected, so
            // the same property can yield different arrays between update loops.
            return buttonLoopSet.Current.effectiveValue;
        }
    }
    public int[] HatValues {
        get {
            return hatValues;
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
    public bool HasInputElements {
        get {
            // Accelerometers, gyroscopes and touchpads are not counted, so a device with only
            // motion sensors or touchpads reports false here.
            return buttonCount > 0 || axisCount > 0 || hatCount > 0;
        }
    }
    public bool HasVibrationMotor {
        get {
            if (hidDriver == null) {
                return false;
            }
            return hidDriver.VibrationMotorCount > 0;
        }
    }
    public int VibrationMotorCount {
        get {
            if (hidDriver == null) {
                return 0;
            }
            return hidDriver.VibrationMotorCount;
        }
    }
    public Rewired.InputSource SourceKind {
        get {
            return Rewired.InputSource.HID;
        }
    }
    public Rewired.HID.HidOutputReportHandler OutputReportHandler {
        get {
            return outputReportHandler;
        }
    }
    public AxisSink InputBuffer {
        get {
            return inputBuffer;
        }
    }
    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, nint joystickSourceHandle, HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
        hidDriver = driver;
        outputReportHandler = hidOutputReportHandler;
        if (hidDriver != null) {
            controllerExtension = hidDriver.CreateControllerExtension();
        }
        this.joystickId = joystickId;
        sourceType = joystickSourceType;
        sourceHandle = joystickSourceHandle;
        // The buffer must exist before InitializeElements, which adds every axis to it, and Finish
        // runs only after all axes have been added.
        inputBuffer = new HidInputBuffer();
        InitializeElements();
        inputBuffer.Finish();
    }
    public override void Update(Rewired.UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Button writes from UpdateValue and reads from ButtonValues go to the set chosen here
        // until the next call.
        buttonLoopSet.SetUpdateLoop(updateLoop);
        // Only gyroscopes are stepped per update loop here; accelerometers and touchpads are not.
        for (int i = 0; i < gyroscopeCount; i++) {
            gyroscopes[i].Update(updateLoop);
        }
    }
    public override void UpdateFinished() {
        buttonLoopSet.Current.ClearWasTrueThisFrame();
    }
    /// <summary>
    /// The two unused integer parameters are ignored. A zero or negative length returns at once, so
    /// every element keeps its value from the previous report.
    /// </summary>
    public void UpdateValue(nint reportPointer, int reportLength, int unused1, int unused2, float timestamp) {
        if (reportLength <= 0) {
            return;
        }
        // Parsing fills the driver's element arrays, which the three following methods then copy,
        // so it must run first.
        hidDriver.ParseInputReport(reportPointer, reportLength, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }
    public override void Acquire() {
    }
    public override void Unacquire() {
    }
    public override bool IsAttached() {
        return hidDevice.IsConnected;
    }
    public void SetJoystickId(int id) {
        joystickId = id;
    }
    public void SetJoystickSourceHandle(nint handle) {
        sourceHandle = handle;
    }
    private void InitializeElements() {
        buttonCount = hidDriver.ButtonCount;
        axisCount = hidDriver.AxisCount;
        hatCount = hidDriver.HatCount;
        accelerometerCount = hidDriver.AccelerometerCount;
        gyroscopeCount = hidDriver.GyroscopeCount;
        touchpadCount = hidDriver.TouchpadCount;
        // The set starts on the update loop from the user configuration and holds one value per
        // button.
        buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, buttonCount);
        axes = new AxisElement[axisCount];
        hats = new HatSwitchItem[hatCount];
        hatValues = new int[hatCount];
        // Every hat reads -1 until a report has been parsed for it.
        Rewired.Utils.ArrayTools.Fill<int>(hatValues, -1);
        // These assignments copy array references, so this joystick and the driver share the same
        // sensor and touchpad objects.
        accelerometers = hidDriver.accelerometers;
        gyroscopes = hidDriver.gyroscopes;
        touchpads = hidDriver.touchpads;
        for (int i = 0; i < axisCount; i++) {
            // A null driver axis produces a null entry here, and UpdateAxes skips that entry.
            axes[i] = CreateAxisElement(hidDriver.axes[i]);
            inputBuffer.AddAxis(axes[i]);
        }
        for (int i = 0; i < hatCount; i++) {
            hats[i] = CreateHatSwitchItem(hidDriver.hats[i]);
        }
    }
    private void UpdateButtons() {
        if (buttonCount == 0) {
            return;
        }
        Rewired.HID.HIDButton[] array = hidDriver.buttons;
        for (int i = 0; i < buttonCount; i++) {
            // Button i in the loop set always mirrors driver button i, together with that button's
            // own timestamp.
            buttonLoopSet.SetValue(i, array[i].rawValue, array[i].timestamp);
        }
    }
    private void UpdateHats() {
        if (hatCount == 0) {
            return;
        }
        for (int i = 0; i < hatCount; i++) {
            if (hats[i] == null) {
                continue;
            }
            // RawValue is assigned before Degrees is read, so hatValues holds the angle for the
            // report that was just parsed.
            hats[i].RawValue = (uint)hidDriver.hats[i].rawValue;
            hatValues[i] = hats[i].Degrees;
        }
    }
    private void UpdateAxes() {
        if (axisCount == 0) {
            return;
        }
        for (int i = 0; i < axisCount; i++) {
            if (axes[i] == null) {
                continue;
            }
            // The driver's raw value is cast to uint before it is stored on the element; a null
            // entry keeps no value.
            axes[i].RawValue = (uint)hidDriver.axes[i].rawValue;
        }
    }
    private AxisElement CreateAxisElement(Rewired.HID.HIDAxis axis) {
        if (axis == null) {
            return null;
        }
        var info = axis.hidInfo;
        // Builds the element from the axis's report id and descriptor fields, and passes the usage
        // resolved from its usage page and usage.
        return new AxisElement(axis.reportId, info.usagePage, info.usage, info.dataIndex, info.bitSize, info.logicalMin, info.logicalMax, info.physicalMin, info.physicalMax, info.units, info.unitsExp, 0, HidUsageHelper.ResolveUsage(info.usagePage, info.usage));
    }
    private HatSwitchItem CreateHatSwitchItem(Rewired.HID.HIDHat hat) {
        if (hat == null) {
            return null;
        }
        var info = hat.hidInfo;
        // Uses the same descriptor fields as CreateAxisElement but passes no resolved usage.
        return new HatSwitchItem(hat.reportId, info.usagePage, info.usage, info.dataIndex, info.bitSize, info.logicalMin, info.logicalMax, info.physicalMin, info.physicalMax, info.units, info.unitsExp, 0);
    }
    protected override void Dispose(bool disposing) {
        // The flag turns every call after the first into a no-op, so the base class is disposed
        // only once.
        if (disposed) {
            return;
        }
        disposed = true;
        base.Dispose(disposing);
    }
}
