/*
 * Exposes a HID device as a joystick. The driver decodes the raw input reports, and this class
 * copies the decoded values into its own button, axis and hat state. At construction, element
 * arrays are sized from the driver's counts, and each axis is registered in a joystick element
 * set. Each report passed to UpdateValue is parsed by the driver and then copied out. Update and
 * UpdateFinished bracket a frame for the button loop set and the gyroscopes.
 */
using System;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick : HidControllerSource, IDisposable, IHidUpdatable, IJoystickInput
{
	int joystickId;

	JoystickSourceType sourceType;
	IntPtr sourceHandle;

    Rewired.ButtonLoopSet buttonSet;
	
    HidAxis[] axes;
    HidButton[] hats;
	int[] hatValues;
    Rewired.HID.HIDAccelerometer[] accelerometers;
    Rewired.HID.HIDGyroscope[] gyroscopes;
    Rewired.HID.HIDTouchpad[] touchpads;

	int buttonCount;
	int axisCount;
	int hatCount;
	int accelerometerCount;
	int gyroscopeCount;
	int touchpadCount;

	Rewired.HID.HidOutputReportHandler outputReportHandler;
	JoystickElementSet elementSet;
    bool disposed;

	// Properties

	public int JoystickId
	{
		get { return joystickId; }
	}

	public JoystickSourceType SourceType
	{
		get { return sourceType; }
	}

	public IntPtr SourceHandle
	{
		get { return sourceHandle; }
	}

    public bool[] ButtonStates
	{
        // Returns the live array held by the button set, not a copy.
        get { return buttonSet.Current.effectiveValue; }
	}

	public int[] HatValues
	{
		get { return hatValues; }
	}

	public int ButtonCount
	{
		get { return buttonCount; }
	}

	public int AxisCount
	{
		get { return axisCount; }
	}

	public int HatCount
	{
		get { return hatCount; }
	}

	public bool HasInputs
	{
		get
		{
			// Accelerometers, gyroscopes and touchpads do not count as inputs here.
			if( buttonCount > 0 || axisCount > 0 )
				return true;

			return hatCount > 0;
		}
	}

	public bool HasVibrationMotors
	{
		get
		{
			if( driver == null )
				return false;

			return driver.VibrationMotorCount > 0;
		}
	}

	public int VibrationMotorCount
	{
		get
		{
			if( driver == null )
				return 0;

			return driver.VibrationMotorCount;
		}
	}

    public Rewired.InputSource ControllerSource
    {
        get { return Rewired.InputSource.Windows_GamingInputLegacy; }
    }

	public HidOutputReportHandler OutputReports
	{
		get { return outputReportHandler; }
	}

	public IRawJoystickState ElementSet
	{
		get { return elementSet; }
	}

	// Lifecycle

	public HidJoystick( int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler )
    : base( hidDevice )
	{
		// The driver must be assigned before InitializeElements runs, because that method reads
		// all of its counts and elements from it.
		this.driver = driver;
		outputReportHandler = hidOutputReportHandler;

		if( this.driver != null )
			controllerExtension = this.driver.CreateControllerExtension();

		this.joystickId = joystickId;
		sourceType = joystickSourceType;
        sourceHandle = joystickSourceHandle;
		elementSet = new JoystickElementSet();

        InitializeElements();
		// Finish is called only after InitializeElements has added every axis to the element set.
		elementSet.Finish();
    }

    public override void Update( Rewired.UpdateLoopType updateLoop )
    {
        base.Update( updateLoop );
        // Switches the button set to the current loop, so that values set afterwards land in that
        // loop's state.
        buttonSet.SetUpdateLoop( updateLoop );
        for( int i = 0; i < gyroscopeCount; i++ )
            gyroscopes[i].Update( updateLoop );
    }

	public override void UpdateFinished()
	{
        // Clears the per-frame "was true" markers of the current loop only, once the frame's
        // reports are handled.
        buttonSet.Current.ClearWasTrueThisFrame();
    }

	public void UpdateValue( IntPtr reportBuffer, int reportLength, int reportIndex, int reportCount, double timestamp )
	{
		// Empty or negative-length reports are ignored, so the previous element values stay as
		// they were.
		if( reportLength <= 0 )
			return;

		driver.ParseInputReport( reportBuffer, reportLength, timestamp );

        // These copies must run after ParseInputReport, because they read the driver's freshly
        // parsed values.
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
		return device.IsAttached;
	}

	public void SetJoystickId( int id )
	{
		joystickId = id;
	}

	public void SetJoystickSourceHandle( IntPtr handle )
	{
		sourceHandle = handle;
	}

    private void InitializeElements()
    {
        buttonCount = driver.ButtonCount;
        axisCount = driver.AxisCount;
        hatCount = driver.HatCount;
        buttonSet = new Rewired.ButtonLoopSet( Rewired.ReInput.configVars.updateLoop, buttonCount );
        axes = new HidAxis[axisCount];
        hats = new HidButton[hatCount];
        hatValues = new int[hatCount];
        // Every hat reads -1 until the first report writes a value.
        ArrayTools.Fill( hatValues, -1 );
        // These are the driver's own arrays, shared by reference, so changes inside the driver
        // show up here.
        accelerometers = driver.accelerometers;
        gyroscopes = driver.gyroscopes;
        touchpads = driver.touchpads;

        for ( int i = 0; i < axisCount; i++ )
        {
            axes[i] = CreateAxis( driver.axes[i] ); // Create Rewired class wrapper for each HID HIDAxis
            elementSet.AddAxis( axes[i] );
        }
        // Hats are kept only in hats and hatValues. Unlike axes, they are not added to the element
        // set.
        for ( int i = 0; i < hatCount; i++ )
            hats[i] = CreateHat( driver.hats[i] );

        accelerometerCount = driver.AccelerometerCount;
        gyroscopeCount = driver.GyroscopeCount;
        touchpadCount = driver.TouchpadCount;
    }

    private void UpdateButtons()
	{
		if( buttonCount == 0 )
			return;

		var buttons = driver.buttons;

		for( int i = 0; i < buttonCount; i++ ) 
            buttonSet.SetValue( i, buttons[i].rawValue, buttons[i].timestamp );
    }

	private void UpdateHats()
	{
		if( hatCount == 0 )
			return;

        for ( int i = 0; i < hatCount; i++ )
        {
            // The raw value is cast to uint and given to the wrapper, and the wrapper's Value is
            // then stored in hatValues[i].
            hats[i].RawValue = ( uint ) driver.hats[i].rawValue;
            hatValues[i] = hats[i].Value;
        }
	}

	private void UpdateAxes()
	{
		if( axisCount == 0 )
			return;

		for( int i = 0; i < axisCount; i++ )
        {
            // Only the raw value is pushed here. Any scaling comes from the range data given to
            // the HidAxis when it was created.
            axes[i].RawValue = ( uint ) driver.axes[i].rawValue;
        }
	}

	private HidAxis CreateAxis( HIDAxis hidAxis )
	{
		// A missing driver axis gives a null entry in axes.
		if( hidAxis == null )
			return null;

		// The report ID and HID range and unit data are copied over. Both builders pass 0 in the
		// twelfth position, and the axis version adds a last flag from
		// CharacterClassifier.IsSecondary.
		var axis = new HidAxis(
			hidAxis.reportId,
			hidAxis.hidInfo.usagePage,
			hidAxis.hidInfo.usage,
			hidAxis.hidInfo.dataIndex,
			hidAxis.hidInfo.bitSize,
			hidAxis.hidInfo.logicalMin,
			hidAxis.hidInfo.logicalMax,
			hidAxis.hidInfo.physicalMin,
			hidAxis.hidInfo.physicalMax,
			hidAxis.hidInfo.units,
			hidAxis.hidInfo.unitsExp,
			0,
			CharacterClassifier.IsSecondary( hidAxis.hidInfo.usagePage, hidAxis.hidInfo.usage )
		);
		
		return axis;
	}

	private HidButton CreateHat( HIDHat hidHat )
	{
		if( hidHat == null )
			return null;

		var hat = new HidButton(
			hidHat.reportId,
			hidHat.hidInfo.usagePage,
			hidHat.hidInfo.usage,
			hidHat.hidInfo.dataIndex,
			hidHat.hidInfo.bitSize,
			hidHat.hidInfo.logicalMin,
			hidHat.hidInfo.logicalMax,
			hidHat.hidInfo.physicalMin,
			hidHat.hidInfo.physicalMax,
			hidHat.hidInfo.units,
			hidHat.hidInfo.unitsExp,
			0
		);

		return hat;
	}
	
	protected override void Dispose( bool disposing )
	{
		// This class keeps its own flag, apart from the base class's private one. The base call
		// then releases the driver and device when disposing is true.
		if( disposed )
			return;

		disposed = true;
		base.Dispose( disposing );			
	}
}
