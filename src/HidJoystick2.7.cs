/*
 * Exposes a HID joystick to Rewired through a HIDDeviceDriver that parses raw input reports. The
 * constructor stores the driver, creates an extension from it and runs Initialize. Initialize
 * copies the driver's element counts, builds axis and hat wrappers, and registers the axes with an
 * InputElementCollector, which is then finished and served as State. Each incoming report goes
 * through UpdateValue, which lets the driver parse it and then copies the button, axis and hat
 * values across. Update selects the button set for the running loop and advances the driver and
 * gyroscopes, and UpdateFinished clears the per-frame button flags.
 */
using Rewired;
using Rewired.Utils;
using System;
using Rewired.HID;
using Rewired.HID.Drivers;

internal class HidJoystick2 : BaseHIDInputDevice, IDisposable, IJoystickSource, IInputReceiver {
	#region Private Fields

	int _joystickId;
	SourceType _joystickSourceType;
	IntPtr _joystickSourceHandle;

	ButtonLoopSet _buttons;
	HidAxis[] _allAxes;
	HidHatSwitchItem[] _hats;
	int[] _hatValues;

	HIDAccelerometer[] _accelerometers;
	HIDGyroscope[] _gyroscopes;
	HIDTouchpad[] _touchpads;

	int _buttonCount;
	int _axisCount;
	int _hatCount;
	int _accelerometerCount;
	int _gyroscopeCount;
	int _touchpadCount;

	HidOutputReportHandler _outputReportHandler;
	InputElementCollector _collector;

	/// <summary>
	/// Kept separate from the base class's private flag; it is set before the base Dispose runs, so
	/// repeated calls return early here.
	/// </summary>
	bool _isDisposed;

	#endregion

	#region Public Properties

	public int JoystickId { get { return _joystickId; } }
	public SourceType SourceType { get { return _joystickSourceType; } }
	public IntPtr SourceHandle { get { return _joystickSourceHandle; } }

	/// <summary>
	/// Reads the Current button set, which Update selects with SetUpdateLoop.
	/// </summary>
	public bool[] ButtonValues { get { return _buttons.Current.effectiveValue; } }
	public int[] HatValues { get { return _hatValues; } }
	public int ButtonCount { get { return _buttonCount; } }
	public int AxisCount { get { return _axisCount; } }
	public int HatCount { get { return _hatCount; } }

	/// <summary>
	/// Accelerometers, gyroscopes and touchpads are not counted here.
	/// </summary>
	public bool HasInputElements { get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; } }

	public bool HasVibrationMotor {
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

	public InputSource InputSource {
		get {
			return (InputSource)49;
		}
	}

	public IJoystickState State {
		get { return _collector; }
	}

	#endregion

	#region Constructor

	public HidJoystick2(int joystickId, SourceType joystickSourceType, IntPtr joystickSourceHandle, DeviceMapping hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler)
		: base(hidDevice) {
		this.hidDriver = driver;
		this._outputReportHandler = hidOutputReportHandler;
		// The extension is created only when a driver is supplied.
		if(hidDriver != null) extension = hidDriver.CreateControllerExtension();

		this._joystickId = joystickId;
		this._joystickSourceType = joystickSourceType;
		this._joystickSourceHandle = joystickSourceHandle;

		_collector = new InputElementCollector();
		// Initialize must run before Finish, because Initialize is where the axes are added to the
		// collector.
		Initialize();
		_collector.Finish();
	}

	#endregion

	#region Update

	public override void Update(UpdateLoopType i) {
		base.Update(i);
		// Switches to the button set for the loop now running, so later SetValue calls and
		// ButtonValues use that loop's data.
		_buttons.SetUpdateLoop(i);
		for(int n = 0; n < _gyroscopeCount; n++) {
			_gyroscopes[n].Update(i);
		}
	}

	public override void UpdateFinished() {
		_buttons.Current.ClearWasTrueThisFrame();
	}

	#endregion

	#region UpdateValue

	/// <summary>
	/// Updates all HID inputs with the data in the report buffer.
	/// </summary>
	public void UpdateValue(IntPtr lParam, int reportSize, int reportErrorCode, int reportType, float timestamp) {
		// Empty or negative-size reports are ignored, and all values stay as they were.
		if(reportSize <= 0) return;
		// Parsing must come first, because the three steps after it copy from the driver's button,
		// axis and hat arrays, which this call fills.
		hidDriver.ParseInputReport(lParam, reportSize, timestamp);
		UpdateButtons();
		UpdateAxes();
		UpdateHats();
	}

	#endregion

	public override void Acquire() {
	}

	public override void Unacquire() {
	}

	public void SetJoystickId(int newId) {
		this._joystickId = newId;
	}

	#region Initialization

	/// <summary>
	/// Maps HID inputs data to Rewired controller components.
	/// </summary>
	private void Initialize() {
		_buttonCount = hidDriver.ButtonCount;
		_axisCount = hidDriver.AxisCount;
		_hatCount = hidDriver.HatCount;
		_accelerometerCount = hidDriver.AccelerometerCount;
		_gyroscopeCount = hidDriver.GyroscopeCount;
		_touchpadCount = hidDriver.TouchpadCount;

		// Holds one button state set per configured update loop, each with _buttonCount entries.
		_buttons = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);

		// Allocate the HID info data arrays
		_allAxes = new HidAxis[_axisCount];
		_hats = new HidHatSwitchItem[_hatCount];
		_hatValues = new int[_hatCount];

		// -1 marks a hat with no angle yet; slots whose hat wrapper is null keep this value.
		ArrayTools.Fill(_hatValues, -1);

		// These are array references shared with the driver, so gyroscope updates act on the
		// driver's own objects.
		_accelerometers = hidDriver.accelerometers;
		_gyroscopes = hidDriver.gyroscopes;
		_touchpads = hidDriver.touchpads;

		// Axes keep the driver's indices, so a null driver axis leaves a null slot that UpdateAxes
		// skips.
		for(int i = 0; i < _axisCount; i++) {
			_allAxes[i] = CreateHIDAxis(hidDriver.axes[i]);
			_collector.AddAxis(_allAxes[i]);
		}

		for(int j = 0; j < _hatCount; j++) {
			_hats[j] = CreateHIDHat(hidDriver.hats[j]);
		}
	}

	/// <summary>
	/// Updates buttons.
	/// </summary>
	private void UpdateButtons() {
		if(_buttonCount == 0) return;
		var sourceData = hidDriver.buttons;
		for(int i = 0; i < _buttonCount; i++) {
			var btn = sourceData[i];
			_buttons.SetValue(i, btn.rawValue, btn.timestamp);
		}
	}

	/// <summary>
	/// Updates axis rawValues.
	/// </summary>
	private void UpdateAxes() {
		if(_axisCount == 0) return;
		for(int i = 0; i < _axisCount; i++) {
			if(_allAxes[i] == null) continue;
			// Only the driver's raw value is copied here, cast to uint.
			_allAxes[i].rawValue = (uint)hidDriver.axes[i].rawValue;
		}
	}

	/// <summary>
	/// Updates HATs and rawValues.
	/// </summary>
	private void UpdateHats() {
		if(_hatCount == 0) return;
		for(int j = 0; j < _hatCount; j++) {
			if(_hats[j] == null) continue;
			_hats[j].rawValue = (uint)hidDriver.hats[j].rawValue;
			// Angle is read after the raw value is set, so each hat's angle reflects the report
			// just parsed.
			_hatValues[j] = _hats[j].Angle;
		}
	}

	#endregion

	HidAxis CreateHIDAxis(Rewired.HID.HIDAxis axis) {
		if(axis == null) return null;
		// Builds the axis from the driver axis's report ID and HID info, plus SDL usages looked up
		// from its usage page and usage.
		return new HidAxis(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageHelper.GetHIDAxisSDLUsages(axis.hidInfo.usagePage, axis.hidInfo.usage));
	}

	HidHatSwitchItem CreateHIDHat(Rewired.HID.HIDHat hat) {
		if(hat == null) return null;
		return new HidHatSwitchItem(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
	}

	protected override void Dispose(bool disposing) {
		if(_isDisposed) return;
		_isDisposed = true;
		base.Dispose(disposing);
	}
}
