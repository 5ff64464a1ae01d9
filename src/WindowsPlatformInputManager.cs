/*
 * Declares the shared types of a Windows input layer. The attribute-marked structs have fixed
 * memory layouts so they can be copied to and from native raw-input records. The enums name device
 * flags, commands and modes. The interfaces give devices a common lifecycle: process an update,
 * then finish it, acquire and release, and attach to a window.
 */
using System;
using Rewired;
using Rewired.Libraries.SharpDX.RawInput;

internal interface IValueHolder
{
	IDeviceMatcher Value
	{
		get;
		set;
	}
}

internal enum LayerKind
{
	/// <summary>
	/// Overlay takes the value 2 by implicit increment. default(LayerKind) is 0, which names no
	/// member.
	/// </summary>
	Configuration = 1,
	Overlay
}

/// <summary>
/// Pack = 2 lays the fields out in declared order with at most 2-byte alignment, so each offset
/// matches the native record; reordering or resizing any field shifts every later offset.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct KeyEventRecord
{
	public KeyHeader Header;
	public char Character;
	public KeyFlagSet KeyFlags;
	public PovDirection SourceKind;
	/// <summary>
	/// A byte rather than bool keeps this field one byte wide, since a bool field marshals as a
	/// 4-byte BOOL by default.
	/// </summary>
	public byte IsPressed;
}

[System.FlagsAttribute]
internal enum VoiceCapabilities : short
{
	None = 0,
	VoiceSupported = 4
}

[System.FlagsAttribute]
internal enum NameOptions
{
	Default = 0,
	NoName = 1,
	/// <summary>
	/// Default and None are both 0, so NoName can only be tested bitwise, as (options &amp; NoName)
	/// != 0.
	/// </summary>
	None = 0
}

internal enum JoystickObjectKind : byte
{
	Button,
	Axis,
	Hat,
	Ball
}

/// <summary>
/// Pack = 1 leaves no padding: MakeCode sits at offset 0 and Flags follows it directly at offset 2.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardData
{
	public short MakeCode;
	public ScanCodeFlags Flags;
	public short Reserved;
	public short VKey;
	public KeyState Message;
	public int ExtraInformation;
}

internal enum RawInputDeviceInfoCommand
{
	PreparsedData = 536870917,
	DeviceName = 536870919,
	DeviceInfo = 536870923
}

internal enum DeviceSearchMode
{
	Device,
	Byoffset,
	Byid,
	Byusage
}

[System.FlagsAttribute]
internal enum DeviceEnumerationFlags
{
	AllDevices = 0,
	AttachedOnly = 1,
	ForceFeedback = 256,
	IncludeAliases = 65536,
	IncludePhantoms = 131072,
	IncludeHidden = 262144
}

[System.FlagsAttribute]
internal enum SpatialQueryFlags
{
	None = 0,
	ObjectIds = 1,
	ObjectOffsets = 2,
	Cartesian = 16,
	Polar = 32,
	Spherical = 64
}

internal enum ShaderMinimumPrecision
{
	MinimumPrecisionDefault = 0,
	MinimumPrecisionFloat16 = 1,
	MinimumPrecisionFloat28 = 2,
	MinimumPrecisionReserved = 3,
	MinimumPrecisionSInt16 = 4,
	MinimumPrecisionUInt16 = 5,
	MinimumPrecisionAny16 = 240,
	MinimumPrecisionAny10 = 241
}

/// <summary>
/// All three members start at offset 0 and overlap, so the struct is as large as its biggest
/// member; writing one overwrites the others, and only the member matching the record's device type
/// holds valid data.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
internal struct InputUnion
{
	[System.Runtime.InteropServices.FieldOffset(0)]
	public InputEventData Mouse;
	[System.Runtime.InteropServices.FieldOffset(0)]
	public RawKeyboardData Keyboard;
	[System.Runtime.InteropServices.FieldOffset(0)]
	public HidData Hid;
}

internal enum SteamControllerPad
{
	k_ESteamControllerPad_Left = 0,
	k_ESteamControllerPad_Right = 1
}

internal struct PointInt
{
	public int X;
	public int Y;
}

internal enum FilterMode
{
	Default,
	NoFiltering,
	CustomFiltering
}

internal enum DPadMode
{
	TwoWay = 0,
	FourWay = 1,
	EightWay = 2
}

internal enum HatDirection
{
	/// <summary>
	/// The values are single bits, so a diagonal is a sum such as Up | Right = 3; without a Flags
	/// attribute, ToString on 3 yields "3" rather than member names.
	/// </summary>
	None = 0,
	Up = 1,
	Right = 2,
	Down = 4,
	Left = 8
}

[System.FlagsAttribute]
internal enum MouseMoveFlags
{
	/// <summary>
	/// MoveRelative is 0, meaning the absence of MoveAbsolute; HasFlag(MoveRelative) is true for
	/// every value.
	/// </summary>
	MoveRelative = 0,
	MoveAbsolute = 1,
	VirtualDesktop = 2,
	AttributesChanged = 4,
	MoveNoCoalesce = 8
}

/// <summary>
/// The out modifier makes the delegate covariant, so a ValueFactory&lt;string&gt; can be used where
/// a ValueFactory&lt;object&gt; is expected.
/// </summary>
internal delegate T0 ValueFactory<out T0>();

internal delegate void PairHandler<T0, T1>(T0 paramT1, T1 paramT2);

internal interface IVibrationController : System.IDisposable
{
	int MotorCount
	{
		get;
	}
	bool IsSupported
	{
		get;
	}
	float GetVibration(int motorIndex);
	void SetVibration(int motorIndex, float amount, bool stopOtherMotors);
	void StopVibration();
	bool HasMotor(int motorIndex);
	float GetMotorLevel(int motorIndex);
	int GetMotorMode(int motorIndex);
	int GetMotorType(int motorIndex);
	void Attach(IVibrationController other);
	void Process(UpdateLoopType updateLoop);
	void Reset();
}

internal struct ConfigRecord
{
	public bool IsEnabled;
	public bool IsLocked;
	public bool IsDefault;
	public System.UInt32 Width;
	public System.UInt32 Height;
	public bool IsVisible;
}

internal interface IStateReader
{
	bool TryReadState(ref gjNllvelInfUfAdenItJaumvFGJk state);
}

internal struct ProfileRecord
{
	public System.Int32 Id;
	public System.Int32 Offset;
	public System.Int32 Length;
	public Vector Transform;
	public Quaternion Matrix;
}

internal struct ScreenRect2
{
	public System.Int32 Width;
	public System.Int32 Height;
	internal System.Int32 Left;
	internal System.Int32 Top;
	internal System.IntPtr Handle;
}

internal interface IInputDevice : System.IDisposable
{
	void Process(UpdateLoopType updateLoop);
	void UpdateFinished();
	void Acquire();
	void Unacquire();
	bool IsAttached();
	void SetWindow(System.IntPtr windowHandle);
}

internal interface IDirectDevice : System.IDisposable, IInputDevice
{
	void Configure(System.IntPtr handle, System.Int32 first, System.Int32 second, System.Int32 third, double weight);
	void SetLevel(System.Int32 level);
}
