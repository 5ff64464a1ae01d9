
/// <summary>
/// Sequential layout keeps the field order as declared, so the struct can be passed to native code
/// that expects Payload followed by Size.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct HandleRecord
{
    public BufferHeader Payload;
    public int Size;
}
