/*
 * Turns a raw HID device into a joystick whose buttons, axes, hats and motion sensors are read
 * from a driver. The constructor stores the driver, builds element wrappers from the driver's
 * counts and registers each axis with the collector. For each input report, UpdateValue has the
 * driver parse the bytes and then copies the driver's raw button, axis and hat values into this
 * object's state. Update selects the button set for the current update loop, and UpdateFinished
 * clears that set's per-frame flags.
 */
using System;
using Rewired.HID;
using Rewired.Utils;

internal class CustomHidJoystick : HidInputSourceBase, IDisposable, IHidPlatformSource, IJoystickSourceProvider {
	private int joystickId;
	private JoystickSource sourceKind;
	private IntPtr sourceHandle;
	private Rewired.ButtonLoopSet buttonLoopSet;
	private AxisElement[] axes;
	private HatSwitchItem[] hats;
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
	private HidElementCollector elementCollector;
	private bool disposed;

	public int JoystickId {
		get {
			return joystickId;
		}
	}

	public JoystickSource SourceKind {
		get {
			return sourceKind;
		}
	}

	public IntPtr SourceHandle {
		get {
			return sourceHandle;
		}
	}

	/// <summary>
	/// Reads the effective values of whichever button set the last Update call selected.
	/// </summary>
	public bool[] ButtonStates {
		get {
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

	public bool HasElements {
		get {
			return buttonCount > 0 || axisCount > 0 || hatCount > 0;
		}
	}

	public bool HasVibration {
		get {
			if (driver == null) {
				return false;
			}
			return driver.VibrationMotorCount > 0;
		}
	}

	public int VibrationMotorCount {
		get {
			if (driver == null) {
				return 0;
			}
			return driver.VibrationMotorCount;
		}
	}

	public Rewired.InputSource Source {
		get {
			return Rewired.InputSource.RawInput;
		}
	}

	public AxisCollector ElementSet {
		get {
			return elementCollector;
		}
	}

	/// <summary>
	/// The driver is assigned first because InitializeElements reads its counts and arrays. The
	/// collector must exist before that call so that axes can be added to it, and Finish runs only
	/// after every axis is registered.
	/// </summary>
	public CustomHidJoystick(int joystickId, JoystickSource joystickSourceType, IntPtr joystickSourceHandle, DeviceDetails hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler) : base(hidDevice) {
		this.driver = driver;
		outputReportHandler = hidOutputReportHandler;
		if (this.driver != null) {
			controllerExtension = this.driver.CreateControllerExtension();
		}
		this.joystickId = joystickId;
		sourceKind = joystickSourceType;
		sourceHandle = joystickSourceHandle;
		elementCollector = new HidElementCollector();
		InitializeElements();
		elementCollector.Finish();
	}

	/// <summary>
	/// The base call updates the driver, and SetUpdateLoop then switches the button states to this
	/// loop's set. Each gyroscope is also updated for the same loop.
	/// </summary>
	public override void Update(Rewired.UpdateLoopType updateLoop) {
		base.Update(updateLoop);
		buttonLoopSet.SetUpdateLoop(updateLoop);
		for (int i = 0; i < gyroscopeCount; i++) {
			gyroscopes[i].Update(updateLoop);
		}
	}

	/// <summary>
	/// Clears the was-true flags of the set Update selected, so this is called once the frame's
	/// input has been used.
	/// </summary>
	public override void UpdateFinished() {
		buttonLoopSet.Current.ClearWasTrueThisFrame();
	}

	/// <summary>
	/// A report with no bytes leaves all stored states untouched. Otherwise the driver parses
	/// first, because the three update steps copy values it has just decoded.
	/// </summary>
	public void UpdateValue(IntPtr buffer, int size, int reportCount, int reportSize, double timestamp) {
		if (size <= 0) {
			return;
		}
		driver.ParseInputReport(buffer, size, timestamp);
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

	/// <summary>
	/// Counts come from the driver once, and every later loop is bounded by them. The sensor arrays
	/// are taken from the driver, not copied.
	/// </summary>
	private void InitializeElements() {
		buttonCount = driver.ButtonCount;
		axisCount = driver.AxisCount;
		hatCount = driver.HatCount;
		accelerometerCount = driver.AccelerometerCount;
		gyroscopeCount = driver.GyroscopeCount;
		touchpadCount = driver.TouchpadCount;
		buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, buttonCount);
		axes = new AxisElement[axisCount];
		hats = new HatSwitchItem[hatCount];
		hatValues = new int[hatCount];
		// Until the first report is parsed, every hat reads -1.
		ArrayTools.Fill<int>(hatValues, -1);
		accelerometers = driver.accelerometers;
		gyroscopes = driver.gyroscopes;
		touchpads = driver.touchpads;

		for (int i = 0; i < axisCount; i++) {
			axes[i] = CreateAxisElement(driver.axes[i]);
			elementCollector.AddAxis(axes[i]);
		}

		for (int i = 0; i < hatCount; i++) {
			hats[i] = CreateHatSwitchItem(driver.hats[i]);
		}
	}

	private void UpdateButtons() {
		if (buttonCount == 0) {
			return;
		}
		HIDButton[] buttons = driver.buttons;
		for (int i = 0; i < buttonCount; i++) {
			buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
		}
	}

	private void UpdateHats() {
		if (hatCount == 0) {
			return;
		}
		for (int i = 0; i < hatCount; i++) {
			// The driver's raw value goes through the hat item, and the stored angle is read back
			// from HatAngle. For example, hatValues[1] mirrors hats[1] after each report.
			hats[i].RawValue = (uint)driver.hats[i].rawValue;
			hatValues[i] = hats[i].HatAngle;
		}
	}

	private void UpdateAxes() {
		if (axisCount == 0) {
			return;
		}
		for (int i = 0; i < axisCount; i++) {
			axes[i].RawValue = (uint)driver.axes[i].rawValue;
		}
	}

	/// <summary>
	/// Copies the driver axis's report id and HID descriptor fields, and passes 0 for the argument
	/// after unitsExp. Axis options are looked up by usage page and usage. A null driver axis
	/// yields a null element.
	/// </summary>
	private AxisElement CreateAxisElement(HIDAxis axis) {
		if (axis == null) {
			return null;
		}
		return new AxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, DeviceQuirks.GetAxisOptions(axis.hidInfo.usagePage, axis.hidInfo.usage));
	}

	private HatSwitchItem CreateHatSwitchItem(HIDHat hat) {
		if (hat == null) {
			return null;
		}
		return new HatSwitchItem(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
	}

	/// <summary>
	/// This class keeps its own flag, so the base disposal runs at most once through this override.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposed) {
			return;
		}
		disposed = true;
		base.Dispose(disposing);
	}
}
