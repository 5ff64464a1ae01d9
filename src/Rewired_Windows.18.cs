/*
 * Declares two device wrappers that are each constructed from a HandleKey passed to
 * GamingInputSourceBase, plus two fixed-layout structs whose field order and byte sizes are pinned
 * for interop marshaling.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal class ControllerDevice : GamingInputSourceBase {
    private static bool useWindowsMessageSource;
    private static PidVid[] devicesToMonitor;

    public static event Action<ControllerDevice> DeviceConnected;
    public static event Action<ControllerDevice> DeviceDisconnected;

    public ControllerDevice(HandleKey key) : base(key) { }
}

internal class DeviceIdentity : GamingInputSourceBase, IDeviceInfo {
    public DeviceIdentity(HandleKey key) : base(key) { }
}

/// <summary>
/// Sequential layout with Size = 32 matches the four 8-byte doubles exactly, so no trailing padding
/// is added.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 32)]
internal struct QuadDouble {
    public double X;
    public double Y;
    public double Z;
    public double W;
}

/// <summary>
/// The six doubles and the ulong take 56 bytes, leaving 8 of the fixed 64 for Buttons and its Pack
/// = 8 padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 64)]
internal struct GamepadState {
    public Rewired.Platforms.Microsoft.WindowsGamingInput.GamepadButtons Buttons;
    public double LeftTrigger;
    public double RightTrigger;
    public double LeftThumbX;
    public double LeftThumbY;
    public double RightThumbX;
    public double RightThumbY;
    public ulong Timestamp;
}
