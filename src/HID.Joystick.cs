/*
 * Holds one HID joystick's state: construction turns the device's button and value caps into
 * button slots, axes and value buttons, and the properties expose their counts and states. Reports
 * arrive through the SourceAdapter or through the public UpdateValue. The public constructor
 * creates the adapter only for the Hid source type and wires it to OnReportReceived.
 */
using System;
using Rewired.Utils.Classes.Data;

internal partial class HidJoystick : DeviceBase, IDisposable, IDeviceSource, IPollable {

    /// <summary>
    /// Status code that the HidNative status calls are compared with to detect success.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int joystickId;
    private InputSourceType sourceType;
    private IntPtr sourceHandle;
    /// <summary>
    /// Report ID of each button slot, parallel to buttonUsages and buttonPressed and indexed by the
    /// same button index.
    /// </summary>
    private byte[] buttonReportIds;
    private bool[] buttonPressed;
    private Axis2[] axes;
    private ButtonElement[] buttonElements;
    private int[] lastValues;
    private int usageButtonCount;
    private int axisCount;
    private int buttonCount;
    private Rewired.ButtonLoopSet buttonLoopSet;
    private ButtonCapHolder[] buttonCapHolders;
    private ValueCapHolder[] valueCapHolders;
    /// <summary>
    /// One node per accepted value cap, in the same order as valueCapHolders, so a holder index is
    /// also a node index.
    /// </summary>
    private CapNode[] capNodes;
    private ushort[] buttonUsages;
    private SlotAxisSource slotAxisSource;
    private readonly SourceAdapter sourceAdapter;
    private readonly AList<HidNative.NativeValueCap> dataList = new AList<HidNative.NativeValueCap>();
    private NativeBuffer dataBuffer = new NativeBuffer(0);
    private bool disposed;

    public int JoystickId
    {
        get
        {
            return joystickId;
        }
    }

    public InputSourceType SourceType
    {
        get
        {
            return sourceType;
        }
    }

    public IntPtr SourceHandle
    {
        get
        {
            return sourceHandle;
        }
    }

    public bool[] ButtonStates
    {
        get
        {
            return this.buttonLoopSet.Current.effectiveValue;
        }
    }

    public int[] LastValues
    {
        get
        {
            return lastValues;
        }
    }

    /// <summary>
    /// Counts button-page usages from the button caps, not the value buttons, which ButtonCount
    /// reports.
    /// </summary>
    public int ValueCount
    {
        get
        {
            return usageButtonCount;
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

    public bool HasAnyInput
    {
        get
        {
            if(ValueCount <= 0)
            {
                return AxisCount > 0 || ButtonCount > 0;
            }
            return true;
        }
    }

    public bool SupportsLedControl
    {
        get
        {
            return false;
        }
    }

    public int VibrationMotorCount
    {
        get
        {
            return 0;
        }
    }

    public Rewired.InputSource DeviceSource
    {
        get
        {
            return Rewired.InputSource.HID;
        }
    }

    public IAxisSource ReportParserInstance
    {
        get
        {
            return slotAxisSource;
        }
    }

    public HidJoystick(int joystickId, InputSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice)
    {
        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;
        this.sourceHandle = joystickSourceHandle;
        // Must exist before InitializeElements, which registers every axis with it; Finish runs
        // only after all axes are added.
        this.slotAxisSource = new SlotAxisSource();
        InitializeElements();
        this.slotAxisSource.Finish();

        HidDeviceStatus.OpenDevice();
        if(!HidDeviceStatus.IsOpen) {
            Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        }

        // Only the Hid source type gets an adapter, sized to the device's input report byte
        // length; otherwise sourceAdapter stays null and Update skips polling.
        if(this.sourceType == InputSourceType.Hid) {
            this.sourceAdapter = new SourceAdapter(HidDeviceStatus.DevicePath, HidDeviceStatus.Capabilities.InputReportByteLength, DeviceName, new SourceAdapter.ReportHandler(OnReportReceived));
        }
    }

    /// <summary>
    /// Used by Create: builds the same elements but neither opens the device nor creates an
    /// adapter, and leaves the source handle at zero.
    /// </summary>
    private HidJoystick(int joystickId, InputSourceType joystickSourceType, HidDevice hidDevice) : base(hidDevice)
    {
        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;
        this.slotAxisSource = new SlotAxisSource();
        InitializeElements();
        this.slotAxisSource.Finish();
    }
}
