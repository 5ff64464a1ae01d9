/// <summary>
/// Base record for a raw input device, holding its name, native handle and device class. Create
/// acts as the factory: it reads info.Type and builds a HidDevice2, KeyboardDevice or MouseDevice
/// from the same info, name and handle. Any other type throws InvalidOperationException with the
/// numeric type in the message, and GetDevices does not catch it.
/// </summary>
internal class RawInputDevice2
{
    private string name;

    private DeviceClass deviceType;

    private nint handle;

    public RawInputDevice2()
    {
    }

    internal RawInputDevice2(ref RawDeviceInfo info, string name, nint handle)
    {
        Name = name;
        Handle = handle;
        DeviceType = info.Type;
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public DeviceClass DeviceType
    {
        get
        {
            return deviceType;
        }
        set
        {
            deviceType = value;
        }
    }

    public nint Handle
    {
        get
        {
            return handle;
        }
        set
        {
            handle = value;
        }
    }

    internal static RawInputDevice2 Create(ref RawDeviceInfo info, string name, nint handle)
    {
        RawInputDevice2 result;
        switch (info.Type)
        {
        case DeviceClass.HumanInputDevice:
            result = new HidDevice2(ref info, name, handle);
            break;
        case DeviceClass.Keyboard:
            result = new KeyboardDevice(ref info, name, handle);
            break;
        case DeviceClass.Mouse:
            result = new MouseDevice(ref info, name, handle);
            break;
        default:
            throw new System.InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Unsupported Device Type [{0}]", (int)info.Type));
        }
        return result;
    }
}
