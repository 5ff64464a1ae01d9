/*
 * Presents a HID device as a joystick by mirroring the elements of its HIDDeviceDriver. The
 * constructor stores the driver, builds one HidAxis per driver axis and one HatSwitchElement per
 * driver hat, and registers each axis with the NormalizedAxisSource before finishing it. For each
 * incoming report, UpdateValue lets the driver parse the bytes and then copies the driver's
 * button, axis and hat raw values into this object's elements. Accelerometer, gyroscope and
 * touchpad arrays are shared with the driver rather than copied.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Interfaces;

	internal class HidJoystick : JoystickBase, IDisposable, IHidReportSink, IJoystickSource {

		private int joystickId;

		private JoystickSourceType joystickSourceType;

		private IntPtr joystickSourceHandle;

		/// <summary>
		/// Holds button state per update loop. Update selects the active loop, and UpdateFinished
		/// clears its per-frame flags.
		/// </summary>
		private ButtonLoopSet buttonLoopSet;

		private HidAxis[] axes;

		private HatSwitchElement[] hats;

		/// <summary>
		/// One direction per hat, filled with -1 at creation and refreshed from
		/// HatSwitchElement.Direction on each report.
		/// </summary>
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
		
		private NormalizedAxisSource elementBuilder;

		private bool disposed;

		public int JoystickId {
			get {
				return joystickId;
			}
		}

		public JoystickSourceType JoystickSourceType {
			get {
				return joystickSourceType;
			}
		}

		public IntPtr JoystickSourceHandle {
			get {
				return joystickSourceHandle;
			}
		}

		public bool[] ButtonEffectiveValues {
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

		/// <summary>
		/// Motion sensors and touchpads do not count toward this.
		/// </summary>
		public bool HasInputElements {
			get {
				return buttonCount > 0 || axisCount > 0 || hatCount > 0;
			}
		}

		public bool HasVibrationMotors {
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

		public InputSource Source {
			get {
				return InputSource.WindowsJoystick;
			}
		}

		public HidOutputReportHandler OutputReportHandler {
			get {
				return outputReportHandler;
			}
		}
		
		public AxisSinkBase ElementBuilder {
			get {
				return elementBuilder;
			}
		}

		/// <summary>
		/// The order matters: hidDriver and elementBuilder must exist before CreateElements reads
		/// the driver and adds axes, and Finish runs only after all axes are added.
		/// </summary>
		public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
			: base(hidDevice) {
			hidDriver = driver;
			outputReportHandler = hidOutputReportHandler;
			if (hidDriver != null) {
				controllerExtension = hidDriver.CreateControllerExtension();
			}
			this.joystickId = joystickId;
			this.joystickSourceType = joystickSourceType;
			this.joystickSourceHandle = joystickSourceHandle;
			elementBuilder = new NormalizedAxisSource();
			CreateElements();
			elementBuilder.Finish();
		}

		/// <summary>
		/// Gyroscopes are driver-owned objects reached through the shared array, so they are
		/// advanced here with the same update loop.
		/// </summary>
		public override void Update(UpdateLoopType updateLoop) {
			base.Update(updateLoop);
			buttonLoopSet.SetUpdateLoop(updateLoop);
			for (int i = 0; i < gyroscopeCount; i++) {
				gyroscopes[i].Update(updateLoop);
			}
		}

		public override void UpdateFinished() {
			buttonLoopSet.Current.ClearWasTrueThisFrame();
		}

		/// <summary>
		/// Reports with no length are ignored. Otherwise the driver parses first, because the three
		/// copy steps read the raw values it has just written.
		/// </summary>
		public void UpdateValue(IntPtr reportBuffer, int reportLength, int reserved1, int reserved2, float timestamp) {
			if (reportLength <= 0) {
				return;
			}
			hidDriver.ParseInputReport(reportBuffer, reportLength, timestamp);
			UpdateButtons();
			UpdateAxes();
			UpdateHats();
		}

		public override void Acquire() {
		}

		public override void Unacquire() {
		}

		public override bool IsAttached() {
			return device.IsConnected;
		}

		public void SetJoystickId(int id) {
			joystickId = id;
		}

		public void SetJoystickSourceHandle(IntPtr handle) {
			joystickSourceHandle = handle;
		}

		/// <summary>
		/// Counts come from the driver and size every local array, so the update loops below never
		/// index past the driver's arrays.
		/// </summary>
		private void CreateElements() {
			buttonCount = hidDriver.ButtonCount;
			axisCount = hidDriver.AxisCount;
			buttonLoopSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, buttonCount);
			axes = new HidAxis[axisCount];
			for (int i = 0; i < axisCount; i++) {
				axes[i] = CreateAxis(hidDriver.axes[i]);
				elementBuilder.AddAxis(axes[i]);
			}
			hatCount = hidDriver.HatCount;
			hats = new HatSwitchElement[hatCount];
			for (int j = 0; j < hatCount; j++) {
				hats[j] = CreateHat(hidDriver.hats[j]);
			}
			hatValues = new int[hatCount];
			// -1 marks a hat with no reported direction until the first report arrives.
			ArrayTools.Fill(hatValues, -1);
			accelerometerCount = hidDriver.AccelerometerCount;
			accelerometers = hidDriver.accelerometers;
			gyroscopeCount = hidDriver.GyroscopeCount;
			gyroscopes = hidDriver.gyroscopes;
			touchpadCount = hidDriver.TouchpadCount;
			touchpads = hidDriver.touchpads;
		}

		private void UpdateButtons() {
			if (buttonCount == 0) {
				return;
			}
			HIDButton[] buttons = hidDriver.buttons;
			for (int i = 0; i < buttonCount; i++) {
				// Each button's raw value is passed on with the timestamp the driver recorded for
				// it.
				buttonLoopSet.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
			}
		}

		private void UpdateHats() {
			if (hatCount == 0) {
				return;
			}
			for (int i = 0; i < hatCount; i++) {
				// Setting RawValue before reading Direction means the direction always reflects
				// the current report.
				hats[i].RawValue = (uint)hidDriver.hats[i].rawValue;
				hatValues[i] = hats[i].Direction;
			}
		}

		private void UpdateAxes() {
			if (axisCount == 0) {
				return;
			}
			for (int i = 0; i < axisCount; i++) {
				// Only raw values are stored here; scaling happens later, when HidAxis.Value is
				// read.
				axes[i].RawValue = (uint)hidDriver.axes[i].rawValue;
			}
		}

		/// <summary>
		/// A null driver axis yields a null element. The report index is always 0, and the usage
		/// decides whether the axis uses the button-style 0..65535 output.
		/// </summary>
		private HidAxis CreateAxis(HIDAxis axis) {
			if (axis == null) {
				return null;
			}
			return new HidAxis(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageHelper.IsAxisButton(axis.hidInfo.usagePage, axis.hidInfo.usage));
		}

		private HatSwitchElement CreateHat(HIDHat hat) {
			if (hat == null) {
				return null;
			}
			return new HatSwitchElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
		}

		/// <summary>
		/// The flag makes repeated calls return without calling base.Dispose again.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposed) {
				return;
			}
			disposed = true;
			base.Dispose(disposing);
		}
	}
