/// <summary>
/// Sequential-layout interop structs. One pairs a native handle with an event code, and the other
/// holds a pointer-sized length, an offset and a context pointer.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct NativeHandleInfo {
    public nint Handle;
    public int EventCode;
}
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct NativeBufferInfo {
    public nuint Length;
    public uint Offset;
    public nint Context;
}
