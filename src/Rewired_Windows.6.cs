/*
 * Declares data layouts, a pointer callback, interface contracts and enumerations for input
 * handling; none of it runs on its own. Several structs use explicit field offsets so that
 * differently typed payloads share the same bytes, and only the member matching the active kind
 * holds meaningful data. The interfaces cover device matching, per-index reads of axes, buttons,
 * hats and balls, an update lifecycle, and haptic effects that extend that lifecycle.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using UnityEngine;

/// <summary>
/// Type sits at byte 0 ahead of the overlapping payloads, so read Type before choosing which
/// payload to read; the other payloads reinterpret the same bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct RawInputUnion
{
	[FieldOffset(0)]
	public int Type;

	/// <summary>
	/// Keyboard data starts at byte 4, while the mouse, HID and joystick payloads all start at byte
	/// 8, so writing any one of those three overwrites the other two.
	/// </summary>
	[FieldOffset(4)]
	public HVGNRotIFBQtDyaCGJpjEtolASIk KeyboardData;

	[FieldOffset(8)]
	public JBDHwSMIzUoWPzkNLFZKLFLPBCGO MouseData;

	[FieldOffset(8)]
	public JIuXTvELbDySGarHtgoDyUCEMezS HidData;

	[FieldOffset(8)]
	public yxtwHNndRIKKNzrkntWgIfwrGlqO JoystickData;
}

internal struct MouseInputData
{
	/// <summary>
	/// Whole overlays Low and High. On a little-endian machine, Whole = 0x00030001 reads back as
	/// Low = 1 and High = 3.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct PackedValue
	{
		[FieldOffset(0)]
		public int Whole;

		[FieldOffset(0)]
		public short Low;

		[FieldOffset(2)]
		public short High;
	}

	public short Count;

	public PackedValue Packed;

	public uint ButtonFlags;

	public int Delta;

	public int Offset;

	public uint Timestamp;
}

internal struct NativeWindowInfo
{
	public IntPtr Instance;

	public uint Size;

	public IntPtr Parent;

	public IntPtr Previous;

	public uint Attributes;

	public VYSlBfQcRMMkyOaXZGDwsFPAYegl Rect;
}

/// <summary>
/// All three members start at offset 0, so the struct is as large as its largest member and only
/// one view is valid at a time.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct ValueUnion
{
	[FieldOffset(0)]
	public MouseInputData MouseValue;

	[FieldOffset(0)]
	public xHacMXhTpLrowNbGMlBFKqzYAwdfb KeyboardValue;

	[FieldOffset(0)]
	public TripleInt HidValue;
}

/// <summary>
/// The payload arrives as a raw pointer, so a handler must run in an unsafe context to dereference
/// it.
/// </summary>
internal unsafe delegate void RawInputCallback(zRdEcXaPQbbUnCUdCgSLJFfVLzGOB* rawInput);

internal struct ContactRecord
{
	public PointerState State;

	public int Flags;
}

internal struct NativeHandleInfo
{
	public int Size;

	public int Kind;

	internal int Code;

	internal int Extra;

	internal IntPtr Handle;
}

internal struct PollingOptions
{
	public bool IsEnabled;

	public bool IsLocked;

	public bool IsVisible;

	public uint Width;

	public uint Height;

	public bool IsTopmost;
}

internal struct IndexPair
{
	public int OffsetX;

	public int OffsetY;
}

internal struct TripleInt
{
	public int First;

	public int Second;

	public int Third;
}

internal struct PointerState
{
	internal int Index;

	public int MinValue;

	public int MaxValue;

	public xSgEdQkltKUxBtrSOSCQrYVyxUQkA Details;
}

internal struct AxisSample
{
	public kuQEciilPuYuTGJpGelJFvDaraSXB Position;

	public float Pressure;

	public float Duration;

	public bool IsActive;
}

/// <summary>
/// Pack = 2 caps field alignment at two bytes, so larger fields can start on any even offset and
/// the layout differs from default packing.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct PackedInputEvent
{
	public TeGfcoIQujfPhsnDoJdtbcOYrHhG Header;

	public char Code;

	public NgHbPrEEYuaMshVpFMDzWXqEiTnYB Target;

	public YMFcUIeTreiwYjRjEEvCKebRUshQA Source;

	public byte Modifier;
}

[Guid("00000000-0000-0000-C000-000000000046")]
internal interface IComObject
{
	HResult QueryInterface(ref Guid riid, out IntPtr ppvObject);

	int AddReference();

	int Release();
}

internal interface IJoystickIdentifier
{
	KRvMEImXCBlvKohajrrqmMFpCKukA Source { get; }

	bool MatchesDevice(string hidDevicePath, string devicePath, string productNameString, PidVid pidVid);
}

internal interface IControllerDataSource : VjwxlrOSLnqtDBxGLmrFBMjGPiqS, IDisposable
{
	rqRasZADhxdLEhvHaKslpeWtCZpfc Controller { get; }

	float ReadAxis(int axisIndex);

	int CountButtons(int sliderIndex);

	bool HasButton(int buttonIndex);

	int ReadHat(int povIndex);

	Vector2 GetBallDelta(int axisIndex);
}

internal interface IInputUpdater : IDisposable
{
	void HandleUpdateLoop(UpdateLoopType updateLoop);

	void Start();

	void Stop();

	void Reset();

	bool IsReady();

	void SetHandle(IntPtr hidReportHandle);
}

internal interface IHapticDevice : IInputUpdater, IDisposable
{
	void StartEffect(IntPtr hidOutputReportHandle, int offset, int b0, int b1, double normalizedTime);

	void CancelEffect(int rumbleType);
}

internal interface IEventSink<T0, in T1> where T0 : struct where T1 : struct, pkPPhsTafSCRJpRbQSXfTrieLSqO
{
	void Accept(T1 reportData);

	void Reject(IntPtr reportPtr);
}

internal interface IRawInputFilter
{
	bool Filter(ref tDgSItSZWaVctdbglevvULuOrwCQ input);
}

internal interface IDeviceProvider
{
	IJoystickIdentifier Provider { get; set; }
}

internal delegate T0 ValueProducer<out T0>();

/// <summary>
/// None is 0, so test for playback with a bit check rather than equality; Playing | Emulated gives
/// 3.
/// </summary>
[Flags]
internal enum PlaybackFlags
{
	None = 0,
	Playing = 1,
	Emulated = 2
}

[Flags]
internal enum DeviceFilter
{
	/// <summary>
	/// AllDevices is 0, so HasFlag(AllDevices) is true for every value. AttachedOnly |
	/// ForceFeedback combines to 0x101.
	/// </summary>
	AllDevices = 0,
	AttachedOnly = 1,
	ForceFeedback = 0x100,
	IncludeAliases = 0x10000,
	IncludePhantoms = 0x20000,
	IncludeHidden = 0x40000
}

internal enum InputDeviceKind
{
	Keyboard,
	Mouse,
	Joystick
}

[Flags]
internal enum PositionFormat
{
	None = 0,
	ObjectIds = 1,
	ObjectOffsets = 2,
	Cartesian = 0x10,
	Polar = 0x20,
	Spherical = 0x40
}

[Flags]
internal enum NameFlags
{
	/// <summary>
	/// None and Default share the value 0, so they cannot be told apart.
	/// </summary>
	None = 0,
	Default = 0,
	NoName = 1
}

internal enum RawInputType
{
	Input = 268435459,
	Header = 268435461
}

internal enum JoystickElementType : byte
{
	Button,
	Axis,
	Hat,
	Ball
}

/// <summary>
/// Each direction is a distinct bit, so a diagonal such as Up | Right is 3.
/// </summary>
internal enum HatDirections
{
	None = 0,
	Up = 1,
	Right = 2,
	Down = 4,
	Left = 8
}

internal enum TaskStatus
{
	Idle,
	Working,
	Success,
	Fail
}

internal enum SettingsScope
{
	Configuration = 1,
	Overlay
}

/// <summary>
/// X, Y and Z are four bytes apart at 0, 4 and 8. Button0 through Button7 then take one byte each
/// from 12 to 19.
/// </summary>
internal enum MouseStateOffset
{
	X = 0,
	Y = 4,
	Z = 8,
	Button0 = 12,
	Button1 = 13,
	Button2 = 14,
	Button3 = 15,
	Button4 = 16,
	Button5 = 17,
	Button6 = 18,
	Button7 = 19
}

[Flags]
internal enum WindowMoveFlags
{
	/// <summary>
	/// MoveRelative is 0, so a relative move is signalled by MoveAbsolute being absent.
	/// </summary>
	MoveRelative = 0,
	MoveAbsolute = 1,
	VirtualDesktop = 2,
	AttributesChanged = 4,
	MoveNoCoalesce = 8
}

[Flags]
internal enum SessionFlags
{
	None = 0,
	Solo = 1,
	/// <summary>
	/// NoDownload uses the sign bit, so any value containing it is negative; Solo | NoDownload
	/// equals int.MinValue + 1.
	/// </summary>
	NoDownload = int.MinValue
}

internal enum SteamPadSide
{
	k_ESteamControllerPad_Left,
	k_ESteamControllerPad_Right
}

internal enum SteamAxisKind
{
	INVALID = -1,
	LEFTX = 0,
	LEFTY = 1,
	RIGHTX = 2,
	RIGHTY = 3,
	TRIGGERLEFT = 4,
	TRIGGERRIGHT = 5,
	/// <summary>
	/// MAX equals 6, the count of valid axes 0 through 5, and INVALID sits below that range.
	/// </summary>
	MAX = 6
}

[Flags]
internal enum FileShareMode
{
	/// <summary>
	/// Exclusive is 0, meaning no share bits are set; ShareRead | ShareWrite gives 3.
	/// </summary>
	Exclusive = 0,
	ShareRead = 1,
	ShareWrite = 2
}

[Flags]
internal enum MappingOptions
{
	None = 0,
	IncludeNonStandard = 1,
	ModidyIfNeeded = 0x10
}

internal enum LockMode
{
	Shared,
	Exclusive
}

internal enum BatteryLevel : byte
{
	Empty,
	Low,
	Medium,
	Full
}

internal enum OverlapMode
{
	NonOverlapped,
	Overlapped
}
