/// <summary>
/// Presents HID game controllers as joysticks whose reports are decoded by a per-device driver
/// object. Alongside them are a native buffer sized for a fixed number of per-device structs and a
/// base record that places a HID control within a report. JoystickBase reads identity data from the
/// HidDevice once, at construction, and disposes the driver and the device. CustomDriverJoystick
/// sizes its element arrays from the driver's counts. On each UpdateValue call the driver parses a
/// report, and button, axis and hat values are then copied out of the driver's arrays.
/// </summary>
internal class RawDataBuffer : Rewired.Utils.Classes.Data.NativeBuffer
{
    private int maxDevices;

    private int structSize;

    public int MaxDevices
    {
        get
        {
            return maxDevices;
        }
    }

    public int StructSize
    {
        get
        {
            return structSize;
        }
    }

    /// <summary>
    /// The base buffer is given the product of the two sizes; for example, structSize 24 and
    /// maxDevices 8 give 24 * 8 = 192.
    /// </summary>
    public RawDataBuffer(int structSize, int maxDevices) : base(structSize * maxDevices)
    {
        this.structSize = structSize;
        this.maxDevices = maxDevices;
    }
}

/// <summary>
/// Reads identity data from a HidDevice once, at construction, and ties the lifetime of the driver
/// and the device to this object through the standard dispose pattern.
/// </summary>
internal abstract class JoystickBase : System.IDisposable, HidJoystick
{
    protected HidDevice deviceInfo;

    protected readonly string productName;

    protected readonly string devicePath;

    protected readonly int vendorId;

    protected readonly int productId;

    protected readonly System.Guid productGuid;

    protected readonly System.Guid hashGuid;

    protected readonly Rewired.Windows.RawInput.DeviceType rawDeviceType;

    protected readonly string serialNumber;

    protected Rewired.HID.Drivers.HIDDeviceDriver driver;

    protected Rewired.Controller.Extension controllerExtension;

    protected readonly string identifier;

    /// <summary>
    /// Private to this class, so derived classes keep their own flag for their own dispose logic.
    /// </summary>
    private bool disposed;

    public abstract void UpdateFinished();

    public abstract void Acquire();

    public abstract void Unacquire();

    public HidDevice HidDevice
    {
        get
        {
            return deviceInfo;
        }
    }

    public string ProductName
    {
        get
        {
            return productName;
        }
    }

    public int VendorId
    {
        get
        {
            return vendorId;
        }
    }

    public int ProductId
    {
        get
        {
            return productId;
        }
    }

    public System.Guid ProductGuid
    {
        get
        {
            return productGuid;
        }
    }

    public System.Guid HashGuid
    {
        get
        {
            return hashGuid;
        }
    }

    public Rewired.Windows.RawInput.DeviceType RawDeviceType
    {
        get
        {
            return rawDeviceType;
        }
    }

    /// <summary>
    /// Reads the device's live connection state, unlike the derived IsConnected, which only looks
    /// at element counts.
    /// </summary>
    public bool IsConnected2
    {
        get
        {
            return deviceInfo.IsConnected;
        }
    }

    public string DeviceKey
    {
        get
        {
            return deviceInfo.DeviceKey;
        }
    }

    public string Identifier
    {
        get
        {
            return identifier;
        }
    }

    public Rewired.HID.Drivers.HIDDeviceDriver Driver
    {
        get
        {
            return driver;
        }
    }

    public Rewired.Controller.Extension ControllerExtension
    {
        get
        {
            return controllerExtension;
        }
    }

    public virtual bool IsActive2
    {
        get
        {
            return !disposed;
        }
    }

    /// <summary>
    /// deviceInfo must be assigned first, because the DeviceKey property used for identifier reads
    /// it; productGuid and productName must also be set before identifier is built.
    /// </summary>
    public JoystickBase(HidDevice hidDevice)
    {
        deviceInfo = hidDevice;
        rawDeviceType = GetDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);
        productName = hidDevice.ReadProductName();
        // A null or empty name becomes "Unknown", so the identifier and ProductName always have a
        // non-empty name.
        if (string.IsNullOrEmpty(productName))
        {
            productName = "Unknown";
        }
        devicePath = hidDevice.DevicePath;
        vendorId = hidDevice.Attributes.VendorId;
        productId = hidDevice.Attributes.ProductId;
        serialNumber = hidDevice.ReadSerialNumber();
        productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(vendorId, productId);
        hashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(deviceInfo.InstanceId);
        identifier = MappingSerializer.CreateIdentifier(hidDevice, productGuid, productName, DeviceKey);
    }

    /// <summary>
    /// With no driver this does nothing; derived classes call it before their own per-loop work.
    /// </summary>
    public virtual void Update(Rewired.UpdateLoopType loopType)
    {
        if (driver != null)
        {
            driver.Update(loopType);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~JoystickBase()
    {
        Dispose(false);
    }

    /// <summary>
    /// When called from the finalizer (disposing false), the driver and device are left alone,
    /// since they may already have been finalized; the flag is set either way, so a later call
    /// returns at once.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        if (disposing)
        {
            if (driver != null)
            {
                driver.Dispose();
            }
            if (deviceInfo != null)
            {
                deviceInfo.Dispose();
            }
        }
        disposed = true;
    }

    /// <summary>
    /// Only usage page 1 is recognised; for example, page 1 with usage 5 gives Gamepad, and page 12
    /// gives Unknown whatever the usage.
    /// </summary>
    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage)
    {
        if (usagePage != 1)
        {
            return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
        switch (usage)
        {
            case 4:
                return Rewired.Windows.RawInput.DeviceType.Joystick;
            case 5:
                return Rewired.Windows.RawInput.DeviceType.Gamepad;
            case 6:
                return Rewired.Windows.RawInput.DeviceType.Keyboard;
            case 2:
                return Rewired.Windows.RawInput.DeviceType.Mouse;
            case 8:
                return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
            default:
                return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
    }
}

/// <summary>
/// A joystick whose element layout and report parsing come entirely from a HIDDeviceDriver; this
/// class mirrors the driver's parsed values into its button set, axis elements and hat angles.
/// </summary>
internal class CustomDriverJoystick : JoystickBase, System.IDisposable, HidJoystick, IUpdatableInput
{
    /// <summary>
    /// InputSource always returns this value.
    /// </summary>
    private const Rewired.InputSource CustomDriverInputSource = (Rewired.InputSource)49;

    private int joystickId;

    private HidSourceKind sourceKind;

    private nint nativeHandle;

    private Rewired.ButtonLoopSet buttons;

    private AxisElement[] axisElements;

    private HatSwitchElement[] hatElements;

    /// <summary>
    /// One angle per hat, filled from the hat elements in UpdateHats; set to -1 until the first
    /// report.
    /// </summary>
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

    private RawAxisReader axisReader;

    private bool disposed;

    public int DeviceIndex
    {
        get
        {
            return joystickId;
        }
    }

    public HidSourceKind Controls
    {
        get
        {
            return sourceKind;
        }
    }

    public nint NativeHandle
    {
        get
        {
            return nativeHandle;
        }
    }

    public bool[] ButtonStates
    {
        get
        {
            return buttons.Current.effectiveValue;
        }
    }

    /// <summary>
    /// Returns hatValues, the hat angles, not the axis elements' values.
    /// </summary>
    public int[] AxisValues
    {
        get
        {
            return hatValues;
        }
    }

    public int AxisCount
    {
        get
        {
            return axisCount;
        }
    }

    public int ButtonCount
    {
        get
        {
            return buttonCount;
        }
    }

    public int HatCount
    {
        get
        {
            return hatCount;
        }
    }

    /// <summary>
    /// True when the device has at least one button, axis or hat; it does not query the device
    /// itself.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            return buttonCount > 0 || axisCount > 0 || hatCount > 0;
        }
    }

    /// <summary>
    /// Depends only on the driver having vibration motors; Priority likewise returns the motor
    /// count, or 0 with no driver.
    /// </summary>
    public bool IsActive
    {
        get
        {
            if (driver == null)
            {
                return false;
            }
            return driver.VibrationMotorCount > 0;
        }
    }

    public int Priority
    {
        get
        {
            if (driver == null)
            {
                return 0;
            }
            return driver.VibrationMotorCount;
        }
    }

    public Rewired.InputSource InputSource
    {
        get
        {
            return CustomDriverInputSource;
        }
    }

    public AxisSourceBase Mapping
    {
        get
        {
            return axisReader;
        }
    }

    /// <summary>
    /// The driver must be assigned before CreateElements, which reads its counts and arrays;
    /// axisReader must exist before CreateElements adds axes to it, and Finish is called only after
    /// all axes are added.
    /// </summary>
    public CustomDriverJoystick(int joystickId, HidSourceKind joystickSourceType, nint joystickSourceHandle, HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler hidOutputReportHandler) : base(hidDevice)
    {
        this.driver = driver;
        outputReportHandler = hidOutputReportHandler;
        if (this.driver != null)
        {
            controllerExtension = this.driver.CreateControllerExtension();
        }
        this.joystickId = joystickId;
        sourceKind = joystickSourceType;
        nativeHandle = joystickSourceHandle;
        axisReader = new RawAxisReader();
        CreateElements();
        axisReader.Finish();
    }

    /// <summary>
    /// Runs the driver's update first, then switches the button set to this loop, then updates each
    /// gyroscope with the same loop type.
    /// </summary>
    public override void Update(Rewired.UpdateLoopType loopType)
    {
        base.Update(loopType);
        buttons.SetUpdateLoop(loopType);
        for (int i = 0; i < gyroscopeCount; i++)
        {
            gyroscopes[i].Update(loopType);
        }
    }

    /// <summary>
    /// Clears the per-frame was-true flags on the current button values, so it belongs after a
    /// frame's input has been read.
    /// </summary>
    public override void UpdateFinished()
    {
        buttons.Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// A zero or negative length is ignored. The driver parses the report before the copy steps
    /// run, so they read this report's values; the two reserved arguments are not used.
    /// </summary>
    public void UpdateValue(nint reportData, int reportLength, int reserved1, int reserved2, float timestamp)
    {
        if (reportLength <= 0)
        {
            return;
        }
        driver.ParseInputReport(reportData, reportLength, timestamp);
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

    public void SetJoystickId(int id)
    {
        joystickId = id;
    }

    private void CreateElements()
    {
        buttonCount = driver.ButtonCount;
        axisCount = driver.AxisCount;
        hatCount = driver.HatCount;
        accelerometerCount = driver.AccelerometerCount;
        gyroscopeCount = driver.GyroscopeCount;
        touchpadCount = driver.TouchpadCount;
        // The button set is built with the configured update loop and one slot per driver button.
        buttons = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, buttonCount);
        axisElements = new AxisElement[axisCount];
        hatElements = new HatSwitchElement[hatCount];
        hatValues = new int[hatCount];
        Rewired.Utils.ArrayTools.Fill<int>(hatValues, -1);
        // These are the driver's own arrays, shared by reference, so values the driver writes are
        // seen here without copying.
        accelerometers = driver.accelerometers;
        gyroscopes = driver.gyroscopes;
        touchpads = driver.touchpads;
        // Axis element i corresponds to driver.axes[i]; each element is also registered with
        // axisReader, which Mapping exposes.
        for (int i = 0; i < axisCount; i++)
        {
            axisElements[i] = CreateAxisElement(driver.axes[i]);
            axisReader.AddAxis(axisElements[i]);
        }
        for (int j = 0; j < hatCount; j++)
        {
            hatElements[j] = CreateHatElement(driver.hats[j]);
        }
    }

    private void UpdateButtons()
    {
        if (buttonCount == 0)
        {
            return;
        }
        Rewired.HID.HIDButton[] hidButtons = driver.buttons;
        for (int i = 0; i < buttonCount; i++)
        {
            // Each button gets the driver's raw value and timestamp for it.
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
            // The raw hat value is cast to uint and handed to the element, which provides the
            // Angle stored in hatValues.
            hatElements[i].RawValue = (uint)driver.hats[i].rawValue;
            hatValues[i] = hatElements[i].Angle;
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
            // Only the raw value is passed on; conversion is left to AxisElement, using the ranges
            // it was built with.
            axisElements[i].RawValue = (uint)driver.axes[i].rawValue;
        }
    }

    /// <summary>
    /// A null driver axis yields a null element; otherwise every field is copied from the axis's
    /// HID info, and the axis type comes from its usage page and usage.
    /// </summary>
    private AxisElement CreateAxisElement(Rewired.HID.HIDAxis axis)
    {
        if (axis == null)
        {
            return null;
        }
        return new AxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex, axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageHelper.GetAxisType(axis.hidInfo.usagePage, axis.hidInfo.usage));
    }

    private HatSwitchElement CreateHatElement(Rewired.HID.HIDHat hat)
    {
        if (hat == null)
        {
            return null;
        }
        return new HatSwitchElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex, hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0);
    }

    /// <summary>
    /// Keeps its own flag because the base flag is private; it is set before calling the base, so a
    /// repeated call returns before reaching the base.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        base.Dispose(disposing);
    }
}

/// <summary>
/// Immutable location of one HID control: the report it belongs to, its usage page and usage, and
/// its data index and bit size within that report.
/// </summary>
internal abstract class HidControl
{
    public readonly ushort usagePage;

    public readonly ushort usage;

    public readonly int dataIndex;

    public readonly int bitSize;

    public readonly byte reportId;

    public abstract void Clear();

    public HidControl(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize)
    {
        this.reportId = reportId;
        this.usagePage = usagePage;
        this.usage = usage;
        this.dataIndex = dataIndex;
        this.bitSize = bitSize;
    }
}
