/*
 * Presents a HID device as a joystick through its driver. Construction takes element counts from
 * the driver and builds one axis item per driver axis and one hat item per driver hat. It
 * registers the axes with a RawAxisCollector, which is exposed as Mapping, then finishes it. Each
 * input report passes through UpdateValue: the driver parses it, then button, axis and hat values
 * are copied from the driver's elements into local state. Update switches the per-loop button
 * state and updates gyroscopes, and UpdateFinished clears the per-frame button flags.
 */
using Rewired;
using System;
using Rewired.Windows.RawInput;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Controller;

internal class HidJoystick2 : HidControllerBase, System.IDisposable, IControllerSource, IJoystickDevice {
    private int joystickId;
    private Level sourceType;
    private nint sourceHandle;
    private ButtonLoopSet buttons;
    private ScaledAxisItem[] axisItems;
    private HatSwitchItem[] hatItems;
    private int[] hatValues;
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
    private RawAxisCollector axisCollector;
    private bool disposed;
    public int InstanceId {
        get {
            return joystickId;
        }
    }
    public Level SourceType {
        get {
            return sourceType;
        }
    }
    public nint NativeHandle {
        get {
            return sourceHandle;
        }
    }
    public bool[] ButtonStates {
        get {
            // Returns the live array of the current button set, not a copy.
            return buttons.Current.effectiveValue;
        }
    }
    public int[] HatValues {
        get {
            // An entry stays -1 until a report gives that hat a value, and for a hat with no item.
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
    public bool IsConnected {
        get {
            // True when the driver reported any button, axis or hat, whatever the device's
            // connection state; IsAttached asks the device instead.
            return buttonCount > 0 || axisCount > 0 || hatCount > 0;
        }
    }
    /// <summary>
    /// Reports whether the driver has any vibration motors, and VibrationMotorCount returns that motor count;
    /// both are 0 or false without a driver.
    /// </summary>
    public bool IsActive {
        get {
            if (HidDriver == null) {
                return false;
            }
            return HidDriver.VibrationMotorCount > 0;
        }
    }
    public int VibrationMotorCount {
        get {
            if (HidDriver == null) {
                return 0;
            }
            return HidDriver.VibrationMotorCount;
        }
    }
    public InputSource Source {
        get {
            return (InputSource)49;
        }
    }
    public HidOutputReportHandler OutputReportHandler {
        get {
            return outputReportHandler;
        }
    }
    public ControllerMapping Mapping {
        get {
            return axisCollector;
        }
    }
    /// <summary>
    /// Only extension creation checks for a null driver. InitializeElements reads counts from
    /// HidDriver, so construction needs a non-null driver.
    /// </summary>
    public HidJoystick2(int joystickId, Level joystickSourceType, nint joystickSourceHandle, Device hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
        HidDriver = driver;
        outputReportHandler = hidOutputReportHandler;
        if (HidDriver != null) {
            ExtensionHandle = HidDriver.CreateControllerExtension();
        }
        this.joystickId = joystickId;
        sourceType = joystickSourceType;
        sourceHandle = joystickSourceHandle;
        axisCollector = new RawAxisCollector();
        InitializeElements();
        // Runs only after InitializeElements has added every axis to the collector.
        axisCollector.Finish();
    }
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Button state is kept per update loop, so the set is switched to this loop on each
        // Update.
        buttons.SetUpdateLoop(updateLoop);
        for (int i = 0; i < gyroscopeCount; i++) {
            gyroscopes[i].Update(updateLoop);
        }
    }
    public override void UpdateFinished() {
        // Clears the was-true-this-frame flags of the current button set only.
        buttons.Current.ClearWasTrueThisFrame();
    }
    public void UpdateValue(nint data, int length, int reserved1, int reserved2, double timestamp) {
        // A zero or negative length is ignored. The two reserved arguments are not used.
        if (length <= 0) {
            return;
        }
        // Parsing must come first so the driver's element raw values are fresh before the three
        // copy steps read them.
        HidDriver.ParseInputReport(data, length, timestamp);
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }
    /// <summary>
    /// Nothing is acquired or released; input reaches this class only through UpdateValue.
    /// </summary>
    public override void Acquire() {
    }
    public override void Unacquire() {
    }
    public override bool IsAttached() {
        return Device.IsConnected;
    }
    /// <summary>
    /// InstanceId and NativeHandle reflect these reassignments at once.
    /// </summary>
    public void SetJoystickId(int id) {
        joystickId = id;
    }
    public void SetJoystickSourceHandle(nint handle) {
        sourceHandle = handle;
    }
    private void InitializeElements() {
        buttonCount = HidDriver.ButtonCount;
        axisCount = HidDriver.AxisCount;
        hatCount = HidDriver.HatCount;
        accelerometerCount = HidDriver.AccelerometerCount;
        gyroscopeCount = HidDriver.GyroscopeCount;
        touchpadCount = HidDriver.TouchpadCount;
        // Button state starts on the configured update loop and holds buttonCount entries.
        buttons = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
        axisItems = new ScaledAxisItem[axisCount];
        hatItems = new HatSwitchItem[hatCount];
        hatValues = new int[hatCount];
        // Hats read -1 before the first report arrives.
        ArrayTools.Fill(hatValues, -1);
        // These arrays are the driver's own, so sensor data is whatever the driver last parsed,
        // and Update ticks the same gyroscope objects.
        accelerometers = HidDriver.accelerometers;
        gyroscopes = HidDriver.gyroscopes;
        touchpads = HidDriver.touchpads;
        for (int i = 0; i < axisCount; i++) {
            // A null driver axis leaves a null item here, which UpdateAxes skips.
            axisItems[i] = CreateAxisItem(HidDriver.axes[i]);
            axisCollector.AddAxis(axisItems[i]);
        }
        for (int i = 0; i < hatCount; i++) {
            // A null driver hat leaves a null item, which UpdateHats skips, so its hatValues entry
            // stays -1.
            hatItems[i] = CreateHatItem(HidDriver.hats[i]);
        }
    }
    private void UpdateButtons() {
        if (buttonCount == 0) {
            return;
        }
        // Indexes 0 to buttonCount-1 of the driver's array, passing each raw value with its
        // timestamp.
        HIDButton[] driverButtons = HidDriver.buttons;
        for (int i = 0; i < buttonCount; i++) {
            buttons.SetValue(i, driverButtons[i].rawValue, driverButtons[i].timestamp);
        }
    }
    private void UpdateHats() {
        if (hatCount == 0) {
            return;
        }
        for (int i = 0; i < hatCount; i++) {
            if (hatItems[i] == null) {
                continue;
            }
            // Setting RawValue updates Value, which is then copied into hatValues for HatValues.
            hatItems[i].rawValue = (uint)HidDriver.hats[i].rawValue;
            hatValues[i] = hatItems[i].Value;
        }
    }
    private void UpdateAxes() {
        if (axisCount == 0) {
            return;
        }
        for (int i = 0; i < axisCount; i++) {
            if (axisItems[i] == null) {
                continue;
            }
            // Each raw value is passed as uint. The item already holds the axis's report id, data
            // index, bit size, logical and physical ranges and units from CreateAxisItem.
            axisItems[i].rawValue = (uint)HidDriver.axes[i].rawValue;
        }
    }
    private ScaledAxisItem CreateAxisItem(HIDAxis axis) {
        if (axis == null) {
            return null;
        }
        // Copies the HID field description into the item. The final flag comes from
        // CharacterClassifier.MatchesSecondary applied to the usage page and usage.
        return new ScaledAxisItem(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, CharacterClassifier.MatchesSecondary(axis.hidInfo.usagePage, axis.hidInfo.usage));
    }
    private HatSwitchItem CreateHatItem(HIDHat hat) {
        if (hat == null) {
            return null;
        }
        return new HatSwitchItem(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
    }
    /// <summary>
    /// This class keeps its own flag apart from the base one. It is set before base disposal, so a
    /// repeated call returns early here while the base guard still applies below.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposed) {
            return;
        }
        disposed = true;
        base.Dispose(disposing);
    }
}
