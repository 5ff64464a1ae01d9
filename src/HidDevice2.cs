/// <summary>
/// Holds the identifying data of one human input device: vendor, product and version numbers plus
/// usage page and usage, next to the name, handle and type kept by the base class. The internal
/// constructor fills each of these from the Hid part of a native device info record, while the
/// public parameterless one leaves them at their defaults until the setters are used.
/// </summary>
internal class HidDevice2 : RawInputDevice2
{
    private int vendorId;

    private int productId;

    private int versionNumber;

    private ButtonBlock usagePage;

    private InputEventModifier usage;

    public HidDevice2()
    {
    }

    internal HidDevice2(ref RawDeviceInfo info, string name, nint handle)
        : base(ref info, name, handle)
    {
        VendorId = info.Hid.VendorId;
        ProductId = info.Hid.ProductId;
        VersionNumber = info.Hid.VersionNumber;
        UsagePage = info.Hid.UsagePage;
        Usage = info.Hid.Usage;
    }

    public int VendorId
    {
        get
        {
            return vendorId;
        }
        set
        {
            vendorId = value;
        }
    }

    public int ProductId
    {
        get
        {
            return productId;
        }
        set
        {
            productId = value;
        }
    }

    public int VersionNumber
    {
        get
        {
            return versionNumber;
        }
        set
        {
            versionNumber = value;
        }
    }

    public ButtonBlock UsagePage
    {
        get
        {
            return usagePage;
        }
        set
        {
            usagePage = value;
        }
    }

    public InputEventModifier Usage
    {
        get
        {
            return usage;
        }
        set
        {
            usage = value;
        }
    }
}
