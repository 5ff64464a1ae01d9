/*
 * Sequential interop struct counting axes, buttons, hats and POVs, plus usage page and usage.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceCaps
{
    public int Axes;
    public int Buttons;
    public int Hats;
    public int Povs;
    public int UsagePage;
    public int Usage;
}
