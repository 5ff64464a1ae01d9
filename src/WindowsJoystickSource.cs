/*
 * Declares fixed-layout data types for native interop (a report header, device entry and slot
 * records around a raw input record, and XInput device information) and enums for report offsets,
 * capability flags, connection states and hat directions; it defines no behavior.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Platforms.Windows;

/// <summary>
/// Pack = 1 leaves no padding, so the four int fields occupy exactly 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct InputReportHeader {
    public int Index;
    public int Count;
    public int Offset;
    public int Size;
}

internal enum ReportOffset {
    Start = 0,
    Buttons = 4,
    Axes = 8,
    Hats = 12,
    Pov = 13,
    Trigger = 14,
    Rumble = 15,
    Battery = 16,
    ForceFeedback = 17,
    Status = 18,
    Extra = 19,

}
[StructLayout(LayoutKind.Sequential)]
internal struct DeviceEntry {
    public RawInputRecord Device;
    public int Index;
    public int Flags;
    public int Status;
}
/// <summary>
/// Values combine bitwise, for example Read | Write gives 3.
/// </summary>
[Flags]
internal enum CapabilityFlags : short {
    Read = 1,
    Write = 2,
    Execute = 4,
    None = 0,
}
internal enum ConnectionState3 {
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,

}
[StructLayout(LayoutKind.Sequential)]
internal struct DeviceSlot {
    public RawInputRecord Device;
    public int Index;
    public int Status;
}
internal enum HatPosition {
    Center = 0,
    North = 1,
    NorthEast = 2,
    East = 3,
    SouthEast = 4,
    South = 5,
    SouthWest = 6,
    West = 7,
}
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct XInputDeviceInfo {
    public Rewired.Libraries.SharpDX.XInput.DeviceType DeviceKind;
    public PacketKind Gamepad;
    public VibrationState Vibration;
    public BatteryInfo Battery;
    public VersionPair ForceFeedback;
}
