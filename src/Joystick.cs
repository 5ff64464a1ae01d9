/*
 * HidJoystick presents a HID device driver as a joystick. The constructor reads element counts and
 * arrays from the driver, builds axis and hat elements from the driver's HID info, and registers
 * the axes with a descriptor builder that is finished after Initialize. Each input report goes
 * through UpdateValue, which has the driver parse the buffer and then copies the driver's button,
 * axis and hat raw values into this object. Update points the button data and gyroscopes at an
 * update loop, and UpdateFinished clears that loop's per-frame button flags. HidElementBase holds
 * the report id, usage and data location that HID elements share.
 */
using System;

internal class HidJoystick : HidControllerBase, IDisposable, IInputSource2, IJoystickDevice
{
	private int joystickId;
	private Stage joystickSourceType;
	private IntPtr joystickSourceHandle;
	private Rewired.ButtonLoopSet buttons;
	private HidAxisElement[] axes;
	private HidHatElement[] hats;
	private int[] hatRawValues;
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
	private DescriptorBuilder elementBuilder;
	private bool disposed;

	public int JoystickId {
		get { return joystickId; }
	}

	public Stage JoystickSourceType {
		get { return joystickSourceType; }
	}

	public IntPtr JoystickSourceHandle {
		get { return joystickSourceHandle; }
	}

	/// <summary>
	/// Reads the effective values from the button set's current loop data, which is the loop last
	/// selected by Update through SetUpdateLoop.
	/// </summary>
	public bool[] ButtonStates {
		get { return ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttons).Current.effectiveValue; }
	}

	public int[] HatRawValues {
		get { return hatRawValues; }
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

	/// <summary>
	/// Accelerometers, gyroscopes and touchpads are not counted here, so a device that has only
	/// those reports false.
	/// </summary>
	public bool HasInputs {
		get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; }
	}

	public bool HasVibrationMotor {
		get {
			if (Driver == null)
			{
				return false;
			}
			return Driver.VibrationMotorCount > 0;
		}
	}

	public int VibrationMotorCount {
		get {
			if (Driver == null)
			{
				return 0;
			}
			return Driver.VibrationMotorCount;
		}
	}

	public Rewired.InputSource InputSource {
		get { return (Rewired.InputSource)49; }
	}

	public Rewired.HID.HidOutputReportHandler OutputReportHandler {
		get { return outputReportHandler; }
	}

	public DescriptorBuilderBase ElementBuilder {
		get { return elementBuilder; }
	}

	public HidJoystick(int joystickId, Stage joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler hidOutputReportHandler) : base(hidDevice)
	{
		Driver = driver;
		outputReportHandler = hidOutputReportHandler;
		if (Driver != null)
		{
			ControllerExtension = Driver.CreateControllerExtension();
		}
		this.joystickId = joystickId;
		this.joystickSourceType = joystickSourceType;
		this.joystickSourceHandle = joystickSourceHandle;
		// The builder has to exist before Initialize adds axes to it, and Finish is called only
		// after every axis has been added.
		elementBuilder = new DescriptorBuilder();
		Initialize();
		elementBuilder.Finish();
	}

	/// <summary>
	/// Switches the button data set and each gyroscope to the given loop, so later reads and writes
	/// use that loop's data.
	/// </summary>
	public override void Update(Rewired.UpdateLoopType updateLoop)
	{
		base.Update(updateLoop);
		((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttons).SetUpdateLoop(updateLoop);
		for (int i = 0; i < gyroscopeCount; i++)
		{
			((Rewired.HID.HIDControllerElementWithDataSet)gyroscopes[i]).Update(updateLoop);
		}
	}

	/// <summary>
	/// Only the current loop's button data is cleared; the data kept for other loops keeps its
	/// flags.
	/// </summary>
	public override void UpdateFinished()
	{
		((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttons).Current.ClearWasTrueThisFrame();
	}

	/// <summary>
	/// Only reportBufferSize is checked, and bytesWritten and newReportId are not read. The driver
	/// parses first so that its element arrays hold fresh raw values before the three copy steps
	/// read them.
	/// </summary>
	public void UpdateValue(IntPtr reportBuffer, int reportBufferSize, int bytesWritten, int newReportId, float time)
	{
		if (reportBufferSize <= 0)
		{
			return;
		}
		Driver.ParseInputReport(reportBuffer, reportBufferSize, time);
		UpdateButtons();
		UpdateAxes();
		UpdateHats();
	}

	public override void Acquire()
	{
	}

	public override void Unacquire()
	{
	}

	public override bool IsAttached()
	{
		// Attachment follows the connection state kept by the base class.
		return ConnectionState.IsConnected;
	}

	public void SetJoystickId(int id)
	{
		joystickId = id;
	}

	public void SetJoystickSourceHandle(IntPtr handle)
	{
		joystickSourceHandle = handle;
	}

	/// <summary>
	/// The accelerometer, gyroscope and touchpad fields hold references to the driver's own arrays,
	/// so they see the driver's later changes. Hats are built but never added to the element
	/// builder.
	/// </summary>
	private void Initialize()
	{
		buttonCount = Driver.ButtonCount;
		axisCount = Driver.AxisCount;
		hatCount = Driver.HatCount;
		accelerometerCount = Driver.AccelerometerCount;
		gyroscopeCount = Driver.GyroscopeCount;
		touchpadCount = Driver.TouchpadCount;
		buttons = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, buttonCount);
		axes = new HidAxisElement[axisCount];
		hats = new HidHatElement[hatCount];
		hatRawValues = new int[hatCount];
		// Each hat starts at -1 and keeps that value until the first UpdateHats call overwrites
		// it.
		Rewired.Utils.ArrayTools.Fill<int>(hatRawValues, -1);
		accelerometers = Driver.accelerometers;
		gyroscopes = Driver.gyroscopes;
		touchpads = Driver.touchpads;
		for (int i = 0; i < axisCount; i++)
		{
			// CreateAxis returns null for a null driver axis, and that null is still stored and
			// passed to AddAxis.
			axes[i] = CreateAxis(Driver.axes[i]);
			elementBuilder.AddAxis(axes[i]);
		}
		for (int i = 0; i < hatCount; i++)
		{
			hats[i] = CreateHat(Driver.hats[i]);
		}
	}

	private void UpdateButtons()
	{
		if (buttonCount == 0)
		{
			return;
		}
		Rewired.HID.HIDButton[] hidButtons = Driver.buttons;
		for (int i = 0; i < buttonCount; i++)
		{
			// Each button's raw value is passed together with its timestamp, so the loop set gets
			// both from the same driver read.
			buttons.SetValue(i, hidButtons[i].rawValue, hidButtons[i].timestamp);
		}
	}

	private void UpdateHats()
	{
		if (hatCount == 0)
		{
			return;
		}
		for (int i = 0; i < hatCount; i++)
		{
			hats[i].RawValue = (uint)Driver.hats[i].rawValue;
			// hatRawValues stores the element's converted Value, not the raw value that was cast
			// to uint on the line above.
			hatRawValues[i] = hats[i].Value;
		}
	}

	private void UpdateAxes()
	{
		if (axisCount == 0)
		{
			return;
		}
		for (int i = 0; i < axisCount; i++)
		{
			// Only the raw value is set here; any conversion to a usable value is left to
			// HidAxisElement.
			axes[i].RawValue = (uint)Driver.axes[i].rawValue;
		}
	}

	private HidAxisElement CreateAxis(Rewired.HID.HIDAxis axis)
	{
		if (axis == null)
		{
			return null;
		}
		// The axis type is derived from the usage page and usage through HidUsageHelper. The other
		// fields are copied from the driver's HID info.
		return new HidAxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageHelper.GetAxisType(axis.hidInfo.usagePage, axis.hidInfo.usage));
	}

	private HidHatElement CreateHat(Rewired.HID.HIDHat hat)
	{
		if (hat == null)
		{
			return null;
		}
		return new HidHatElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
	}

	protected override void Dispose(bool disposeManaged)
	{
		// The flag makes any repeat call return early, so base.Dispose runs at most once.
		if (disposed)
		{
			return;
		}
		disposed = true;
		base.Dispose(disposeManaged);
	}
}

/// <summary>
/// All fields are readonly and set only by the constructor. Subclasses define what Clear resets.
/// </summary>
internal abstract class HidElementBase
{
	public readonly ushort usagePage;
	public readonly ushort usage;
	public readonly int dataIndex;
	public readonly int bitSize;
	public readonly byte reportId;

	public abstract void Clear();

	public HidElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize)
	{
		this.reportId = reportId;
		this.usagePage = usagePage;
		this.usage = usage;
		this.dataIndex = dataIndex;
		this.bitSize = bitSize;
	}
}
