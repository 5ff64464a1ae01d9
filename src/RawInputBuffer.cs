/// <summary>
/// Captures one Hid raw input event as a device handle, report size, report count and a pointer to
/// its bytes in a RawDataPool. The length is SizeHid times Count, so 3 reports of 8 bytes store 24
/// bytes; a zero length skips the pool, leaves the pointer zero and makes HasData false.
/// </summary>
internal struct RawInputBuffer
{
    public nint DeviceHandle;

    private nint dataPointer;

    private int dataLength;

    public int SizeHid;

    public int Count;

    internal unsafe RawInputBuffer(ref RawInputData input, RawDataPool pool)
    {
        DeviceHandle = input.Device.Handle;
        SizeHid = input.Data.Hid.SizeHid;
        Count = input.Data.Hid.Count;
        dataLength = SizeHid * Count;
        if (dataLength > 0)
        {
            fixed (void* rawData = &input.Data.Hid.RawData)
            {
                dataPointer = pool.Store((uint)dataLength, rawData);
            }
        }
        else
        {
            dataPointer = System.IntPtr.Zero;
        }
    }

    internal bool HasData
    {
        get
        {
            return dataLength > 0 && dataPointer != System.IntPtr.Zero;
        }
    }

    public nint DataPointer
    {
        get
        {
            return dataPointer;
        }
    }

    public int DataLength
    {
        get
        {
            return dataLength;
        }
    }
}
