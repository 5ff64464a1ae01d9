/*
 * Declares the structs and flag enums used with native interop, so their field order, packing and
 * member values fix the layout and bits that other code reads. JoystickObjectOffset's byte offsets
 * follow JoystickAxisSet's field order, and some flag members are unions of others.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;

internal struct RawDeviceInfo
{
    // Fields
    public int VendorId;
    public int ProductId;
    public int Version;
    public IntPtr Handle;
}

[Flags]
internal enum ShaderParameterFlags {
    Userpacked = 1, // 0x1
    Used = 2, // 0x2
    InterfacePointer = 4, // 0x4
    InterfaceParameter = 8, // 0x8
    None = 0, // 0x0
}

internal struct ForceEffectParameters
{
    // Fields
    public EffectVector Direction;
    public float Gain;
    public float Duration;
    public bool IsEnabled;
}

internal struct ForceEnvelope
{
    // Fields
    public int MinForce;
    public int MaxForce;
    public int MinTime;
    public int MaxTime;
}

internal struct RawInputHeader
{
    // Fields
    public short DeviceType;
    public short Usage;
    public int Code;
    public IntPtr Handle;
}

internal struct ToggleState
{
    // Fields
    public bool IsPressed;
    public bool IsRepeating;
}

/// <summary>
/// Pack = 2 caps every field's alignment at two bytes, so changing Pack or the field order changes
/// the size and offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct KeyboardInputInfo
{
    // Fields
    public VirtualKeyCode VirtualKey;
    public char Character;
    public KeyStateFlags Flags;
    public ObjectSelector Modifier;
    public byte Extra;
}


/// <summary>
/// These are byte offsets into JoystickAxisSet. Its three 4-byte ints sit at 0, 4 and 8, so Button0
/// = Y + 8 = 12 starts right after Z. Button1 through Button7 then take 13 through 19, one byte
/// each.
/// </summary>
internal enum JoystickObjectOffset : int {
    X = 0,

    Y = 4,

    Z = 8,

    Button0 = Y + 8,

    Button1 = Button0 + 1,

    Button2 = Button0 + 2,

    Button3 = Button0 + 3,

    Button4 = Button0 + 4,

    Button5 = Button0 + 5,

    Button6 = Button0 + 6,

    Button7 = Button0 + 7,
}

[Flags]
internal enum InputRegistrationFlags : int {
    /// <summary>
    /// Remove uses bit 0 and the other flags use higher bits; NoLegacy's 0x30 is the union of
    /// Exclude 0x10 and PageOnly 0x20.
    /// </summary>
    Remove = 0x00000001,

    Exclude = 0x00000010,
    PageOnly = 0x00000020,
    NoLegacy = 0x00000030,

    InputSink = 0x00000100,

    CaptureMouse = 0x00000200,

    NoHotKeys = 0x00000200,

    AppKeys = 0x00000400,
    ExclusiveInputSink = 0x00001000,
    DeviceNotify = 0x00002000,
    None = 0,
}

[Flags]
internal enum DeviceListFlags : int {
    /// <summary>
    /// AllDevices is 0, the empty set, so it can't be detected by masking; it is the value left
    /// when no other flag is set.
    /// </summary>
    AllDevices = 0,
    AttachedOnly = 1,
    ForceFeedback = 256,
    IncludeAliases = 65536,
    IncludePhantoms = 131072,
    IncludeHidden = 262144,
}

/// <summary>
/// Pack = 1 removes all padding, so each field starts right after the one before. The short and int
/// fields take 2 and 4 bytes, and each enum field takes the size of its underlying type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardEvent
{
    // Fields
    public short MakeCode;//2
    public ScanCodeFlags ScanFlags;
    public short Reserved;//2
    public short KeyVirtualCode;//2
    public KeyState KeyMessage;
    public int ExtraInfo;//4
}

[Flags]
internal enum EffectParameterFlags : int {
    Duration = 0x00000001,
    SamplePeriod = 0x00000002,
    Gain = 0x00000004,
    TriggerButton = 0x00000008,
    TriggerRepeatInterval = 0x00000010,
    Axes = 0x00000020,
    Direction = 0x00000040,
    Envelope = 0x00000080,
    TypeSpecificParameters = 0x00000100,
    StartDelay = 0x00000200,
    /// <summary>
    /// AllExceptDelay 0x1FF is the OR of the nine bits from Duration through
    /// TypeSpecificParameters; All 0x3FF adds StartDelay 0x200.
    /// </summary>
    AllExceptDelay = 0x000001FF,
    All = 0x000003FF,
    /// <summary>
    /// Start, NoRestart and NoDownload use the top three bits, apart from the parameter bits;
    /// NoDownload's -2147483648 is 0x80000000, the sign bit of an int.
    /// </summary>
    Start = 0x20000000,
    NoRestart = 0x40000000,
    NoDownload = -2147483648,
    None = 0,
}

[Flags]
internal enum ShaderSamplerFlags : int {
    Userpacked = 1,
    ComparisonSampler = 2,
    TextureComponent0 = 4,
    TextureComponent1 = 8,
    /// <summary>
    /// TextureComponents 12 is TextureComponent0 (4) OR TextureComponent1 (8).
    /// </summary>
    TextureComponents = 12, // 0x0000000C

    Unused = 16, // 0x00000010
    None = 0,
}

/// <summary>
/// The field order gives the offsets listed in JoystickObjectOffset. X, Y, Button0 and Button1 lack
/// the Optional flag, and all the other fields carry it.
/// </summary>
[AxisKindAttribute(AxisKind.RelativeAxis)]
internal struct JoystickAxisSet
{
    // Fields
    [DeviceObjectAttribute(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", Flags = ObjectFlags.Axis | ObjectFlags.AnyInstance)]
    internal int X;
    [DeviceObjectAttribute(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", Flags = ObjectFlags.Axis | ObjectFlags.AnyInstance)]
    internal int Y;
    [DeviceObjectAttribute(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", Flags = ObjectFlags.Axis | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal int Z;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance)]
    internal byte Button0;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance)]
    internal byte Button1;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button2;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button3;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button4;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button5;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button6;
    [DeviceObjectAttribute(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button7;
}

internal struct DeviceObjectInfo
{
    // Fields
    public DeviceObjectInstance Object;
    public int Offset;
    public int Size;
}

internal enum ForceLevel : byte {
    Empty = 0,
    Low = 1,
    Medium = 2,
    Full = 3,
}

[Flags]
internal enum VoiceCapabilityFlags : short {
    VoiceSupported = 4,
    None = 0,
}

internal struct DeviceCapabilities
{
    // Fields
    public int MinX;
    public int MaxX;
    public int MinY;
    public int MaxY;
    public int MinZ;
    public int MaxZ;
}

internal static class ForceLimits {
    public const int MaxLevel = 100;
}

[Flags]
internal enum MotionFlags : int {
    None = 0,
    /// <summary>
    /// Acceleration 768 equals Position 256 OR Velocity 512, so a bit test against Acceleration
    /// also matches either of those alone; compare values exactly to single it out.
    /// </summary>
    Acceleration = 768,
    Force = 1024,
    Position = 256,
    Velocity = 512,
}

internal struct JoystickStateData
{
    // Fields
    public int X;
    public int Y;
    public int Z;
    public int RotationX;
    public int RotationY;
    public int RotationZ;
}

internal enum ObjectSelector : byte {
    Any = 255,
    One = 0,
    Two = 1,
    Three = 2,
    Four = 3,
}

internal enum AxisMode : int {
    Absolute = 0,
    Relative = 1,
}

internal struct ObjectFormatEntry
{
    // Fields
    internal int Type;
    public int Offset;
    internal IntPtr Pointer;
    internal int Length;
    internal IntPtr Data;
    internal int Flags;
}

internal enum AxisKind : int {
    /// <summary>
    /// No member is 0, so a default-initialized AxisKind holds an unnamed value.
    /// </summary>
    AbsoluteAxis = 1,
    RelativeAxis = 2,
}
