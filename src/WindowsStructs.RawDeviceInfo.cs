using System;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;
using System.Runtime.InteropServices;


[StructLayout(LayoutKind.Sequential)]
internal struct RawDeviceInfo
{
    public int Size;
    public int Flags;
    public int Count;
    public RawDevicePayload Payload;
}
