/*
 * Defines the data shapes used to exchange input data with native code: packed structs with fixed
 * sizes that mirror unmanaged memory, bit-flag enums for filtering devices and device objects, and
 * the interfaces and base class through which input devices expose their state. Field order and
 * the declared Size and Pack values set the byte layout, so reordering fields changes what native
 * memory they map to.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// With Pack = 1 the three ints take bytes 0 to 11 with no padding, so Extra starts at offset 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16, Pack = 1)]
internal struct DeviceStateBlock2
{
	internal int Index;

	public int Status;

	public int Value;

	public ErrorInfo Extra;
}

[Flags]
internal enum DeviceFilter
{
	/// <summary>
	/// AllDevices sets no bits; other members combine with |, for example AttachedOnly |
	/// ForceFeedback gives 257.
	/// </summary>
	AllDevices = 0,
	AttachedOnly = 1,
	ForceFeedback = 256,
	IncludeAliases = 65536,
	IncludePhantoms = 131072,
	IncludeHidden = 262144
}

internal abstract class InputHandlerBase
{
	public abstract void ProcessInput(FrameCounterState frameState);

	public abstract void Reset();
}

/// <summary>
/// Three 4-byte ints with Pack = 1 fill exactly the declared 12 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12, Pack = 1)]
internal struct IntVector3
{
	public int X;

	public int Y;

	public int Z;
}

internal enum ControllerFilter
{
	Gamepad = 1,
	Any = 0
}

internal enum JoystickElementType : byte
{
	Button,
	Axis,
	Hat,
	Ball
}

[Flags]
internal enum MouseMoveFlags
{
	/// <summary>
	/// MoveRelative is zero, so it means MoveAbsolute is clear; HasFlag(MoveRelative) is true for
	/// every value.
	/// </summary>
	MoveRelative = 0,
	MoveAbsolute = 1,
	VirtualDesktop = 2,
	AttributesChanged = 4,
	MoveNoCoalesce = 8
}

internal interface IPointerMarshaller<TValue, in TChannels> where TValue : struct where TChannels : struct, IColorChannels
{
	void MarshalFrom(nint pointer);
}

[Flags]
internal enum DeviceAccessMode
{
	Exclusive = 0,
	ShareRead = 1,
	ShareWrite = 2
}

[Flags]
internal enum DeviceObjectFlags2
{
	All = 0,
	RelativeAxis = 1,
	AbsoluteAxis = 2,
	/// <summary>
	/// Axis is RelativeAxis | AbsoluteAxis, and Button below is PushButton | ToggleButton, so they
	/// match either kind.
	/// </summary>
	Axis = 3,
	PushButton = 4,
	ToggleButton = 8,
	Button = 12,
	PointOfViewController = 16,
	Collection = 64,
	NoData = 128,
	/// <summary>
	/// AnyInstance is 0xFFFF00, a mask over bits 8 to 23.
	/// </summary>
	AnyInstance = 16776960,
	ForceFeedbackActuator = 16777216,
	ForceFeedbackEffectTrigger = 33554432,
	Output = 268435456,
	VendorDefined = 67108864,
	Alias = 134217728,
	/// <summary>
	/// -2147483648 is int.MinValue, so only the sign bit is set and this overlaps no other member.
	/// </summary>
	Optional = -2147483648
}

internal enum OverlapMode
{
	NonOverlapped,
	Overlapped
}

internal interface IConfigurable
{
	ControllerDataStore Configuration { get; set; }
}

[StructLayout(LayoutKind.Sequential, Size = 16, Pack = 1)]
internal struct PackedStateBlock
{
	public int Mode;

	public int Count;

	public int Offset;

	public PlayerIdentity State;

	public ColorValue Slot;
}

[StructLayout(LayoutKind.Sequential, Size = 24, Pack = 1)]
internal struct NativeBufferHeader
{
	public DeviceKind Handle;

	public int Length;

	public nint BaseAddress;

	public nint Capacity;
}

internal enum ConnectionType
{
	Unknown,
	USB,
	Bluetooth
}

internal class DeviceEventArgs : EventArgs
{
	public ManagedResource Payload;
}

[Flags]
internal enum DeviceCapabilities3 : short
{
	VoiceSupported = 4,
	None = 0
}

[StructLayout(LayoutKind.Explicit, Size = 24, Pack = 1)]
internal struct RawValueUnion
{
	/// <summary>
	/// All three views start at offset 0 and share the same bytes, so writing one overwrites the
	/// others; AsStruct covers only the first 12 bytes.
	/// </summary>
	[FieldOffset(0)]
	public ByteArrayView AsBytes;

	[FieldOffset(0)]
	public WordArrayView AsWords;

	[FieldOffset(0)]
	public IntVector3 AsStruct;
}

internal interface IInputDevice2 : IDisposable, IDeviceContext
{
	int DeviceId { get; }

	InputMethod Layout { get; }

	bool[] ButtonStates { get; }

	int[] AxisValues { get; }

	int ButtonCount { get; }

	int AxisCount { get; }

	int HatCount { get; }

	bool IsConnected { get; }

	bool IsAcquired { get; }

	int Priority { get; }

	InputHandlerBase Handler { get; }

	global::Rewired.InputSource Source { get; }

	void SendReport(nint buffer, int reportId, int offset, int length, double duration);

	void SetMode(int mode);
}
