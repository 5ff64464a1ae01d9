/*
 * Declares the shared types of a Windows input layer. These are delegates for converters, raw
 * input delivery, window procedures and plain callbacks; interfaces for a force-feedback device
 * and an input provider; and enums and structs describing devices, buttons, effects, reports and
 * buffers. None of these types holds behavior or state, so the only rules they carry are their
 * numeric values, bit layouts and marshaling attributes. Enums marked Flags are meant to be
 * combined with bitwise OR, but not all of them use single-bit values throughout.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The in and out variance lets a converter over wider types stand in for a narrower one: a
/// ValueConverter&lt;object, string&gt; can be assigned to a ValueConverter&lt;string, object&gt;.
/// </summary>
internal delegate T1 ValueConverter<in T0, out T1>(T0 paramT1);
/// <summary>
/// All buffers arrive as bare IntPtr values, so marshaling copies nothing and checks no bounds.
/// indicesCount and rawInputDataSize are the only size information passed alongside them.
/// </summary>
internal delegate void RawInputCallback2(IntPtr rawInputHeaderIndices, IntPtr rawInputDataIndices, UInt32 indicesCount, IntPtr rawInputData, UInt32 rawInputDataSize);

internal interface IRefreshable
{
    void Refresh();
}

/// <summary>
/// Extends IDisposable, so implementers hold a device resource that Dispose releases. Start takes
/// separate enable switches and overlap modes for reading and writing, plus a share mode. The Read
/// methods report success as a bool and hand their bytes back through out parameters.
/// </summary>
internal interface IForceFeedbackDevice : IDisposable
{
	bool Start(bool readEnabled, OverlapMode readMode, bool writeEnabled, OverlapMode writeMode, FileShareMode shareMode);

	void Stop();

	RNagguckUPcDweGtkQRSXMfwVTpDB GetCurrentEffect();

	RNagguckUPcDweGtkQRSXMfwVTpDB GetEffect(int index);

	bool TryAttachEffect(RNagguckUPcDweGtkQRSXMfwVTpDB effect, int index);

	/// <summary>
	/// The reportId parameter defaults to 0 when the caller omits it.
	/// </summary>
	bool ReadReport(out byte[] data, int length, byte reportId = 0);

	string GetProductName();

	bool ReadDeviceState(out byte[] data);

	string GetInstanceName();

	bool ReadFeatures(out byte[] data);

	string GetDevicePath();

	bool ReadCalibration(out byte[] data);

	string GetSerialNumber();

	bool ReadStatus(out byte[] data);

	bool WriteReport(byte[] data);

	bool WriteBuffer(byte[] data, int length);

	bool ApplyForceEffect(FjHseCTBsETxCbBzhVNhAMPWoMZM effect, int index);

	mcmTvfPilMDUBwOPFcFhpVsyTQfj GetDeviceInfo();

	bool SendCommand(byte[] data, int length);
}

internal struct WrappedValue
{
    public int Value;
}

[Flags]
internal enum BufferFlags : int
{
    None = 0,
    ConstantBufferUserpacked = 1,
}

[Flags]
internal enum ReportWriteFlags : int
{
    None = 0,
    WriteDirect = 1,
    IgnoreExpectedReportSize = 2,
}

/// <summary>
/// Each member is one bit, so they combine freely; for example Userpacked | Used is 3.
/// </summary>
[Flags]
internal enum ParameterFlags : int
{
    None = 0,
    Userpacked = 1,
    Used = 2,
    InterfacePointer = 4,
    InterfaceParameter = 8,
}

/// <summary>
/// Size is a UIntPtr, so its width follows the process pointer size: 4 bytes in a 32-bit process
/// and 8 in a 64-bit one.
/// </summary>
internal struct HandleBuffer
{
    public UIntPtr Size;

    public uint Count;

    public System.IntPtr Handle;
}

internal enum ProviderKind : int
{
    SharpDX = 0,
}

/// <summary>
/// StdCall and the UnmanagedFunctionPointer attribute let an instance be marshaled to native code
/// as a window procedure. The managed delegate has to stay referenced for as long as native code
/// may call it, or the garbage collector can reclaim it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

internal enum InputDeviceKind2 : int
{
    Mouse = 0,
    Keyboard = 1,
    HumanInputDevice = 2,
}

internal enum DriverType : int
{
    Unknown = 0,
    Hardware = 1,
    Reference = 2,
    Null = 3,
    Software = 4,
    Warp = 5,
}

internal enum AudioSessionState : int
{
    AudioSessionStateInactive = 0,
    AudioSessionStateActive = 1,
    AudioSessionStateExpired = 2,
}

internal enum DeviceCategory : int
{
    Joystick = 0,
    Gamepad = 1,
    Mouse = 2,
    Keyboard = 3,
}

internal enum ScalarDataType : int
{
    Unknown = 0,
    UInt32 = 1,
    SInt32 = 2,
    Float32 = 3,
}

internal enum InputSourceKind : int
{
    None = 0,
    RawInput = 1,
    DirectInput = 2,
    XInput = 3,
    ManualHID = 4,
}

/// <summary>
/// Pack = 1 removes padding, so when marshaled the four int fields occupy exactly 16 bytes in the
/// order Type, Length, Sequence, Checksum.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ReportHeader
{
    public int Type;
    public int Length;
    public int Sequence;
    public int Checksum;
}

internal enum AxisMode : int
{
    Absolute = 0,
    Relative = 1,
}

internal delegate void NotifyCallback();

internal enum ControllerButton : int
{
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

internal enum GamepadControl : int
{
    None = 0,
    LeftStickX = 1,
    LeftStickY = 2,
    RightStickX = 3,
    RightStickY = 4,
    A = 5,
    B = 6,
    X = 7,
    Y = 8,
    Back = 9,
    Start = 10,
    Guide = 11,
    LeftShoulder = 12,
    RightShoulder = 13,
    LeftTrigger = 14,
    RightTrigger = 15,
    LeftStickButton = 16,
    RightStickButton = 17,
    DPadUp = 18,
    DPadRight = 19,
    DPadDown = 20,
    DPadLeft = 21,
}

/// <summary>
/// Each value is a single bit, and 1 &lt;&lt; 3 is not used. DeviceLost sets the sign bit through
/// an unchecked cast, so it is negative as an int. Test for it with bitwise AND rather than a
/// greater-than comparison.
/// </summary>
[Flags]
internal enum DeviceStatus : int
{
    Empty = 1,
    Stopped = 1 << 1,
    Paused = 1 << 2,
    ActuatorsOn = 1 << 4,
    ActuatorsOff = 1 << 5,
    PowerOn = 1 << 6,
    PowerOff = 1 << 7,
    SafetySwitchOn = 1 << 8,
    SafetySwitchOff = 1 << 9,
    UserSafetySwitchOn = 1 << 10,
    UserSafetySwitchOff = 1 << 11,
    DeviceLost = unchecked((int)0x80000000),
}

internal struct DeviceHandleInfo
{
	public System.Int32 Id;

	public int Width;

	public int Height;

	public System.IntPtr Handle;
}

internal enum AxisKind : int
{
    AbsoluteAxis = 1,
    RelativeAxis = 2,
}

[Flags]
internal enum ForceFeedbackCommand : int
{
    Reset = 1,
    StopAll = 2,
    Pause = 4,
    Continue = 8,
    SetActuatorsOn = 16,
    SetActuatorsOff = 32,
}

/// <summary>
/// Only the values from 512 up are single bits. The low values 1 to 5 are ordinals: Periodic (3)
/// has the same bits as ConstantForce | RampForce, so HasFlag(RampForce) is true for Periodic.
/// Hardware (255) covers the whole low byte, and All and None are both 0.
/// </summary>
[Flags]
internal enum ForceEffectType : int
{
    All = 0,
    ConstantForce = 1,
    RampForce = 2,
    Periodic = 3,
    Condition = 4,
    CustomForce = 5,
    Hardware = 255,
    Attack = 512,
    Fade = 1024,
    Saturation = 2048,
    TwoCoefficients = 4096,
    TwoSaturations = 8192,
    DeadBand = 16384,
    StartDelay = 32768,
    None = 0,
}

/// <summary>
/// Any wraps -1 into a byte, giving 255, which lies outside the 0 to 3 range of the numbered
/// directions.
/// </summary>
internal enum PovDirection : byte
{
    Any = unchecked((byte)-1),
    One = 0,
    Two = 1,
    Three = 2,
    Four = 3,
}

internal struct ObjectHeader
{
    public PointerState Descriptor;
    public int Index;
    public int Size;
}

internal enum ControllerType : int
{
    Joystick = 0,
    Gamepad = 1,
}

internal enum DeviceSubtype : int
{
    Gamepad = 0,
    Headset = 1,
}

internal enum GamepadBackend : int
{
    None = 0,
    XInput = 1,
    WindowsGamingInput = 2,
}

internal enum FocusChange : int
{
    None = 0,
    LostFocus = 1,
    GainedFocus = 2,
}

internal enum KeyEventKind : int
{
    KeyDown = 0,
    KeyUp = 1,
    Character = 2,
    DeadCharacter = 3,
    SystemKeyDown = 4,
    SystemKeyUp = 5,
    SystemCharacter = 6,
    SystemDeadCharacter = 7,
    UnicodeCharacter = 8,
}

internal enum TessellationDomain : int
{
    Undefined = 0,
    Isoline = 1,
    Triangle = 2,
    Quad = 3,
}

internal delegate void ActionCallback();

/// <summary>
/// Each value packs the major version into the top hex digit and the minor into the next, so 0xb100
/// is 11.1. As a result, numeric order matches version order.
/// </summary>
internal enum FeatureLevel : int
{
    Level_9_1 = 0x9100,
    Level_9_2 = 0x9200,
    Level_9_3 = 0x9300,
    Level_10_0 = 0xa000,
    Level_10_1 = 0xa100,
    Level_11_0 = 0xb000,
    Level_11_1 = 0xb100,
}

/// <summary>
/// Position, Velocity, Acceleration and Force share the bits selected by Mask (0xf00), so compare
/// (value &amp; Mask) against one of them. For example, 0x8301 (Polled | Acceleration |
/// ForceFeedbackActuator) masks to 0x300, which is Acceleration.
/// </summary>
internal enum ForceFeedbackUsage : int
{
    ForceFeedbackActuator = 1,
    ForceFeedbackTrigger = 2,
    Polled = 32768,
    Position = 0x100,
    Velocity = 0x200,
    Acceleration = 0x300,
    Force = 0x400,
    Mask = 0xf00,
    GuidIsUsage = 65536,
}

internal struct AxisFlags
{
    public bool IsInverted;

    public bool IsEnabled;
}

internal delegate void PairHandler<T0, T1>(T0 paramT1, T1 paramT2);

internal delegate void CompletionCallback();

internal struct BufferLayout
{
	public int Stride;

	public int Offset;

	public int Length;

	public int Capacity;

	public int Flags;

	public int Version;
}

internal delegate void ValueGetter<T0>(object obj, out T0 value);

internal struct KeyEventData
{
    public short Code;

    public short Modifiers;

    public int Timestamp;

    public IntPtr Extra;
}

internal struct ActuatorCapsData
{
	public int Flags;

	public int MinimumValue;

	public int MaximumValue;

	public int Resolution;

	public int Offset;

	public int Length;
}

/// <summary>
/// Members take implicit values in the order written, from None = 0 up to XINPUT_1_4 = 5.
/// </summary>
internal enum XInputVersion
{
	None,

	XINPUT_9_1_0,

	XINPUT_1_1,

	XINPUT_1_2,

	XINPUT_1_3,

	XINPUT_1_4
}

internal struct EffectEscape
{
	internal int Size;

	public int Flags;

	internal System.IntPtr Handle;

	internal int Offset;

	internal System.IntPtr Pointer;

	internal int Count;
}

internal struct EnvelopeData
{
	public int Index;

	public int Count;

	public int Flags;

	public fJXOFAekIUbBeZONnuPqKrEtQhOF Details;
}

/// <summary>
/// Unknown is set explicitly to -1, so the members after it count on from 0: LocalUser is 0 through
/// RemoteGuest at 3.
/// </summary>
internal enum UserKind
{
	Unknown = -1,
	LocalUser,
	RemoteUser,
	LocalGuest,
	RemoteGuest
}

internal struct HandleWithFlags
{
	public System.IntPtr Handle;

	public int Flags;
}

/// <summary>
/// Extends IDisposable. Update receives a Rewired.UpdateLoopType, so an implementation can tell
/// which update loop is calling it.
/// </summary>
internal interface IInputProvider : IDisposable
{
	void Update(Rewired.UpdateLoopType updateLoop);

	void Enable();

	void Disable();

	void Poll();

	bool IsConnected();
	/// <summary>
	/// IsSameAs compares against another provider through this same interface, so callers can check
	/// for a duplicate without knowing the concrete type.
	/// </summary>
	bool IsSameAs(IInputProvider other);

	/// <summary>
	/// motorIndex chooses the motor that receives the intensity, and exclusive is passed through as
	/// the third setting. ClearVibration takes no arguments at all.
	/// </summary>
	void SetVibration(int motorIndex, float intensity, bool exclusive);

	void ClearVibration();
}
