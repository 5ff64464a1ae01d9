/// <summary>
/// A native buffer is sized to hold one fixed-size struct for each of a set number of devices,
/// alongside a HID joystick that copies a driver's parsed element values into button, axis and hat
/// state. The joystick's constructor reads element counts from the driver, builds axis and hat
/// wrappers, and registers the axes in an element map before calling Finish on it. For each
/// incoming report, UpdateValue has the driver parse it, then copies buttons with their timestamps,
/// pushes raw axis values, and turns raw hat values into angles. Update picks the active update
/// loop, and UpdateFinished clears per-frame button flags.
/// </summary>
internal class DeviceStateBuffer : Rewired.Utils.Classes.Data.NativeBuffer
{
    private int maxDevices;
    private int structSize;

    public int MaxDevices
    {
        get { return maxDevices; }
    }

    public int StructSize
    {
        get { return structSize; }
    }

    /// <summary>
    /// The base buffer gets the product of the two sizes, so 64-byte structs for 4 devices give
    /// 256.
    /// </summary>
    public DeviceStateBuffer(int structSize, int maxDevices) : base(structSize * maxDevices)
    {
        this.structSize = structSize;
        this.maxDevices = maxDevices;
    }
}

internal class HidJoystick : JoystickBase, System.IDisposable, IHidJoystick, IInputDevice
{
    private int joystickId;
    private JoystickSourceKind sourceType;
    private nint sourceHandle;
    private Rewired.ButtonLoopSet buttonLoopSet;
    private HidAxisElement[] axisElements;
    private HidHatSwitchElement[] hatElements;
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
    private HidElementMap elementMap;
    private bool disposed;

    public int JoystickId
    {
        get { return joystickId; }
    }

    public JoystickSourceKind SourceType
    {
        get { return sourceType; }
    }

    public nint SourceHandle
    {
        get { return sourceHandle; }
    }

    public bool[] ButtonStates
    {
        // Gives the effective values of whichever update loop Update last selected, not of a fixed
        // loop.
        get { return ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).Current.effectiveValue; }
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
        // Motion sensors and touchpads are left out, so a device with only a gyroscope reports
        // false.
        get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; }
    }

    public bool HasVibrationMotors
    {
        get
        {
            // Returns false when there is no driver instead of reading through a null reference.
            if ((object)hidDriver == null)
            {
                return false;
            }
            return hidDriver.VibrationMotorCount > 0;
        }
    }

    public int VibrationMotorCount
    {
        get
        {
            if ((object)hidDriver == null) return 0;
            return hidDriver.VibrationMotorCount;
        }
    }

    public Rewired.InputSource InputSourceKind
    {
        get { return (Rewired.InputSource)49; }
    }

    public Rewired.HID.HidOutputReportHandler OutputReportHandler
    {
        get { return outputReportHandler; }
    }

    public AxisBuilderBase ElementMap
    {
        get { return elementMap; }
    }

    /// <summary>
    /// hidDriver is set before InitializeElements because that method reads all counts from it.
    /// Finish comes after every axis has been added.
    /// </summary>
    public HidJoystick(int joystickId, JoystickSourceKind joystickSourceType, nint joystickSourceHandle, HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler hidOutputReportHandler) : base(hidDevice)
    {
        hidDriver = driver;
        outputReportHandler = hidOutputReportHandler;
        if ((object)hidDriver != null)
        {
            controllerExtension = hidDriver.CreateControllerExtension();
        }
        this.joystickId = joystickId;
        sourceType = joystickSourceType;
        sourceHandle = joystickSourceHandle;
        elementMap = new HidElementMap();
        InitializeElements();
        elementMap.Finish();
    }

    public override void Update(Rewired.UpdateLoopType updateLoop)
    {
        int i;
        // The base class updates first, then the gyroscopes are given the same loop, and the
        // button set switches to it last.
        base.Update(updateLoop);
        // Gyroscopes are the only sensors updated here; accelerometers and touchpads are not
        // touched.
        for (i = 0; i < gyroscopeCount; i++)
        {
            ((Rewired.HID.HIDControllerElementWithDataSet)gyroscopes[i]).Update(updateLoop);
        }
        ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).SetUpdateLoop(updateLoop);
    }

    public override void UpdateFinished()
    {
        ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(nint data, int length, int reserved1, int reserved2, double timestamp)
    {
        // Reports with zero or negative length are dropped before they reach the driver.
        if (length <= 0) return;
        // The driver must parse first so that the raw values read by the three steps below come
        // from this report.
        hidDriver.ParseInputReport(data, length, timestamp);
        UpdateButtonValues();
        UpdateAxisValues();
        UpdateHatValues();
    }

    /// <summary>
    /// Acquire and Unacquire have empty bodies; input comes in only through UpdateValue.
    /// </summary>
    public override void Acquire()
    {
    }

    public override void Unacquire()
    {
    }

    public override bool IsAttached()
    {
        return DeviceAttachState.IsAttached;
    }

    /// <summary>
    /// Replaces the id set at construction; nothing else is rebuilt.
    /// </summary>
    public void SetJoystickId(int joystickId)
    {
        this.joystickId = joystickId;
    }

    public void SetJoystickSourceHandle(nint handle)
    {
        sourceHandle = handle;
    }

    private void InitializeElements()
    {
        int a, b;
        buttonCount = hidDriver.ButtonCount;
        axisCount = hidDriver.AxisCount;
        hatCount = hidDriver.HatCount;
        accelerometerCount = hidDriver.AccelerometerCount;
        gyroscopeCount = hidDriver.GyroscopeCount;
        touchpadCount = hidDriver.TouchpadCount;
        // One slot per button, with loops taken from the global configuration.
        buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, buttonCount);
        axisElements = new HidAxisElement[axisCount];
        hatElements = new HidHatSwitchElement[hatCount];
        hatValues = new int[hatCount];
        for (a = 0; a < axisCount; a++)
        {
            axisElements[a] = CreateAxisElement(hidDriver.axes[a]);
            elementMap.AddAxis(axisElements[a]);
        }
        for (b = 0; b < hatCount; b++)
        {
            // Hats get wrappers, but unlike axes they are not added to the element map.
            hatElements[b] = CreateHatElement(hidDriver.hats[b]);
        }
        // Every hat starts at -1 until the first report sets its angle.
        Rewired.Utils.ArrayTools.Fill<int>(hatValues, -1);
        // These fields point to the driver's own arrays rather than copies, so anything the driver
        // stores in them shows here.
        accelerometers = hidDriver.accelerometers;
        gyroscopes = hidDriver.gyroscopes;
        touchpads = hidDriver.touchpads;
    }

    private void UpdateButtonValues()
    {
        if (buttonCount == 0) return;
        Rewired.HID.HIDButton[] a;
        int b;
        a = hidDriver.buttons;
        for (b = 0; b < buttonCount; b++)
        {
            // Index b follows the driver's button order, and the driver's timestamp is passed
            // along with each value.
            buttonLoopSet.SetValue(b, a[b].rawValue, a[b].timestamp);
        }
    }

    private void UpdateHatValues()
    {
        if (hatCount == 0) return;
        int a;
        for (a = 0; a < hatCount; a++)
        {
            // The hat element works out Angle from the raw value, and the result is cached in
            // hatValues for the HatValues property.
            hatElements[a].RawValue = (uint)hidDriver.hats[a].rawValue;
            hatValues[a] = hatElements[a].Angle;
        }
    }

    private void UpdateAxisValues()
    {
        if (axisCount == 0) return;
        int a;
        for (a = 0; a < axisCount; a++)
        {
            // Only the raw value is passed on; the element handles interpreting it using the
            // descriptor data it was built with.
            axisElements[a].RawValue = (uint)hidDriver.axes[a].rawValue;
        }
    }

    private HidAxisElement CreateAxisElement(Rewired.HID.HIDAxis axis)
    {
        if ((object)axis == null) return null;
        Rewired.HID.HIDControllerElement element = axis;
        // Passes on the element's descriptor fields, with an axis type looked up from its usage
        // page and usage.
        return new HidAxisElement(element.reportId, element.hidInfo.usagePage, element.hidInfo.usage, element.hidInfo.dataIndex, element.hidInfo.bitSize, element.hidInfo.logicalMin, element.hidInfo.logicalMax, element.hidInfo.physicalMin, element.hidInfo.physicalMax, element.hidInfo.units, element.hidInfo.unitsExp, 0, HidUsageMapper.GetAxisType(element.hidInfo.usagePage, element.hidInfo.usage));
    }

    private HidHatSwitchElement CreateHatElement(Rewired.HID.HIDHat hat)
    {
        if ((object)hat == null) return null;
        Rewired.HID.HIDControllerElement element = hat;
        // Takes the same descriptor fields as an axis, but no type is looked up.
        return new HidHatSwitchElement(element.reportId, element.hidInfo.usagePage, element.hidInfo.usage, element.hidInfo.dataIndex, element.hidInfo.bitSize, element.hidInfo.logicalMin, element.hidInfo.logicalMax, element.hidInfo.physicalMin, element.hidInfo.physicalMax, element.hidInfo.units, element.hidInfo.unitsExp, 0);
    }

    protected override void Dispose(bool disposing)
    {
        // The flag is set before the base call, so calling Dispose again does nothing and the base
        // runs once.
        if (disposed)
        {
            return;
        }
        disposed = true;
        base.Dispose(disposing);
    }
}
