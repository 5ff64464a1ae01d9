/*
 * Declares the contracts, callbacks, enums and fixed-layout structs that the input and
 * force-feedback layer passes between managed code and native calls. IDeviceSession is the one
 * behavioural type: it covers reading device data, querying names and identifiers, and sending
 * reports and effects, with results returned directly, through out parameters, or through a
 * CompletionCallback. The rest is data. DeviceObjectFormat's fields carry attributes that tag each
 * slot with an object kind, an instance count, flags and a motion component. ObjectOffset lists
 * byte offsets into that struct's first part.
 */
using System;
using System.Runtime.InteropServices;
/// <summary>
/// Methods prefixed Try return success as a bool and give any data through an out parameter.
/// WriteBufferAsync and StartEffect return nothing and report their outcome later through
/// CompletionCallback's bool.
/// </summary>
internal interface IDeviceSession : IDisposable
{
	void Acquire();
	void ConfigureEffect(DeviceObjectRef target, DeviceObjectRef source, EffectOptions options);
	void Unacquire();
	DeviceInfo GetCapabilities();
	void SetDataCallback(DataReceivedHandler callback);
	DeviceInfo GetObjectInfo(int index);
	void SetForceFeedbackConfig(ForceFeedbackConfig config);
	IDeviceEffect OpenEffect(int index);
	IDeviceEffect EnumerateEffects();
	/// <summary>
	/// When the caller omits reportId, it is passed as 0.
	/// </summary>
	bool TryReadBuffer(out byte[] buffer, byte reportId = 0);
	string GetProductName();
	bool TryGetProductId(out byte[] data);
	string GetInstanceName();
	bool TryGetHidPath(out byte[] data);
	string GetDriverName();
	bool TryGetGuidPath(out byte[] data);
	string GetInterfacePath();
	bool TryGetSerial(out byte[] data);
	void WriteBufferAsync(byte[] buffer, CompletionCallback callback);
	bool TrySendBuffer(byte[] buffer);
	/// <summary>
	/// The length is passed separately from the buffer, so it need not equal buffer.Length.
	/// </summary>
	bool TrySendReport(byte[] buffer, int length);
	void StartEffect(IDeviceEffect effect, CompletionCallback callback);
	bool TryStopEffect(IDeviceEffect effect);
	bool TrySetEffectParameters(IDeviceEffect effect, int parameters);
	bool TrySendOutputReport(Rewired.HID.OutputReport report);
	IDeviceEffect CreateEffect();
	bool TryWriteReport(byte[] report);
}
internal delegate void StateChangedHandler();
/// <summary>
/// None is 0, so default(FocusChange) means no change.
/// </summary>
internal enum FocusChange
{
	None,
	LostFocus,
	GainedFocus
}
/// <summary>
/// Pack = 1 asks for the fields to be laid out with no alignment padding between them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ReportPair
{
	public IDeviceReport ReportSource;
	public ReportPayload Payload;
}
/// <summary>
/// Backed by a byte. One to Four map to 0 through 3, and Any is 255, outside that range.
/// </summary>
internal enum PovPosition : byte
{
	Any = byte.MaxValue,
	One = 0,
	Two = 1,
	Three = 2,
	Four = 3
}
/// <summary>
/// Numbering starts at 1, so default(AxisMode), which is 0, matches no named member.
/// </summary>
internal enum AxisMode
{
	AbsoluteAxis = 1,
	RelativeAxis = 2
}
/// <summary>
/// Each member is a distinct power of two, so they combine with OR. For example, Reset | StopAll is
/// 3, and Pause | SetActuatorsOff is 0x24.
/// </summary>
[Flags]
internal enum ForceEffectControl
{
	Reset = 1,
	StopAll = 2,
	Pause = 4,
	Continue = 8,
	SetActuatorsOn = 0x10,
	SetActuatorsOff = 0x20
}
/// <summary>
/// Two ushorts packed on 2-byte boundaries give a 4-byte struct, with Major at offset 0 and Minor
/// at offset 2.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WordPair
{
	public ushort Major;
	public ushort Minor;
}
internal enum AudioSessionState
{
	AudioSessionStateInactive,
	AudioSessionStateActive,
	AudioSessionStateExpired
}
/// <summary>
/// StdCall lets instances be marshaled as native callback pointers. A delegate handed to native
/// code must stay referenced from managed code for as long as native code may call it, or the
/// garbage collector can reclaim it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
internal static class DeviceLimits
{
	public const int MaxItemCount = 100;
}
internal struct BoolPair
{
	public bool IsRising;
	public bool IsFalling;
}
internal struct RawDeviceData
{
	public int Offset;
	public int Type;
	public int Instance;
	public IntPtr Extra;
}
/// <summary>
/// Fields are laid out in declaration order, so their position fixes each byte offset. PositionX
/// through PositionRotationZ sit at 0 to 20, PositionSliders at 24 to 31, PositionPointOfView at 32
/// to 47, and ButtonState at 48 to 175. These match the values in ObjectOffset. Reordering or
/// resizing a field shifts every later offset.
/// </summary>
[AxisModeAttribute(AxisMode.AbsoluteAxis)]
internal unsafe struct DeviceObjectFormat
{
	/// <summary>
	/// These constants equal the flag sets written out literally in each attribute below. Editing a
	/// constant does not change any attribute.
	/// </summary>
	private const ObjectAttributeFlags AxisFlags = ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional;
	private const ObjectAttributeFlags PovFlags = ObjectAttributeFlags.PointOfViewController | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional;
	private const ObjectAttributeFlags ButtonFlags = ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional;
	[DeviceObjectAttribute("a36d02e0-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public int PositionX;
	[DeviceObjectAttribute("a36d02e1-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public int PositionY;
	[DeviceObjectAttribute("a36d02e2-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public int PositionZ;
	[DeviceObjectAttribute("a36d02f4-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public int PositionRotationX;
	[DeviceObjectAttribute("a36d02f5-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public int PositionRotationY;
	[DeviceObjectAttribute("a36d02e3-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public int PositionRotationZ;
	/// <summary>
	/// The count argument 2 matches the fixed buffer length. The two must stay equal.
	/// </summary>
	[DeviceObjectAttribute("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Position)]
	public fixed int PositionSliders[2];
	[DeviceObjectAttribute("a36d02f2-c9f3-11cf-bfc7-444553540000", 4, ObjectAttributeFlags.PointOfViewController | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
	public fixed int PositionPointOfView[4];
	/// <summary>
	/// This attribute has no identifier string, only a count of 128 and button flags. Each button
	/// takes one byte, so button n is at offset 48 + n.
	/// </summary>
	[DeviceObjectAttribute(128, ObjectAttributeFlags.Button | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional)]
	public fixed byte ButtonState[128];
	/// <summary>
	/// The velocity block reuses the position block's identifier strings and flags and differs only
	/// in MotionComponents. It starts right after the buttons at 176 and spans 32 bytes to 207. The
	/// acceleration block then spans 208 to 239 and the force block 240 to 271, for a struct size
	/// of 272 bytes.
	/// </summary>
	[DeviceObjectAttribute("a36d02e0-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public int VelocityX;
	[DeviceObjectAttribute("a36d02e1-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public int VelocityY;
	[DeviceObjectAttribute("a36d02e2-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public int VelocityZ;
	[DeviceObjectAttribute("a36d02f4-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public int VelocityRotationX;
	[DeviceObjectAttribute("a36d02f5-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public int VelocityRotationY;
	[DeviceObjectAttribute("a36d02e3-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public int VelocityRotationZ;
	[DeviceObjectAttribute("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Velocity)]
	public fixed int VelocitySliders[2];
	[DeviceObjectAttribute("a36d02e0-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public int AccelerationX;
	[DeviceObjectAttribute("a36d02e1-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public int AccelerationY;
	[DeviceObjectAttribute("a36d02e2-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public int AccelerationZ;
	[DeviceObjectAttribute("a36d02f4-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public int AccelerationRotationX;
	[DeviceObjectAttribute("a36d02f5-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public int AccelerationRotationY;
	[DeviceObjectAttribute("a36d02e3-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public int AccelerationRotationZ;
	[DeviceObjectAttribute("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Acceleration)]
	public fixed int AccelerationSliders[2];
	[DeviceObjectAttribute("a36d02e0-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public int ForceX;
	[DeviceObjectAttribute("a36d02e1-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public int ForceY;
	[DeviceObjectAttribute("a36d02e2-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public int ForceZ;
	[DeviceObjectAttribute("a36d02f4-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public int ForceRotationX;
	[DeviceObjectAttribute("a36d02f5-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public int ForceRotationY;
	[DeviceObjectAttribute("a36d02e3-c9f3-11cf-bfc7-444553540000", ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public int ForceRotationZ;
	[DeviceObjectAttribute("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, ObjectAttributeFlags.Axis | ObjectAttributeFlags.AnyInstance | ObjectAttributeFlags.Optional, MotionComponents.Force)]
	public fixed int ForceSliders[2];
}
internal delegate void DataReceivedHandler(DeviceInfo data);
/// <summary>
/// Flags combine with OR. For example, Attached | ForceFeedback is 0x101. The values 0x10 through
/// 0x80 are not used by any member.
/// </summary>
[Flags]
internal enum DeviceFlags
{
	Attached = 1,
	PolledDevice = 2,
	Emulated = 4,
	PolledDataFormat = 8,
	ForceFeedback = 0x100,
	ForwardFeedbackAttack = 0x200,
	ForceFeedbackDate = 0x400,
	Saturation = 0x800,
	PositiveNegativeCoeeficients = 0x1000,
	PositiveNegativeSaturation = 0x2000,
	DeadBand = 0x4000,
	StartDelay = 0x8000,
	Alias = 0x10000,
	Phantom = 0x20000,
	Hidden = 0x40000
}
internal delegate void CompletionCallback(bool success);
/// <summary>
/// Backed by a byte, with gaps. 0, 9, 10 and 12 through 18 have no names, and casting such a byte
/// gives an unnamed enum value.
/// </summary>
internal enum JoystickSubType : byte
{
	Gamepad = 1,
	Wheel = 2,
	ArcadeStick = 3,
	FlightStick = 4,
	DancePad = 5,
	Guitar = 6,
	GuitarAlternate = 7,
	DrumKit = 8,
	GuitarBass = 11,
	ArcadePad = 19
}
/// <summary>
/// Byte offsets into DeviceObjectFormat. Buttons follow Button n = 48 + n, so Button31 is 79, yet
/// only 32 buttons are named although the format holds 128. Sliders and points of view are declared
/// last but sit numerically between the rotation axes and the buttons.
/// </summary>
internal enum ObjectOffset
{
	XAxis = 0,
	YAxis = 4,
	ZAxis = 8,
	XAxisRotation = 12,
	YAxisRotation = 16,
	ZAxisRotation = 20,
	Button0 = 48,
	Button1 = 49,
	Button2 = 50,
	Button3 = 51,
	Button4 = 52,
	Button5 = 53,
	Button6 = 54,
	Button7 = 55,
	Button8 = 56,
	Button9 = 57,
	Button10 = 58,
	Button11 = 59,
	Button12 = 60,
	Button13 = 61,
	Button14 = 62,
	Button15 = 63,
	Button16 = 64,
	Button17 = 65,
	Button18 = 66,
	Button19 = 67,
	Button20 = 68,
	Button21 = 69,
	Button22 = 70,
	Button23 = 71,
	Button24 = 72,
	Button25 = 73,
	Button26 = 74,
	Button27 = 75,
	Button28 = 76,
	Button29 = 77,
	Button30 = 78,
	Button31 = 79,
	Slider0 = 24,
	Slider1 = 28,
	PointOfView0 = 32,
	PointOfView1 = 36,
	PointOfView2 = 40,
	PointOfView3 = 44
}
internal struct DeviceCapabilities
{
	public int Axes;
	public int Buttons;
	public int PovHats;
	public int ForceEffects;
	public int FirmwareRevision;
	public int HardwareRevision;
}
/// <summary>
/// The in and out variance allows conversion between compatible instantiations. For example, a
/// ValueConverter&lt;object, string&gt; can be assigned to a ValueConverter&lt;string, object&gt;.
/// </summary>
internal delegate TOutput ValueConverter<in TInput, out TOutput>(TInput value);
/// <summary>
/// Groups an effect's integer timing and gain values with its EffectEnvelope.
/// </summary>
internal struct EffectDescriptor
{
	public int Gain;
	public int Duration;
	public int Delay;
	public EffectEnvelope Envelope;
}
/// <summary>
/// Pairs an integer index with a ButtonState value.
/// </summary>
internal struct EffectParameter
{
	public int Index;
	public ButtonState Settings;
}
