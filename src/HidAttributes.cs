using System.Runtime.InteropServices;

/// <summary>
/// HIDD_ATTRIBUTES: Size must be set to the struct size before the query.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct HidAttributes
{
    public int Size;
    public ushort VendorId;
    public ushort ProductId;
    public ushort VersionNumber;
}
