/// <summary>
/// Declares only mutable fields: a slot array, size and edge values, a cursor, a version counter, a
/// native-sized handle, plus a nested header struct.
/// </summary>
internal class ResourceBuffer
{
    private BufferSlot[] slots;
    internal int Width;
    internal int Height;
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
    internal int Cursor;
    internal int Version;
    internal nint Handle;
    internal struct BufferHeader
    {
        public int Flags;
        public int Size;
        public int Offset;
        public int Length;
        public int Stride;
        public int Format;
        public int MipLevel;
        public int ArrayLayer;
        /// <summary>
        /// Native-sized, so the struct's size differs between 32-bit and 64-bit processes.
        /// </summary>
        public nint DataPointer;
    }
}
