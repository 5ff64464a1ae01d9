using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
struct HeaderBlock {
    public int X;
    public int Y;
    public int Z;
}
