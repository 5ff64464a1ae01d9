/*
 * Declares plain data types with no behavior: fixed-layout structs whose field order and packing
 * decide their memory layout, enums with explicit numeric values, bit-flag enums meant to be
 * combined, and generic delegates. Nothing here holds shared state or needs calls in a particular
 * order.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Pack = 2 aligns each field to at most a 2-byte boundary, so reordering or resizing fields
/// changes every later offset in the native layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct InputStateHeader
{
	public InputStateFlags Flags;

	public char Symbol;

	public InputSourceKind Source;

	public InputOrigin Origin;

	public byte Repeat;
}

/// <summary>
/// With no attribute, a C# struct still defaults to sequential layout; the nint fields are
/// pointer-sized, so the struct is larger in a 64-bit process than in a 32-bit one.
/// </summary>
internal struct NativeWindowInfo
{
	public nint Handle;

	public uint Style;

	public nint ParentHandle;

	public nint OwnerHandle;

	public uint ExtendedStyle;

	public Rewired.Libraries.SharpDX.Point Location;
}

internal enum ConnectionState : byte
{
	Disconnected = 0,

	Connecting = 1,

	Connected = 2,

	Faulted = 3,

	/// <summary>
	/// byte.MaxValue is 255, the largest value the byte base type can hold.
	/// </summary>
	Unknown = byte.MaxValue
}

/// <summary>
/// Values jump by four up to Initialize and are consecutive after it, so comparing stages
/// numerically still follows declaration order.
/// </summary>
internal enum ProfileStage : int
{
	Start = 0,

	Load = 4,

	Prepare = 8,

	Initialize = 12,

	Configure = 13,

	Connect = 14,

	Bind = 15,

	Validate = 16,

	Execute = 17,

	Commit = 18,

	Complete = 19
}

[Flags]
internal enum AccessFlags : int
{
	Read = 1,

	Write = 2,

	Execute = 4,

	Delete = 8,

	/// <summary>
	/// ReadWrite is Read | Write; testing HasFlag(ReadWrite)
	/// matches only when both 1 and 2 are set.
	/// </summary>
	ReadWrite = Read | Write,

	Admin = 16,

	/// <summary>
	/// A zero member has no bits, so HasFlag(NoAccess) returns true for every value, including Read
	/// or Admin.
	/// </summary>
	NoAccess = 0
}

[Flags]
internal enum ModifierFlags2 : int
{
	None = 0,

	Shift = 1,

	Control = 2,

	Alt = 4,

	Meta = 8
}

internal enum Phase : int
{
	Idle = 0,

	Active = 1,

	Paused = 2,

	Stopped = 3
}

[Flags]
internal enum OptionFlags : int
{
	None = 0,

	Enabled = 1,

	/// <summary>
	/// Default and None share the value 0, so they compare equal, and formatting 0 can produce
	/// either name.
	/// </summary>
	Default = 0
}

/// <summary>
/// The out modifier makes the delegate covariant, so a ResultProvider&lt;string&gt; can be assigned
/// to a ResultProvider&lt;object&gt;.
/// </summary>
internal delegate TResult ResultProvider<out TResult>();

internal struct HardwareSnapshot
{
	public ulong Timestamp;

	public ulong Sequence;

	public SnapshotRegion Region;

	public uint Checksum;
}

internal enum ActivationMode : int
{
	Inactive = 0,

	Active = 1
}

[Flags]
internal enum TouchFlags : short
{
	Moved = 4,

	None = 0
}

/// <summary>
/// Pack = 1 removes all padding, so each field's offset is the sum of the sizes of the fields
/// before it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardEvent2
{
	public short MakeCode;

	public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags Flags;

	public short Reserved;

	public short VirtualKey;

	public Rewired.Libraries.SharpDX.RawInput.KeyState State;

	public int ExtraInfo;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ShellNotifyData
{
	public ConfigKey Key;

	public int Message;

	public nint WParam;

	public nint LParam;
}

internal enum ChannelKind : byte
{
	Unspecified = 0,

	Primary = 1,

	Secondary = 2,

	Auxiliary = 3
}

[Flags]
internal enum RenderOptions : int
{
	None = 0,

	Antialias = 1,

	Vsync = 16
}

internal enum ParserState : int
{
	Start = 0,

	Header = 1,

	Body = 2,

	Footer = 3,

	Token = 4,

	Value = 5,

	Separator = 6,

	Quoted = 7,

	Escaped = 8,

	Comment = 9,

	End = 10
}

internal struct AxisReading
{
	public ParserState Stage;

	public float Position;

	public float Velocity;

	public bool IsInverted;
}

internal interface IInputFilter
{
	bool TryFilter(ref FilterInput input);
}

[Flags]
internal enum SyncFlags : int
{
	None = 0,

	Read = 1,

	Write = 2
}

/// <summary>
/// Values run 0 to 57 with no gaps, so any int in that range casts to a named member.
/// </summary>
internal enum KeyCode2 : int
{
	Key00 = 0,

	Key01 = 1,

	Key02 = 2,

	Key03 = 3,

	Key04 = 4,

	Key05 = 5,

	Key06 = 6,

	Key07 = 7,

	Key08 = 8,

	Key09 = 9,

	Key10 = 10,

	Key11 = 11,

	Key12 = 12,

	Key13 = 13,

	Key14 = 14,

	Key15 = 15,

	Key16 = 16,

	Key17 = 17,

	Key18 = 18,

	Key19 = 19,

	Key20 = 20,

	Key21 = 21,

	Key22 = 22,

	Key23 = 23,

	Key24 = 24,

	Key25 = 25,

	Key26 = 26,

	Key27 = 27,

	Key28 = 28,

	Key29 = 29,

	Key30 = 30,

	Key31 = 31,

	Key32 = 32,

	Key33 = 33,

	Key34 = 34,

	Key35 = 35,

	Key36 = 36,

	Key37 = 37,

	Key38 = 38,

	Key39 = 39,

	Key40 = 40,

	Key41 = 41,

	Key42 = 42,

	Key43 = 43,

	Key44 = 44,

	Key45 = 45,

	Key46 = 46,

	Key47 = 47,

	Key48 = 48,

	Key49 = 49,

	Key50 = 50,

	Key51 = 51,

	Key52 = 52,

	Key53 = 53,

	Key54 = 54,

	Key55 = 55,

	Key56 = 56,

	Key57 = 57
}

/// <summary>
/// T1 is contravariant and TResult covariant, so a ResultSelector&lt;object, string&gt; can be used
/// where a ResultSelector&lt;string, object&gt; is expected.
/// </summary>
internal delegate TResult ResultSelector<in T1, out TResult>(T1 arg);

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct GamepadCapabilities
{
	public Rewired.Libraries.SharpDX.XInput.DeviceType Type;

	public GamepadSubtype Subtype;

	public TouchFlags Flags;

	public GamepadButtons Buttons;

	public GamepadTriggers Triggers;
}

internal enum RecordState : int
{
	Empty = 0,

	Pending = 1,

	Queued = 2,

	Running = 3,

	Done = 4,

	Cancelled = 5
}

internal enum MessageKind : int
{
	Unknown = 0,

	Request = 1,

	Response = 2,

	Notify = 3,

	Heartbeat = 4,

	Ack = 5,

	Error = 6,

	Close = 7
}

/// <summary>
/// Every member is a single bit, so members combine with | and are tested with &amp;; there is no
/// zero member, so default(WindowStyleFlags) has no name.
/// </summary>
[Flags]
internal enum WindowStyleFlags : int
{
	Bordered = 1,

	Resizable = 2,

	Titled = 4,

	Minimizable = 8,

	Maximizable = 256,

	Movable = 512,

	Closable = 1024,

	Topmost = 2048,

	Transparent = 4096,

	Shadowed = 8192,

	Focusable = 16384,

	Visible = 32768,

	Enabled = 65536,

	Disabled = 131072,

	Modal = 262144
}

internal delegate void DataHandler(HandlerData data);

internal enum ErrorCode2 : int
{
	Success = 0,

	Code04 = 4,

	Code08 = 8,

	Code12 = 12,

	Code16 = 16,

	Code20 = 20,

	Code48 = 48,

	Code49 = 49,

	Code50 = 50,

	Code51 = 51,

	Code52 = 52,

	Code53 = 53,

	Code54 = 54,

	Code55 = 55,

	Code56 = 56,

	Code57 = 57,

	Code58 = 58,

	Code59 = 59,

	Code60 = 60,

	Code61 = 61,

	Code62 = 62,

	Code63 = 63,

	Code64 = 64,

	Code65 = 65,

	Code66 = 66,

	Code67 = 67,

	Code68 = 68,

	Code69 = 69,

	Code70 = 70,

	Code71 = 71,

	Code72 = 72,

	Code73 = 73,

	Code74 = 74,

	Code75 = 75,

	Code76 = 76,

	Code77 = 77,

	Code78 = 78,

	Code79 = 79,

	/// <summary>
	/// Explicit values make declaration order irrelevant: Enum.GetValues still returns Code24
	/// through Code44 between Code20 and Code48.
	/// </summary>
	Code24 = 24,

	Code28 = 28,

	Code32 = 32,

	Code36 = 36,

	Code40 = 40,

	Code44 = 44
}

internal enum LogLevel : int
{
	Off = 0,

	Info = 1,

	Debug = 2
}

[StructLayout(LayoutKind.Sequential)]
internal struct BoundsRecord
{
	public MappedRecord Origin;

	public int Width;

	public int Height;
}
