/*
 * Wraps a HID device as a joystick and mirrors its parsed input into local state. The constructor
 * stores the driver, sizes every element array from the driver's counts, registers each axis with
 * the layout builder and then finishes the layout. For each input report, UpdateValue has the
 * driver parse the report and then copies the button, axis and hat values out of the driver's
 * elements. Update selects the button state for the running update loop and steps the gyroscopes,
 * while UpdateFinished clears that state's per-frame flags. DeviceStructBuffer sizes a native
 * buffer to hold a fixed number of equal-sized structs.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.HID;
using Rewired.HID.Drivers;

internal class HidJoystick : GenericController, System.IDisposable, IJoystickInput, IJoystickOutput {
	private int joystickId;
	private Priority joystickSourceType;
	private System.IntPtr joystickSourceHandle;
	private ButtonLoopSet buttonLoopSet;
	private HidAxisElement[] axisElements;
	private HidHatElement[] hatElements;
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
	private JoystickLayoutBuilder layoutBuilder;
	private bool disposed;

	public int JoystickId {
		get { return joystickId; }
	}

	public Priority JoystickSourceType {
		get { return joystickSourceType; }
	}

	public System.IntPtr JoystickSourceHandle {
		get { return joystickSourceHandle; }
	}

	public bool[] ButtonValues {
		get { return buttonLoopSet.Current.effectiveValue; }
	}

	public int[] AxisValues {
		get { return hatValues; }
	}

	public int ButtonCount {
		get { return buttonCount; }
	}

	public int AxisCount {
		get { return axisCount; }
	}

	public int HatCount {
		get { return hatCount; }
	}

	public bool HasInputs {
		get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; }
	}

	public bool HasVibrationMotors {
		get { return _driver != null && _driver.VibrationMotorCount > 0; }
	}

	public int VibrationMotorCount {
		get { return _driver == null ? 0 : _driver.VibrationMotorCount; }
	}

	public Rewired.InputSource SourceType {
		get { return (Rewired.InputSource)49; }
	}

	public HidOutputReportHandler OutputReportHandler {
		get { return outputReportHandler; }
	}

	public HidDeviceBuilder LayoutBuilder {
		get { return layoutBuilder; }
	}

	/// <summary>
	/// _driver is assigned before InitializeElements because that method reads all of its counts
	/// and element arrays from the driver, and layoutBuilder.Finish runs only after every axis has
	/// been added.
	/// </summary>
	public HidJoystick(int joystickId, Priority joystickSourceType, System.IntPtr joystickSourceHandle, DeviceHandle hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
	: base(hidDevice) {
		_driver = driver;
		outputReportHandler = hidOutputReportHandler;
		if(_driver != null) _controllerExtension = _driver.CreateControllerExtension();
		this.joystickId = joystickId;
		this.joystickSourceType = joystickSourceType;
		this.joystickSourceHandle = joystickSourceHandle;
		layoutBuilder = new JoystickLayoutBuilder();
		InitializeElements();
		layoutBuilder.Finish();
	}

	/// <summary>
	/// The button loop set is switched to this update loop, and each gyroscope is stepped with the
	/// same loop, so readings taken afterwards belong to that loop.
	/// </summary>
	public override void Update(UpdateLoopType updateLoop) {
		base.Update(updateLoop);
		buttonLoopSet.SetUpdateLoop(updateLoop);
		for(int i = 0; i < gyroscopeCount; i++) gyroscopes[i].Update(updateLoop);
	}

	/// <summary>
	/// Clearing the was-true-this-frame flags on the current loop's button state means they last
	/// for exactly one frame.
	/// </summary>
	public override void UpdateFinished() {
		buttonLoopSet.Current.ClearWasTrueThisFrame();
	}

	/// <summary>
	/// Reports with a length of zero or less are dropped. The driver must parse the report first,
	/// because the three copy steps read the raw values the driver has just stored.
	/// </summary>
	public void UpdateValue(System.IntPtr reportBuffer, int reportLength, int reserved1, int reserved2, double timestamp) {
		if(reportLength <= 0) return;
		_driver.ParseInputReport(reportBuffer, reportLength, timestamp);
		UpdateButtons();
		UpdateAxes();
		UpdateHats();
	}

	public override void Acquire() {
	}

	public override void Unacquire() {
	}

	public override bool IsAttached() {
		return Device.IsConnected;
	}

	public void SetJoystickId(int id) {
		joystickId = id;
	}

	public void SetJoystickSourceHandle(System.IntPtr handle) {
		joystickSourceHandle = handle;
	}

	/// <summary>
	/// The counts are cached here, and the update methods loop up to these cached counts. The
	/// accelerometer, gyroscope and touchpad fields are array references, so they point at the same
	/// arrays the driver holds.
	/// </summary>
	private void InitializeElements() {
		buttonCount = _driver.ButtonCount;
		axisCount = _driver.AxisCount;
		hatCount = _driver.HatCount;
		accelerometerCount = _driver.AccelerometerCount;
		gyroscopeCount = _driver.GyroscopeCount;
		touchpadCount = _driver.TouchpadCount;
		buttonLoopSet = new ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, buttonCount);
		axisElements = new HidAxisElement[axisCount];
		hatElements = new HidHatElement[hatCount];
		for(int i = 0; i < hatCount; i++) hatElements[i] = CreateHatElement(_driver.hats[i]);
		hatValues = new int[hatCount];
		// Each hat reads -1 until the first report sets it.
		ArrayTools.Fill(hatValues, -1);
		accelerometers = _driver.accelerometers;
		gyroscopes = _driver.gyroscopes;
		touchpads = _driver.touchpads;
		// Axes are added to the layout builder in driver index order, so layout positions match
		// the driver's axis indices.
		for(int i = 0; i < axisCount; i++) {
			axisElements[i] = CreateAxisElement(_driver.axes[i]);
			layoutBuilder.AddAxis(axisElements[i]);
		}
	}

	private void UpdateButtons() {
		if(buttonCount == 0) return;
		var buttons = _driver.buttons;
		// Each button's raw value is passed to the loop set together with the timestamp the driver
		// recorded for it.
		for(int i = 0; i < buttonCount; i++) buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
	}

	private void UpdateHats() {
		if(hatCount == 0) return;
		for(int i = 0; i < hatCount; i++) {
			// The driver's raw value is cast to uint and written into the element. The element's
			// converted Value is then read back into hatValues[i].
			hatElements[i].RawValue = (uint) _driver.hats[i].rawValue;
			hatValues[i] = hatElements[i].Value;
		}
	}

	private void UpdateAxes() {
		if(axisCount == 0) return;
		for(int i = 0; i < axisCount; i++) axisElements[i].RawValue = (uint) _driver.axes[i].rawValue;
	}

	private HidAxisElement CreateAxisElement(HIDAxis axis) {
		// A null driver entry leaves a null slot in the element array.
		if(axis == null) return null;
		// The last argument is the result of CharClassifier.IsButtonUsage for this axis's usage
		// page and usage.
		return new HidAxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, CharClassifier.IsButtonUsage(axis.hidInfo.usagePage, axis.hidInfo.usage));
	}

	private HidHatElement CreateHatElement(HIDHat hat) {
		if(hat == null) return null;
		return new HidHatElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
	}

	protected override void Dispose(bool disposing) {
		// The disposed flag makes repeated calls return at once, so base.Dispose runs only once.
		if (disposed) return;
		disposed = true;
		base.Dispose(disposing);
	}
}

internal class DeviceStructBuffer : NativeBuffer {
	private int maxDevices;
	private int structSize;

	public int MaxDevices {
		get { return maxDevices; }
	}

	public int StructSize {
		get { return structSize; }
	}

	/// <summary>
	/// The size passed to the base is the product of the two arguments, so a 64-unit struct with 16
	/// devices gives 1024.
	/// </summary>
	public DeviceStructBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
		this.structSize = structSize;
		this.maxDevices = maxDevices;
	}
}
