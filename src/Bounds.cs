/*
 * Four-int rectangle edges, laid out sequentially for native interop marshalling.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct Bounds
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
