/*
 * Plain HID device fields: vendor and product ids, usage page, usage and buffer pointer.
 */
using System;

internal struct HidDeviceDescriptor
{
    public int VendorId;
    public int ProductId;
    internal int UsagePage;
    internal int Usage;
    internal IntPtr Buffer;
}
