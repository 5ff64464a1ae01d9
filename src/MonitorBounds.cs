/*
 * Edge coordinates plus a pointer in sequential order; Right, Bottom and ExtraData are internal,
 * while Left and Top are public.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct MonitorBounds { 
    public int Left;
    public int Top;
    internal int Right;
    internal int Bottom;
    internal IntPtr ExtraData;
}
