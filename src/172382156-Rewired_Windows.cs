/*
 * Declares shared enums, flag sets, plain structs, interfaces and delegates for controller and
 * device input, with no method bodies or logic. Types connect only by embedding one another as
 * fields, as in DeviceLookupRecord holding a DeviceLookupMode. Two structs use explicit layout so
 * that several fields share the same bytes. Enums marked Flags are meant to be combined with
 * bitwise OR. IDeviceSession extends IInputSource, so an implementer supplies both method sets.
 */
using System;

/// <summary>
/// Tag sits at offset 0 and Handle at offset 4, while Payload, Detail and Extra all start at offset
/// 8 and overlap. Writing one of those three overwrites the others. Nothing in this struct records
/// which of them was written last.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
internal struct ControllerStateUnion
{
	[System.Runtime.InteropServices.FieldOffset(0)]
	public int Tag;

	[System.Runtime.InteropServices.FieldOffset(4)]
	public SourceHandle Handle;

	[System.Runtime.InteropServices.FieldOffset(8)]
	public ShortcutData Payload;

	[System.Runtime.InteropServices.FieldOffset(8)]
	public ExtendedData Detail;

	[System.Runtime.InteropServices.FieldOffset(8)]
	public ControllerInfoBlock Extra;
}
/// <summary>
/// Members take the implicit values 0 through 3 in declaration order, so reordering them changes
/// stored DeviceLookupRecord.Source values.
/// </summary>
internal enum DeviceLookupMode
{
	Device,
	Byoffset,
	Byid,
	Byusage
}
/// <summary>
/// INVALID is -1 so the real axes run 0 to 5 and can index an array directly. MAX equals 6, the
/// count of real axes.
/// </summary>
internal enum GamepadAxis
{
	INVALID = -1,
	LEFTX,
	LEFTY,
	RIGHTX,
	RIGHTY,
	TRIGGERLEFT,
	TRIGGERRIGHT,
	MAX
}
internal enum InputDeviceKind
{
	Keyboard,
	Mouse,
	Joystick
}
/// <summary>
/// Backed by byte with explicit values 0 to 3, so it fits a one-byte field.
/// </summary>
internal enum ControllerElementType : byte
{
	Button = 0,
	Axis = 1,
	Hat = 2,
	Ball = 3
}
internal struct HardwareIdentity
{
	public ulong Serial;

	public ulong ProductCode;

	public HardwareVendorInfo Vendor;

	public uint Revision;
}
/// <summary>
/// The value is passed by ref, so the handler can change the caller's variable in place.
/// </summary>
internal delegate void RefValueHandler<T>(object obj, ref T value);
internal enum BatteryType : byte
{
	Disconnected,
	Wired,
	Alkaline,
	Nimh,
	/// <summary>
	/// Unknown is 255, well apart from the consecutive values 0 to 3 of the other members.
	/// </summary>
	Unknown = byte.MaxValue
}
/// <summary>
/// The Guid attribute fixes this interface's identifier. GetNativeHandle returns its handle through
/// the out parameter alongside a ComResult.
/// </summary>
[System.Runtime.InteropServices.Guid("00000000-0000-0000-C000-000000000046")]
internal interface INativeHandleProvider
{
	ComResult GetNativeHandle(ref Guid interfaceId, out nint handle);

	int AddReference();

	int ReleaseReference();
}
[System.Flags]
internal enum EffectUpdateFlags
{
	None = 0x0,
	IncludeNonStandard = 0x1,
	ModidyIfNeeded = 0x10
}
internal enum ConfigurationScope
{
	Configuration = 1,
	Overlay
}
/// <summary>
/// TSource is contravariant and must be a struct implementing IStateReader. MarshalFrom reads from
/// a raw pointer, so the caller must supply memory that the implementation can read.
/// </summary>
internal interface IStateWriter<TState, in TSource> where TState : struct where TSource : struct, IStateReader
{
	void Update(TSource source);

	void MarshalFrom(nint pointer);
}
internal interface IDeviceFilter
{
	InputSourceKind Provider
	{
		get;
	}

	bool IsMatch(string deviceName, string productName, string path, Rewired.PidVid pidVid);
}
/// <summary>
/// Pack = 2 caps field alignment at 2 bytes, so fields after the 2-byte char are not padded out to
/// wider boundaries.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct PackedInputRecord
{
	public ControllerEventKind Category;

	public char Code;

	public EventSourceInfo Timestamp;

	public EventTimeStamp Sample;

	public byte Flags;
}
internal enum UpdateMode
{
	Synchronous,
	Asynchronous
}
/// <summary>
/// AllExceptDelay is 0x1FF, the OR of Duration (0x1) through TypeSpecificParameters (0x100). All is
/// 0x3FF, which adds StartDelay (0x200). Start is 0x20000000 and NoRestart is 0x40000000.
/// NoDownload is the sign bit 0x80000000, written as a negative int.
/// </summary>
[System.Flags]
internal enum ForceEffectParameters
{
	Duration = 0x1,
	SamplePeriod = 0x2,
	Gain = 0x4,
	TriggerButton = 0x8,
	TriggerRepeatInterval = 0x10,
	Axes = 0x20,
	Direction = 0x40,
	Envelope = 0x80,
	TypeSpecificParameters = 0x100,
	StartDelay = 0x200,
	AllExceptDelay = 0x1FF,
	All = 0x3FF,
	Start = 536870912,
	NoRestart = 1073741824,
	NoDownload = -2147483648,
	None = 0x0
}
internal delegate void EventHandlerDelegate<TSender, TArgs>(TSender sender, TArgs args);
internal enum ConnectionType
{
	Unknown,
	USB,
	Bluetooth
}
internal struct DeviceLookupRecord
{
	internal int Tag;

	public int Primary;

	public int Secondary;

	public DeviceLookupMode Source;
}
internal struct IndexTriple
{
	public int First;

	public int Second;

	public int Third;
}
internal enum ControllerFilterKind
{
	Any,
	Gamepad = 1
}
/// <summary>
/// Default is 0, so it means no option bits are set and cannot be detected with a bitwise AND test.
/// </summary>
[System.Flags]
internal enum SaveOptions
{
	Default = 0x0,
	Overwrite = 0x1,
	OnlyCurrent = 0x2,
	DangerouslyCommitMerelyToDiskCache = 0x4,
	Consolidate = 0x8
}
/// <summary>
/// NoDownload is the sign bit, the same value as ForceEffectParameters.NoDownload.
/// </summary>
[System.Flags]
internal enum DownloadFlags
{
	Solo = 0x1,
	NoDownload = -2147483648,
	None = 0x0
}
internal interface IInputSource : IDisposable
{
	void SetUpdateLoop(Rewired.UpdateLoopType updateLoop);

	void UpdateFinished();

	void Acquire();

	void Unacquire();

	bool IsAttached();

	void SetWindowHandle(nint windowHandle);
}
/// <summary>
/// AllDevices is 0, so check for it with equality rather than an AND mask.
/// </summary>
[System.Flags]
internal enum DeviceEnumerationFlags
{
	AllDevices = 0x0,
	AttachedOnly = 0x1,
	ForceFeedback = 0x100,
	IncludeAliases = 0x10000,
	IncludePhantoms = 0x20000,
	IncludeHidden = 0x40000
}
/// <summary>
/// All three fields start at offset 0, so every field reinterprets the same bytes. Extra reads them
/// as three ints.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
internal struct ControllerDataUnion
{
	[System.Runtime.InteropServices.FieldOffset(0)]
	public ObjectInfo Payload;

	[System.Runtime.InteropServices.FieldOffset(0)]
	public ConditionBlock Detail;

	[System.Runtime.InteropServices.FieldOffset(0)]
	public IndexTriple Extra;
}
internal struct ControllerInfoBlock
{
	public int Major;

	public int Minor;

	public int Build;

	public ShapeDescriptor Capabilities;

	public CurveDescriptor Options;
}
internal struct DeviceInstanceInfo
{
	public nint Handle;

	public int Index;

	public int Generation;

	public nint Context;

	public Guid InstanceGuid;

	public int Offset;

	public int Reserved;
}
internal struct ControllerStatusFlags
{
	public bool IsConnected;

	public bool IsCharging;

	public bool IsFull;

	public uint Voltage;

	public uint Capacity;

	public bool IsPresent;
}
internal enum BatteryLevel : byte
{
	Empty,
	Low,
	Medium,
	Full
}
internal struct DeviceEventData
{
	public SourceHandle Source;

	public int Tag;

	public nint Context;

	public nint Reserved;
}
internal enum ControllerSourceMode
{
	k_EControllerSourceMode_None,
	k_EControllerSourceMode_Dpad,
	k_EControllerSourceMode_Buttons,
	k_EControllerSourceMode_FourButtons,
	k_EControllerSourceMode_AbsoluteMouse,
	k_EControllerSourceMode_RelativeMouse,
	k_EControllerSourceMode_JoystickMove,
	k_EControllerSourceMode_JoystickCamera,
	k_EControllerSourceMode_ScrollWheel,
	k_EControllerSourceMode_Trigger,
	k_EControllerSourceMode_TouchMenu
}
internal interface IDeviceSession : IDisposable, IInputSource
{
	void ConfigureDevice(nint handle, int primary, int secondary, int tertiary, double value);

	void SetPollRate(int rate);
}
internal enum ScalingMode : int
{
	Undefined,
	Integer,
	PowerOfTwo,
	FractionalOdd,
	FractionalEven
}
/// <summary>
/// Exclusive is 0, meaning no share bit is set. ShareRead | ShareWrite gives 3.
/// </summary>
[System.Flags]
internal enum FileShareMode : int
{
	Exclusive = 0x0,
	ShareRead = 0x1,
	ShareWrite = 0x2
}
internal struct NativeDeviceHandle
{
	public nint Handle;

	public uint Access;

	public nint Buffer;

	public nint Overlapped;

	public uint Flags;

	public HandleInfo Parameters;
}
[System.Flags]
internal enum ObjectDataFormat
{
	ObjectIds = 0x1,
	ObjectOffsets = 0x2,
	Cartesian = 0x10,
	Polar = 0x20,
	Spherical = 0x40,
	None = 0x0
}
/// <summary>
/// None is 0, so a default-initialised value means no button.
/// </summary>
internal enum GamepadButton
{
	None,
	XboxBack,
	XboxStart,
	XboxMenu,
	XboxView,
	XboxUp,
	XboxDown,
	XboxLeft,
	XboxRight,
	XboxA,
	XboxB,
	XboxX,
	XboxY,
	XboxLeftBumper,
	XboxLeftTrigger,
	XboxLeftStickButton,
	XboxRightBumper,
	XboxRightTrigger,
	XboxRightStickButton,
	XboxPaddle1,
	XboxPaddle2,
	XboxPaddle3,
	XboxPaddle4,
	Mode,
	Select,
	Menu,
	View,
	Back,
	Start,
	Options,
	Share,
	Up,
	Down,
	Left,
	Right,
	LetterA,
	LetterB,
	LetterC,
	LetterL,
	LetterR,
	LetterX,
	LetterY,
	LetterZ,
	Cross,
	Circle,
	Square,
	Triangle,
	LeftBumper,
	LeftTrigger,
	LeftStickButton,
	Left1,
	Left2,
	Left3,
	RightBumper,
	RightTrigger,
	RightStickButton,
	Right1,
	Right2,
	Right3,
	Paddle1,
	Paddle2,
	Paddle3,
	Paddle4,
	Plus,
	Minus,
	DownLeftArrow,
	DialLeft,
	DialRight,
	Suspension
}
internal enum FilterMode
{
	Default,
	NoFiltering,
	CustomFiltering
}
/// <summary>
/// No member equals 0, so default(CooperativeLevel) has no name. Exclusive and NonExclusive occupy
/// separate bits.
/// </summary>
[System.Flags]
internal enum CooperativeLevel
{
	Exclusive = 0x1,
	NonExclusive = 0x2,
	Foreground = 0x4,
	Background = 0x8,
	NoWinKey = 0x10
}
