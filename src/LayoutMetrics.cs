/*
 * Sequential struct of six ints: four edges, then Width and Height, in that order.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct LayoutMetrics
{
    public int Left;

    public int Top;

    public int Right;

    public int Bottom;

    public int Width;

    public int Height;
}
