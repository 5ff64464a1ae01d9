/*
 * Declares the fixed-layout value types, interfaces and enums used to read raw input and device
 * data. Layout attributes on several structs fix where each field sits in memory, and explicit
 * unions lay several views over the same bytes. The interfaces set out lifecycle and polling calls
 * for input sources and devices, and the enums name codes, controls and options. No member here
 * holds logic.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Pack = 2 aligns each field to at most a 2-byte boundary, so offsets follow declaration order;
/// reordering fields or changing a field's type shifts every later field.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct PackedRecord {
	public ColorValue Color;
	public char Symbol;
	public ExtentInfo Extent;
	public ReservedBlock Reserved;
	public byte Kind;
}

/// <summary>
/// Pack = 1 leaves no padding, so each field starts right after the previous one and the struct's
/// size is the sum of its field sizes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardData {
	public short MakeCode;
	public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags Flags;
	public short Reserved;
	public short VirtualKey;
	public Rewired.Libraries.SharpDX.RawInput.KeyState Message;
	public int ExtraInformation;
}

/// <summary>
/// With no StructLayout attribute, a C# struct defaults to sequential layout with default packing,
/// so field order here still decides the byte layout.
/// </summary>
internal struct RawMouseData {
	public short Flags;
	public RawMouseData.ButtonData Buttons;
	public uint RawButtons;
	public int LastX;
	public int LastY;
	public uint ExtraInformation;

	/// <summary>
	/// Value spans four bytes while Flags and Data each cover two of them, so writing one member
	/// changes the others; on a little-endian machine, Value = 0x00050001 reads back as Flags = 1
	/// and Data = 5.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
	internal struct ButtonData {
		[System.Runtime.InteropServices.FieldOffset(0)]
		public int Value;
		[System.Runtime.InteropServices.FieldOffset(0)]
		public short Flags;
		[System.Runtime.InteropServices.FieldOffset(2)]
		public short Data;
	}
}

internal struct CapabilityFlags {
	public bool Supported;
	public bool Enabled;
	public bool Available;
	public uint Mask;
	public uint Value;
	public bool Required;
}

/// <summary>
/// Four ints with Pack = 1 give a 16-byte struct with fields at offsets 0, 4, 8 and 12.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct PackedInts {
	public int First;
	public int Second;
	public int Third;
	public int Fourth;
}

internal struct ArrayHeader {
	internal int Count;
	public int Capacity;
	internal nint Items;
	internal int ItemSize;
	internal nint Owner;
	internal int Flags;
}

internal struct DeviceHandleInfo {
	public int Size;
	public int Type;
	internal int Id;
	internal int Flags;
	internal nint Handle;
}

internal struct RawDeviceInfo {
	public ulong Handle;
	public ulong Identifier;
	public DeviceTag Tag;
	public uint Flags;
}

/// <summary>
/// Scalar, Vector and Extended all start at offset 8 and share the same bytes, so only the member
/// last written holds meaningful data; reading another reinterprets those bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
internal struct OverlayUnion {
	[System.Runtime.InteropServices.FieldOffset(0)]
	public int Type;
	[System.Runtime.InteropServices.FieldOffset(4)]
	public ColorRecord Color;
	[System.Runtime.InteropServices.FieldOffset(8)]
	public ScalarRecord Scalar;
	[System.Runtime.InteropServices.FieldOffset(8)]
	public VectorRecord Vector;
	[System.Runtime.InteropServices.FieldOffset(8)]
	public ExtendedInfo Extended;
}

internal struct ExtendedInfo {
	public int Id;
	public int Type;
	public int Value;
	public TimeStamp Time;
	public PointRecord Point;
}

internal struct SizePair {
	public int Width;
	public int Height;
}

internal struct BufferDescriptor {
	public nint Pointer;
	public uint Size;
	public nint Start;
	public nint End;
	public uint Count;
	public FlagRecord Flags;
}

internal struct SourceDescriptor {
	internal int Size;
	public int Offset;
	public int Id;
	public PropertyLookupMode Mode;
}

internal struct LocatedValue {
	public SourceDescriptor Source;
	public int Value;
}

/// <summary>
/// Implementers must also provide Dispose through IDisposable, alongside Activate, Deactivate and
/// Reset.
/// </summary>
internal interface IInputSource : System.IDisposable {
	void Initialize(Rewired.UpdateLoopType updateLoopType);
	void Activate();
	void Deactivate();
	void Reset();
	bool IsReady();
	bool Equals(IInputSource other);
	void Poll(int id, float deltaTime, bool force);
	void Flush();
}

internal interface IRefreshable {
	void Refresh();
}

internal delegate void VoidCallback();

/// <summary>
/// Mouse, Keyboard and Record all start at offset 0, so the union is as large as its largest
/// member, and which view is valid has to be known from outside this struct.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
internal struct RawInputUnion {
	[System.Runtime.InteropServices.FieldOffset(0)]
	public RawMouseData Mouse;
	[System.Runtime.InteropServices.FieldOffset(0)]
	public RawKeyboardData Keyboard;
	[System.Runtime.InteropServices.FieldOffset(0)]
	public MatrixRecord Record;
}

/// <summary>
/// Declared as a delegate, not an interface; the out modifier makes it covariant, so an
/// IFactory&lt;Derived&gt; can be used where an IFactory&lt;Base&gt; is expected.
/// </summary>
internal delegate T IFactory<out T>();

internal interface IInputDevice : System.IDisposable {
	void Update(Rewired.UpdateLoopType updateLoopType);
	void Connect();
	void Disconnect();
	void Clear();
	bool IsConnected();
	void SetHandle(nint handle);
}

internal interface IBindable {
	IBindingTarget Binding {
		get; set;
	}
}

/// <summary>
/// Device = 0 is the default value, so a new SourceDescriptor has Mode set to Device until
/// assigned.
/// </summary>
internal enum PropertyLookupMode {
	Device = 0,
	Byoffset = 1,
	Byid = 2,
	Byusage = 3,
}

internal enum RawInputDataCommand {
	Input = 268435459,
	Header = 268435461,
}

internal enum RawInputDeviceInfoCommand {
	PreparsedData = 536870917,
	DeviceName = 536870919,
	DeviceInfo = 536870923,
}

internal enum ElementType : byte {
	Button = 0,
	Axis = 1,
	Hat = 2,
	Ball = 3,
}

/// <summary>
/// AllDevices = 0 means no bits are set, so HasFlag(AllDevices) is true for every value; flags
/// combine with OR, e.g. AttachedOnly | IncludeHidden = 262145.
/// </summary>
[System.FlagsAttribute]
internal enum DeviceEnumFlags {
	AllDevices = 0,
	AttachedOnly = 1,
	ForceFeedback = 256,
	IncludeAliases = 65536,
	IncludePhantoms = 131072,
	IncludeHidden = 262144,
}

internal enum IoMode {
	NonOverlapped = 0,
	Overlapped = 1,
}

internal enum ShaderInputType {
	ConstantBuffer = 0,
	TextureBuffer = 1,
	InterfacePointers = 2,
	ResourceBindInformation = 3,
}

/// <summary>
/// Backed by a byte and ordered from Empty (0) to Full (3), so levels compare numerically, e.g. Low
/// &lt; Medium.
/// </summary>
internal enum BatteryLevel : byte {
	Empty = 0,
	Low = 1,
	Medium = 2,
	Full = 3,
}

internal enum ExecutionMode {
	Synchronous = 0,
	Asynchronous = 1,
}

internal enum ScopeKind {
	Local = 0,
	System = 1,
}

internal enum MinimumPrecision {
	MinimumPrecisionDefault = 0,
	MinimumPrecisionFloat16 = 1,
	MinimumPrecisionFloat28 = 2,
	MinimumPrecisionReserved = 3,
	MinimumPrecisionSInt16 = 4,
	MinimumPrecisionUInt16 = 5,
	MinimumPrecisionAny16 = 240,
	MinimumPrecisionAny10 = 241,
}

internal enum ControllerButton {
	None = 0,
	XboxBack = 1,
	XboxStart = 2,
	XboxMenu = 3,
	XboxView = 4,
	XboxUp = 5,
	XboxDown = 6,
	XboxLeft = 7,
	XboxRight = 8,
	XboxA = 9,
	XboxB = 10,
	XboxX = 11,
	XboxY = 12,
	XboxLeftBumper = 13,
	XboxLeftTrigger = 14,
	XboxLeftStickButton = 15,
	XboxRightBumper = 16,
	XboxRightTrigger = 17,
	XboxRightStickButton = 18,
	XboxPaddle1 = 19,
	XboxPaddle2 = 20,
	XboxPaddle3 = 21,
	XboxPaddle4 = 22,
	Mode = 23,
	Select = 24,
	Menu = 25,
	View = 26,
	Back = 27,
	Start = 28,
	Options = 29,
	Share = 30,
	Up = 31,
	Down = 32,
	Left = 33,
	Right = 34,
	LetterA = 35,
	LetterB = 36,
	LetterC = 37,
	LetterL = 38,
	LetterR = 39,
	LetterX = 40,
	LetterY = 41,
	LetterZ = 42,
	Cross = 43,
	Circle = 44,
	Square = 45,
	Triangle = 46,
	LeftBumper = 47,
	LeftTrigger = 48,
	LeftStickButton = 49,
	Left1 = 50,
	Left2 = 51,
	Left3 = 52,
	RightBumper = 53,
	RightTrigger = 54,
	RightStickButton = 55,
	Right1 = 56,
	Right2 = 57,
	Right3 = 58,
	Paddle1 = 59,
	Paddle2 = 60,
	Paddle3 = 61,
	Paddle4 = 62,
	Plus = 63,
	Minus = 64,
	DownLeftArrow = 65,
	DialLeft = 66,
	DialRight = 67,
	Suspension = 68,
}

/// <summary>
/// Exclusive = 0 is the absence of both share bits; ShareRead | ShareWrite = 3.
/// </summary>
[System.FlagsAttribute]
internal enum ShareMode {
	Exclusive = 0,
	ShareRead = 1,
	ShareWrite = 2,
}

/// <summary>
/// MAX equals the count of real axes, which run from 0 to 5, and INVALID (-1) falls outside that
/// range, so code that loops to MAX never meets it.
/// </summary>
internal enum GamepadAxis {
	INVALID = -1,
	LEFTX = 0,
	LEFTY = 1,
	RIGHTX = 2,
	RIGHTY = 3,
	TRIGGERLEFT = 4,
	TRIGGERRIGHT = 5,
	MAX = 6,
}

internal enum SteamControllerPad {
	k_ESteamControllerPad_Left = 0,
	k_ESteamControllerPad_Right = 1,
}

/// <summary>
/// Directions are distinct bits but the enum has no FlagsAttribute, so a combined value such as Up
/// | Right = 3 prints as "3" from ToString.
/// </summary>
internal enum HatDirection {
	None = 0,
	Up = 1,
	Right = 2,
	Down = 4,
	Left = 8,
}
