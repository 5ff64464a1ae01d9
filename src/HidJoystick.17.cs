/*
 * Wraps a HID device driver as a joystick. Construction copies element counts and sensor arrays
 * from the driver, builds axis and hat elements from the driver's descriptors, and registers each
 * axis with an axis buffer that is finished afterward. For each incoming input report, the driver
 * parses it first, then buttons, axes and hats are copied from the driver's parsed state. Update
 * tells the button set which update loop is running and updates gyroscopes, and UpdateFinished
 * clears per-frame button flags.
 */
using System;
using Rewired;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;

// HID joystick that reads buttons, axes and hats from its device driver.
internal class HidJoystick : HidControllerBase, IDisposable, IJoystickState, IJoystickUpdater {

        private int joystickId;
private InputSourceType joystickSourceType;
private IntPtr joystickSourceHandle;
public int JoystickId {
            get {
                return joystickId;
            }
        }
public InputSourceType JoystickSourceType {
            get {
                return joystickSourceType;
            }
        }
public IntPtr JoystickSourceHandle {
            get {
                return joystickSourceHandle;
            }
        }

// Button state data
ButtonLoopSet buttonLoopSet;

// Buttons states
public bool[] ButtonValues { get { return buttonLoopSet.Current.effectiveValue; } }

// Axis objects
private HidAxisElement[] axes;

// Hat objects
private HidHatElement[] hats;

// Hat states
private int[] hatValues; public int[] HatValues { get { return hatValues; } }

// Sensor arrays and element counts
private Rewired.HID.HIDAccelerometer[] accelerometers;
private Rewired.HID.HIDGyroscope[] gyroscopes;
private Rewired.HID.HIDTouchpad[] touchpads;
private int buttonCount; public int ButtonCount { get { return buttonCount; } }
private int axisCount; public int AxisCount { get { return axisCount; } }
private int hatCount; public int HatCount { get { return hatCount; } }
private int accelerometerCount;
private int gyroscopeCount;
private int touchpadCount;
/// <summary>
/// Sensors and touchpads are not counted here, so a device with only sensors reports no input
/// elements.
/// </summary>
public bool HasInputElements {
            get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; }
        }
/// <summary>
/// Without a driver, the joystick reports no motors, and VibrationMotorCount below returns zero.
/// </summary>
public bool HasVibrationMotors {
            get { return Driver != null ? Driver.VibrationMotorCount > 0 : false; }
        }
public int VibrationMotorCount {
            get { return Driver != null ? Driver.VibrationMotorCount : 0; }
        }
public InputSource InputSource {
            get { return (InputSource)49; }
        }
public HidOutputReportHandler OutputReportHandler {
            get { return outputReportHandler; }
        }
private HidOutputReportHandler outputReportHandler;
public AxisBuilder Descriptor {
            get { return axisBuffer; }
        }
private AxisBuffer axisBuffer;
private bool disposed;

public HidJoystick(
            int joystickId,
            InputSourceType joystickSourceType,
            IntPtr joystickSourceHandle,
            ControllerSpec hidDevice,
            HIDDeviceDriver driver,
            HidOutputReportHandler hidOutputReportHandler
        ) : base(hidDevice) {

            // Assign the driver and create its controller extension, if a driver is supplied.
            this.Driver = driver;
             this.outputReportHandler = hidOutputReportHandler;
             // A controller extension is created only when a driver is supplied.
             if (this.Driver != null) this.DriverExtension = this.Driver.CreateControllerExtension();

            this.joystickId = joystickId;
this.joystickSourceType = joystickSourceType;
this.joystickSourceHandle = joystickSourceHandle;
axisBuffer = new AxisBuffer();

            // Initialize reads counts and element arrays from Driver and adds axes to axisBuffer,
            // so both must be set before this call, and Finish runs only after every axis is
            // added.
            Initialize();

            axisBuffer.Finish();
        }

public override void Update(UpdateLoopType updateLoop) {
            base.Update(updateLoop);
            // The button set is told which loop is running before gyroscopes update for that same
            // loop.
            buttonLoopSet.SetUpdateLoop(updateLoop);
            // Only gyroscopes get a per-loop update here; accelerometers and touchpads are not
            // updated in this method.
            for (int i = 0; i < gyroscopeCount; i++)
            {
                gyroscopes[i].Update(updateLoop);
            }
        }public override void UpdateFinished() {
            // Clears the was-true-this-frame flags of the current button state once the frame's
            // updates are done.
            buttonLoopSet.Current.ClearWasTrueThisFrame();
        }
public void UpdateValue(IntPtr value, int length, int dataType, int reserved, float timestamp) {
            // Reports with zero or negative length are dropped before reaching the driver.
            if (length <= 0) return;
            // The three copy steps below read the driver's buttons, axes and hats arrays, so
            // parsing must happen first.
            Driver.ParseInputReport(value, length, timestamp);
            UpdateButtons();
            UpdateAxes();
            UpdateHats();
        }public override void Acquire() { }
public override void Unacquire() { }
/// <summary>
/// Attachment follows the connection status alone, since Acquire and Unacquire do nothing.
/// </summary>
public override bool IsAttached() { return ConnectionStatus.IsConnected; }
public void SetJoystickId(int id) {
            this.joystickId = id;
        }
public void SetJoystickSourceHandle(IntPtr handle) {
            this.joystickSourceHandle = handle;
        }
private void Initialize() {
              
            // Get button count
            buttonCount = Driver.ButtonCount;
            touchpadCount = Driver.TouchpadCount;

            // Create button state sets
            buttonLoopSet = new ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, buttonCount);

            // Create axis state and cache arrays
            axisCount = Driver.AxisCount;
            axes = new HidAxisElement[axisCount];

            // Create hat state and cache arrays
            hatCount = Driver.HatCount;
            hats = new HidHatElement[hatCount];
            hatValues = new int[hatCount];
            // Each hat reads -1 until the first report sets it.
            Rewired.Utils.ArrayTools.Fill(hatValues, -1);

            // Create sensor state and cache arrays
            accelerometers = Driver.accelerometers;
            accelerometerCount = Driver.AccelerometerCount;
            gyroscopes = Driver.gyroscopes;
            gyroscopeCount = Driver.GyroscopeCount;
            touchpads = Driver.touchpads;

            // Populate axes and hats arrays
            for (int i = 0; i < axisCount; i++) {
                // Each axis element is built from the driver axis at the same index and registered
                // with the buffer in index order.
                axes[i] = CreateAxisElement(Driver.axes[i]);
                axisBuffer.AddAxis(axes[i]);
            }
            for (int i = 0; i < hatCount; i++) {
                hats[i] = CreateHatElement(Driver.hats[i]);
            }
        }
private void UpdateButtons() {
            if (buttonCount == 0) return; // no buttons
            for (int i = 0; i < buttonCount; i++) {
                // Button i takes both the driver's raw value and its timestamp.
                buttonLoopSet.SetValue(i, Driver.buttons[i].rawValue, Driver.buttons[i].timestamp);
            }
        }private void UpdateHats() {
            if (hatCount == 0) return; // no hats
            for (int i = 0; i < hatCount; i++)
            {
                // The raw hat value is cast to uint for the element, and the element's Value is
                // cached in hatValues for HatValues.
                hats[i].RawValue = (uint)Driver.hats[i].rawValue;
                hatValues[i] = hats[i].Value;
            }
        }private void UpdateAxes() {
            if (axisCount == 0) return; // no analog axes
            for (int i = 0; i < axisCount; i++) {
                // Axes only store the raw value; unlike hats, no per-axis value array is cached
                // here.
                axes[i].RawValue = (uint)Driver.axes[i].rawValue;
            }
        }private HidAxisElement CreateAxisElement(HIDAxis a) {
            // A null driver descriptor yields a null element.
            if (a == null) return null;
            // Passes the descriptor's logical and physical ranges, units and exponent, a zero
            // uint, and a flag from CharacterRules.IsTrailingChar for the usage page and usage.
            return new HidAxisElement(
                a.reportId,
                a.hidInfo.usagePage, a.hidInfo.usage,
                a.hidInfo.dataIndex, a.hidInfo.bitSize,
                a.hidInfo.logicalMin, a.hidInfo.logicalMax,
                a.hidInfo.physicalMin, a.hidInfo.physicalMax,
                a.hidInfo.units, a.hidInfo.unitsExp, default(uint),
                CharacterRules.IsTrailingChar(a.hidInfo.usagePage, a.hidInfo.usage)
            );
        }
private HidHatElement CreateHatElement(HIDHat a) {
            if (a == null) return null;
            // Same fields as axes, but without the CharacterRules flag.
            return new HidHatElement(
                a.reportId,
                a.hidInfo.usagePage, a.hidInfo.usage,
                a.hidInfo.dataIndex, a.hidInfo.bitSize,
                a.hidInfo.logicalMin, a.hidInfo.logicalMax,
                a.hidInfo.physicalMin, a.hidInfo.physicalMax,
                a.hidInfo.units, a.hidInfo.unitsExp, default(uint)
            );
        }protected override void Dispose(bool disposing) {

            // Repeated calls return early, so base.Dispose runs only on the first call.
            if (this.disposed) return;
            disposed = true;

            base.Dispose(disposing);
        }
}
