/// <summary>
/// Record header whose byte size depends on the process pointer width.
/// </summary>
internal struct RecordHeader
{
    public ushort Tag;
    public ushort Flags;
    public int Length;
    public nint Handle;

    public static int HeaderSize
    {
        get
        {
            // Tag, Flags and Length take 8 bytes, and Handle adds 4 or 8.
            return 8 + System.IntPtr.Size;
        }
    }
}
