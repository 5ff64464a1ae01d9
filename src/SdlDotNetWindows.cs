/*
 * Declares types for native input handling: enums for controller kinds, connection and load
 * stages, button states and bit flags, an interface that input devices expose to an update loop,
 * callback delegates, and sequential-layout structs whose declared field order fixes their memory
 * layout. None of these types carry behavior.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.XInput;
using UnityEngine;
using Joystick = Rewired.Joystick;

internal delegate void VoidCallback();

/// <summary>
/// Backed by byte so it takes one byte inside packed structs such as DeviceInfo3; the values are
/// not contiguous, leaving 9, 10 and 12 to 18 unassigned.
/// </summary>
internal enum ControllerType : byte
{
    Gamepad = 1,

    Joystick = 2,

    Mouse = 3,

    Touch = 4,

    Pen = 5,

    Trackball = 6,

    Wheel = 7,

    Sensor = 8,

    Motion = 11,

    Custom = 19,
}

internal enum ConnectionState : int
{
    Disconnected = default,
    Connecting,
    Connected,
}

internal enum ActionFlags : int
{
    StepOne = 0x00000001,
    StepTwo = 0x00000002,
    FlagHigh = 0x00008000,
    ByteOne = 0x00000100,
    ByteTwo = 0x00000200,
    /// <summary>
    /// BytesLow equals ByteOne | ByteTwo (0x100 | 0x200 = 0x300), and NibbleMask 0xF00 covers
    /// ByteOne, ByteTwo and Kilo.
    /// </summary>
    BytesLow = 0x00000300,
    Kilo = 0x00000400,
    NibbleMask = 0x00000F00,
    FlagWide = 0x00010000,
}

internal interface IUpdatableInput : IDisposable, HidJoystick
{
	int DeviceIndex {
		get;
	}

	HidSourceKind Controls {
		get;
	}

	nint NativeHandle {
		get;
	}

	bool[] ButtonStates {
		get;
	}

	int[] AxisValues {
		get;
	}

	int AxisCount {
		get;
	}

	int ButtonCount {
		get;
	}

	int HatCount {
		get;
	}

	bool IsConnected {
		get;
	}

	bool IsActive {
		get;
	}

	int Priority {
		get;
	}

	AxisSourceBase Mapping {
		get;
	}

	Rewired.InputSource InputSource {
		get;
	}

	void SetJoystickId(int p0);

	void UpdateValue(nint p0, int p1, int p2, int p3, float p4);
}

/// <summary>
/// StdCall sets the calling convention that native code uses when it invokes this delegate; the
/// arguments take the window-procedure shape of handle, message, wParam and lParam.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate nint RawInputCallbackHolder(nint hWnd, uint msg, nint wParam, nint lParam);

internal enum LoadStage : int
{
    Unset = 0, 
    Start = 1, 
    Middle = 2, 
    Finish = 3, 
    Stop = 4, 
    Complete = 5, 
}

internal enum ButtonState : byte
{
    /// <summary>
    /// 0xFF lies outside the four states 0 to 3, so it cannot collide with any of them.
    /// </summary>
    Invalid = 0xFF, 
    Idle = 0x0,
    Pressed = 0x1,
    Held = 0x2,
    Released = 0x3,
}

internal enum DirectInputConstants
{
    Off = default,
    On,
}

internal enum DeviceChangeInfo : int
{
    Unset = default, 
    Single, 
    Double
}

[Flags]
internal enum FilterFlags : int
{
    None = default, 
    /// <summary>
    /// FlagsBoth is FlagLow | FlagMid, so HasFlag(FlagsBoth) is true only when both bits are set.
    /// </summary>
    FlagsBoth = 0x00000300, 
    FlagExtended = 0x00000400, 
    FlagLow = 0x00000100, 
    FlagMid = 0x00000200, 
}

[StructLayout(LayoutKind.Sequential)]
internal struct RangeDescriptor
{
    public ExtentInfo Extent;

    public int Start;

    public int Length;
}

[StructLayout(LayoutKind.Sequential)]
internal struct HandleRecord
{
    public nint Handle;

    public int Status;
}

[StructLayout(LayoutKind.Sequential)]
internal struct TaggedValue
{
    public int Tag;

    public PayloadData Payload;
}

[StructLayout(LayoutKind.Sequential)]
internal struct PacketHeader
{
    public int Id;

    public int Kind;

    public int Size;

    public InfoBlock Detail;
}

/// <summary>
/// Pack = 2 with two ushorts gives a 4-byte struct with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct ShortPair
{
    public ushort First;

    public ushort Second;
}

internal delegate void ActionHandler();

/// <summary>
/// Pack = 1 removes all padding, so the four ints occupy exactly 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct IntQuad
{
    public int Left;

    public int Top;

    public int Width;

    public int Height;
}

/// <summary>
/// Fields align to at most 2 bytes, so the one-byte Controller adds at most one padding byte before
/// Layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct DeviceInfo3
{
    public Rewired.Libraries.SharpDX.XInput.DeviceType Device;

    public ControllerType Controller;

    public LayoutInfo Layout;

    public PayloadData Data;

    public ShortPair Shape;
}
