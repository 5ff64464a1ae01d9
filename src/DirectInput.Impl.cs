/// <summary>
/// Declares interop-facing types: the constants naming a native library and the StdCall convention,
/// a large data-format struct, many small structs and enums, some callback delegates and three
/// interfaces. The data-format struct's attributed fields fall into position, velocity,
/// acceleration and force blocks placed around fixed-size buffers. Several structs carry explicit
/// layout or size attributes and the enums fix their numbers, so reordering fields, resizing a
/// buffer or renumbering a member shifts every offset or value that readers of that memory rely on.
/// Only declarations appear here, with no method bodies and no mutable shared state.
/// </summary>
internal static class DirectInputBindings
{
    /// <summary>
    /// Being const, the string is copied into each use site when that site is compiled, so a change
    /// here reaches other assemblies only after they are rebuilt; consts are also what attribute
    /// arguments require.
    /// </summary>
    public const string LibraryName = "Rewired_DirectInput";

    /// <summary>
    /// A const enum value, so it can be passed as an attribute argument; calls must use a
    /// convention matching the native exports or the stack is unwound wrongly.
    /// </summary>
    public const System.Runtime.InteropServices.CallingConvention Convention =
        System.Runtime.InteropServices.CallingConvention.StdCall;
}

/// <summary>
/// No StructLayout appears, so the C# default of sequential layout applies and field order alone
/// sets the offsets. The private consts below are static and take no bytes. Adding up the fields
/// gives a 272-byte struct: 176 bytes for positions, points of view and buttons, then three 32-byte
/// blocks.
/// </summary>
[uHwoWFzXgHhMmVnKShtPHbYZaStz(yrIoYnuuVpZkPGQelJtcUKayiNkF.AbsoluteAxis)]
internal struct DeviceDataFormat
{
    /// <summary>
    /// Each of these three consts ORs the same Optional and AnyInstance members with one kind flag:
    /// Axis, PointOfViewController or Button.
    /// </summary>
    private const SBgCiXgUYzMrBAKimxFgjcthAaBfb AxisFlags = SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional;

    private const SBgCiXgUYzMrBAKimxFgjcthAaBfb PovFlags = SBgCiXgUYzMrBAKimxFgjcthAaBfb.PointOfViewController | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional;

    private const SBgCiXgUYzMrBAKimxFgjcthAaBfb ButtonFlags = SBgCiXgUYzMrBAKimxFgjcthAaBfb.Button | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional;

    /// <summary>
    /// The six scalar position fields sit at offsets 0, 4, 8, 12, 16 and 20. Each attribute takes a
    /// GUID string, the axis flag mix and the Position member. The same six GUID strings, in the
    /// same order, recur in the velocity, acceleration and force blocks, where only the final
    /// attribute argument differs.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e0-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public int PositionX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e1-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public int PositionY;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e2-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public int PositionZ;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f4-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public int PositionSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f5-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public int PositionSecondSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e3-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public int PositionRotationX;
    /// <summary>
    /// The count of 2 matches PositionBuffer's 8-byte size, two ints, covering offsets 24 to 31.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Position)] public PositionBuffer PositionArray;
    /// <summary>
    /// The count of 4 matches PointOfViewBuffer's 16 bytes, four ints at offsets 32 to 47. Unlike
    /// the axis fields, this attribute takes no final block argument.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f2-c9f3-11cf-bfc7-444553540000", 4, SBgCiXgUYzMrBAKimxFgjcthAaBfb.PointOfViewController | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional)] public PointOfViewBuffer PointOfViewArray;
    /// <summary>
    /// This attribute has no GUID string, only a count of 128, which matches ButtonBuffer's 128
    /// one-byte slots at offsets 48 to 175.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK(128, SBgCiXgUYzMrBAKimxFgjcthAaBfb.Button | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional)] public ButtonBuffer ButtonData;

    /// <summary>
    /// The velocity block starts at offset 176: six ints, then an 8-byte buffer ending at 207.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e0-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public int VelocityX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e1-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public int VelocityY;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e2-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public int VelocityZ;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f4-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public int VelocitySlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f5-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public int VelocitySecondSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e3-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public int VelocityRotationX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Velocity)] public VelocityBuffer VelocityArray;

    /// <summary>
    /// The acceleration block repeats the same 32-byte shape at offsets 208 to 239.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e0-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public int AccelerationX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e1-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public int AccelerationY;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e2-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public int AccelerationZ;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f4-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public int AccelerationSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f5-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public int AccelerationSecondSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e3-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public int AccelerationRotationX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Acceleration)] public AccelerationBuffer AccelerationArray;

    /// <summary>
    /// The force block covers offsets 240 to 271, the end of the struct.
    /// </summary>
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e0-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public int ForceX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e1-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public int ForceY;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e2-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public int ForceZ;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f4-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public int ForceSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02f5-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public int ForceSecondSlider;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e3-c9f3-11cf-bfc7-444553540000", SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public int ForceRotationX;
    [hrmuAnmMSkpxjKIuYeYpdYuufXRK("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, SBgCiXgUYzMrBAKimxFgjcthAaBfb.Axis | SBgCiXgUYzMrBAKimxFgjcthAaBfb.AnyInstance | SBgCiXgUYzMrBAKimxFgjcthAaBfb.Optional, eGqIBdvHNnUcvswHZMuoGGHlKknd.Force)] public ForceBuffer ForceArray;

    /// <summary>
    /// Each nested buffer declares a single field but sets an explicit Size. The bytes past that
    /// field have no name and can be reached only by pointer arithmetic from the field's address.
    /// UnsafeValueType marks the type as holding such an unchecked buffer.
    /// </summary>
    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
    public struct PointOfViewBuffer
    {
        /// <summary>
        /// Only the first 4 of the 16 bytes are named; slots one to three lie at byte offsets 4, 8
        /// and 12 from here.
        /// </summary>
        public int PovValue;
    }

    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    public struct ForceBuffer
    {
        /// <summary>
        /// The second int of this 8-byte buffer sits at byte offset 4 from this field.
        /// </summary>
        public int ForceValue;
    }

    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    public struct AccelerationBuffer
    {
        public int AccelerationValue;
    }

    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 128)]
    public struct ButtonBuffer
    {
        /// <summary>
        /// A single byte is named out of 128, so slot n is the byte at offset n from this field,
        /// for n from 0 to 127.
        /// </summary>
        public byte ButtonValue;
    }

    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    public struct PositionBuffer
    {
        public int PositionValue;
    }

    [System.Runtime.CompilerServices.UnsafeValueType]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    public struct VelocityBuffer
    {
        public int VelocityValue;
    }
}

/// <summary>
/// Pack = 1 removes all padding, so SecondaryEntry begins right after PrimaryEntry's last byte,
/// whatever the size of either type.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 0x1)]
internal struct InputPair
{
    public PowerSource PrimaryEntry;
    public FillLevel SecondaryEntry;
}

/// <summary>
/// Four ints in default sequential layout, 16 bytes, kept in the order Left, Top, Right, Bottom.
/// </summary>
internal struct ScreenBounds
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

internal struct Token
{
    public int Value;
}

/// <summary>
/// None is 0, so a default-initialised field of this type reads as None.
/// </summary>
internal enum InputApiKind
{
    None = 0,
    XInput = 1,
    WindowsGamingInput = 2
}

internal enum MovementMode
{
    Absolute = 0,
    Relative = 1
}

/// <summary>
/// Byte offsets into a state block: three 4-byte ints at 0, 4 and 8, then eight one-byte button
/// slots at 12 through 19, so the block spans 20 bytes.
/// </summary>
internal enum StateOffset
{
    X = 0,
    Y = 4,
    Z = 8,
    Buttons0 = 12,
    Buttons1 = 13,
    Buttons2 = 14,
    Buttons3 = 15,
    Buttons4 = 16,
    Buttons5 = 17,
    Buttons6 = 18,
    Buttons7 = 19
}

/// <summary>
/// Backed by short. None is 0, so a test such as (flags &amp; None) != 0 is never true; compare
/// with == None instead. KeyDown | Repeat gives 0x5.
/// </summary>
[System.Flags]
internal enum KeyEventFlags : short
{
    KeyDown = 0x1,
    KeyUp = 0x2,
    Repeat = 0x4,
    None = 0x0
}

internal enum ValueFormat
{
    Unknown = 0,
    UInt32 = 1,
    SInt32 = 2,
    Float32 = 3
}

internal enum DeviceCategory
{
    Joystick = 0,
    Gamepad = 1,
    Mouse = 2,
    Keyboard = 3
}

/// <summary>
/// The kind values within Mask are not independent bits: Acceleration 0x300 equals Position |
/// Velocity. Test them as (flags &amp; Mask) == value. For example, 0x8300 &amp; 0xf00 gives 0x300,
/// which is Acceleration, yet a HasFlag(Position) check would also pass for it.
/// </summary>
internal enum ObjectTypeFlags
{
    ForceFeedbackActuator = 0x1,
    ForceFeedbackTrigger = 0x2,
    Polled = 0x8000,
    Position = 0x100,
    Velocity = 0x200,
    Acceleration = 0x300,
    Force = 0x400,
    Mask = 0xf00,
    GuidIsUsage = 0x00010000
}

/// <summary>
/// Backed by byte. Any uses 0xFF, and One to Four run from 0 to 3, the same count as the four slots
/// in PointOfViewBuffer.
/// </summary>
internal enum PovSelector : byte
{
    Any = 0xFF,
    One = 0,
    Two = 1,
    Three = 2,
    Four = 3
}

/// <summary>
/// Each System member is 4 above its plain counterpart, for example KeyDown 0 and SystemKeyDown 4;
/// UnicodeCharacter 8 has no pair.
/// </summary>
internal enum KeyMessageKind
{
    KeyDown = 0,
    KeyUp = 1,
    Character = 2,
    DeadCharacter = 3,
    SystemKeyDown = 4,
    SystemKeyUp = 5,
    SystemCharacter = 6,
    SystemDeadCharacter = 7,
    UnicodeCharacter = 8
}

internal struct StatusEntry
{
    public int StatusCode;
    public EByVAlkqcfWmhSOeNHgpLgXrAAEZ StatusSource;
}

/// <summary>
/// With default layout the fields sit at offsets 0, 2 and 4, then Context at 8, giving 16 bytes in
/// a 64-bit process and 12 in a 32-bit one.
/// </summary>
internal struct ReportHeader
{
    public short Kind;
    public short Index;
    public int Timestamp;
    public nint Context;
}

/// <summary>
/// Two ints with Pack = 1, 8 bytes with no padding anywhere.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 0x1)]
internal struct Dimensions
{
    public int Width;
    public int Height;
}

internal struct DeviceStateEntry
{
    public IntVector3 Owner;
    public int FirstValue;
    public int SecondValue;
    public int ThirdValue;
}

internal enum DeviceFilter
{
    All = 0,
    Device = 1,
    Pointer = 2,
    Keyboard = 3,
    GameControl = 4
}

/// <summary>
/// These numbers differ from InputApiKind, where XInput is 1 rather than 3, so casting between the
/// two enums yields the wrong member.
/// </summary>
internal enum HidBackend
{
    None = 0,
    RawInput = 1,
    DirectInput = 2,
    XInput = 3,
    ManualHID = 4
}

/// <summary>
/// Context-free layout: a pointer-sized handle then an int, 16 bytes with 4 trailing padding bytes
/// in a 64-bit process and 8 bytes in a 32-bit one.
/// </summary>
internal struct NativeHandle
{
    public nint Handle;
    public int Flags;
}

/// <summary>
/// The explicit int base matches the default and keeps the members 4 bytes wide.
/// </summary>
internal enum RenderDeviceType : int
{
    Unknown = 0,
    Hardware = 1,
    Reference = 2,
    Null = 3,
    Software = 4,
    Warp = 5
}

internal enum AudioSessionState
{
    AudioSessionStateInactive = 0,
    AudioSessionStateActive = 1,
    AudioSessionStateExpired = 2
}

internal struct AudioSessionEntry
{
    public IntVector3 Device;
    public int Volume;
    public int PeakLevel;
}

/// <summary>
/// Numbering differs from DeviceFilter, where Keyboard is 3, not 1, so the two enums are not
/// interchangeable by cast.
/// </summary>
internal enum HidUsageKind
{
    Mouse = 0,
    Keyboard = 1,
    HumanInputDevice = 2
}

/// <summary>
/// A const, so its value of 100 is copied into callers when they are compiled.
/// </summary>
internal static class LimitConstants
{
    public const int
        DefaultCapacity =
            100;
}

/// <summary>
/// These three delegates share one signature but are distinct types, so an instance of one cannot
/// be assigned to another without wrapping it.
/// </summary>
internal delegate void NotifyHandler();
internal delegate void ResetCallback();
internal delegate void RefreshCallback();
/// <summary>
/// The in and out variance lets, for reference types, a TransformFunc&lt;object, string&gt; be used
/// where a TransformFunc&lt;string, object&gt; is expected.
/// </summary>
internal delegate T1 TransformFunc<in T0, out T1>(T0 input);

/// <summary>
/// The lookups by name differ in shape: GetDeviceByName returns one item, while GetDevicesByName
/// returns a sequence.
/// </summary>
internal interface IDeviceFinder
{
    bool ContainsDevice(string p0);

    zMnTBxgjEBHfEVnTbRhfyPtfXlAV GetDeviceByName(string p0);

    global::System.Collections.Generic.IEnumerable<zMnTBxgjEBHfEVnTbRhfyPtfXlAV> GetAllDevices();

    global::System.Collections.Generic.IEnumerable<zMnTBxgjEBHfEVnTbRhfyPtfXlAV> GetDevicesByName(string p0);

    /// <summary>
    /// The params form requires at least one int before the optional extras, so a call with no type
    /// arguments does not compile.
    /// </summary>
    global::System.Collections.Generic.IEnumerable<zMnTBxgjEBHfEVnTbRhfyPtfXlAV> GetDevicesByTypes(int p0, params int[] p1);

    /// <summary>
    /// Despite taking a single index, this returns a sequence rather than one item.
    /// </summary>
    global::System.Collections.Generic.IEnumerable<zMnTBxgjEBHfEVnTbRhfyPtfXlAV> GetDeviceAt(int p0);
}

/// <summary>
/// Extends IDisposable, so every implementation must also supply Dispose and can be used in a using
/// statement.
/// </summary>
internal interface IInputSource : System.IDisposable
{
    void OnUpdate(Rewired.UpdateLoopType p0);

    void Start();

    void Stop();

    void Reset();

    bool IsRunning();

    bool IsSameSource(IInputSource p0);

    void SetRumble(int p0, float p1, bool p2);

    void Refresh();
}

/// <summary>
/// Both members are read-only properties; Children returns an array, which callers can still modify
/// in place.
/// </summary>
internal interface IDeviceOwner
{
    yrIoYnuuVpZkPGQelJtcUKayiNkF Primary { get; }
    
    ooqljhjJyPbsosMiGeOaIBzcaEv[] Children { get; }
}

/// <summary>
/// Unknown is -1, so a default-initialised field reads as LocalUser (0), not Unknown; set Unknown
/// explicitly when the locality is not yet known.
/// </summary>
internal enum UserLocality
{
    Unknown = -1,
    LocalUser = 0,
    RemoteUser = 1,
    LocalGuest = 2,
    RemoteGuest = 3
}
