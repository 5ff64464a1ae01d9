/*
 * Declares enums, layout-controlled structs, a COM-style base interface and two delegates, with no
 * method bodies and no shared state. Nothing here depends on call order. What matters is that the
 * member values and the field order and packing stay exactly as written, because the structs'
 * memory shape follows directly from them.
 */
using System;
using System.Runtime.InteropServices;

using Rewired.Libraries.SharpDX.RawInput;

/// <summary>
/// Values are explicit and not contiguous: 4, 5 and 27 have no member. Map keys by name, not by
/// offset from Digit0, because Digit0 + 9 gives 27, which is unnamed, while Digit9 is 28.
/// </summary>
internal enum KeyCode : int {
    None = 0,
    Escape = 1,
    Tab = 2,
    Enter = 3,
    Space = 6,
    Backspace = 7,
    Insert = 8,
    Delete = 9,
    Home = 10,
    End = 11,
    PageUp = 12,
    PageDown = 13,
    ArrowLeft = 14,
    ArrowRight = 15,
    ArrowUp = 16,
    ArrowDown = 17,
    Digit0 = 18,
    Digit1 = 19,
    Digit2 = 20,
    Digit3 = 21,
    Digit4 = 22,
    Digit5 = 23,
    Digit6 = 24,
    Digit7 = 25,
    Digit8 = 26,
    Digit9 = 28,
    KeyA = 29,
    KeyB = 30,
    KeyC = 31,
    KeyD = 32,
    KeyE = 33,
    KeyF = 34,
    KeyG = 35,
    KeyH = 36,
    KeyI = 37,
    KeyJ = 38,
    KeyK = 39,
    KeyL = 40,
}

/// <summary>
/// The default value of this enum is Idle, because it is 0.
/// </summary>
internal enum StatusKind : int {
    Idle = 0,
    Active = 1,
    Paused = 2,
    Failed = 3,
}

internal enum LoadState : int {
    Unloaded = 0,
    Loading = 1,
    Loaded = 2,
}

/// <summary>
/// With sequential layout, fields sit in declaration order. Each IntPtr is 4 bytes in a 32-bit
/// process and 8 bytes in a 64-bit one, so the struct's size and the offset of Context change with
/// bitness.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct InteropBuffer {
    public DataKind Header;
    public int Length;
    public IntPtr Handle;
    public IntPtr Context;
}

internal enum Priority : int {
    None = 0,
    Low = 1,
    BelowNormal = 2,
    Normal = 3,
    High = 4,
}

/// <summary>
/// Pack = 2 limits alignment to 2 bytes, so a field wider than 2 bytes may start at an offset that
/// is not a multiple of its size. Reordering fields shifts every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct ControlRecord {
    public ObjectTypeFlags Target;
    public char Flag;
    public InputFlags Mode;
    public HatPosition Options;
    public byte Level;
}

internal enum CommandCode : int {
    Nop = 0,
    Reset = 1,
    Start = 2,
    Stop = 3,
    Pause = 4,
    Resume = 5,
    Read = 6,
    Write = 7,
    Flush = 8,
    Seek = 9,
    Query = 10,
    Configure = 11,
    Enable = 12,
    Disable = 13,
    Bind = 14,
    Unbind = 15,
    Connect = 16,
    Disconnect = 17,
    Send = 18,
    Receive = 19,
    Lock = 20,
    Unlock = 21,
    Open = 22,
    Close = 23,
    Create = 24,
    Delete = 25,
    Update = 26,
    Refresh = 27,
    Validate = 28,
    Commit = 29,
    Rollback = 30,
    Measure = 31,
    Calibrate = 32,
    Encode = 33,
    Decode = 34,
    Compress = 35,
    Decompress = 36,
    Encrypt = 37,
    Decrypt = 38,
    Sign = 39,
    Verify = 40,
    Hash = 41,
    Allocate = 42,
    Release = 43,
    Copy = 44,
    Move = 45,
    Append = 46,
    Insert = 47,
    Remove = 48,
    Clear = 49,
    Find = 50,
    Sort = 51,
    Filter = 52,
    Map = 53,
    Reduce = 54,
    Merge = 55,
    Split = 56,
    Custom = 57,
}

internal enum ToggleState2 : int {
    Off = 0,
    On = 1,
}

[StructLayout(LayoutKind.Sequential)]
internal struct HeaderBlock {
    public int Version;
    public int Width;
    public int Height;
    public FormatKind Format;
    public ExtraData Extra;
}

/// <summary>
/// The three methods are declared in the same order as IUnknown's QueryInterface, AddRef and
/// Release, matching the Guid attribute.
/// </summary>
[Guid("00000000-0000-0000-C000-000000000046")]
internal interface IComObject {
    HResult QueryInterface(ref Guid interfaceId, out IntPtr instance);
    int AddReference();
    int Release();
}

internal enum ErrorFlag : int {
    None = 0,
    Minor = 1,
    Major = 2,
    Fatal = 3,
    Timeout = 4,
    Retry = 5,
    Cancelled = 6,
    Unknown = 7,
}

internal enum ConnectionState : int {
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Faulted = 3,
}

/// <summary>
/// Members are single bits and combine. For example, Shift | Control is 3 and Shift | Alt | Meta is
/// 13.
/// </summary>
[Flags]
internal enum Modifiers : int {
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Meta = 8,
}

internal enum AccessMode : int {
    None = 0,
    ReadOnly = 1,
    ReadWrite = 2,
}

/// <summary>
/// Two 4-byte ints with Pack = 1 give 8 bytes with Second at offset 4, the same as default packing.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedPair {
    public int First;
    public int Second;
}

/// <summary>
/// Pointer, Object and Header all start at offset 8 and share the same bytes, so writing one
/// overwrites the others. Only the member last written should be read. Integer and Flags keep their
/// own offsets, 0 and 4.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct ValueUnion {
    [FieldOffset(0)]
    public int Integer;
    [FieldOffset(4)]
    public DataKind Flags;
    [FieldOffset(8)]
    public DeviceDescriptor Pointer;
    [FieldOffset(8)]
    public ObjectData Object;
    [FieldOffset(8)]
    public HeaderBlock Header;
}

[Flags]
internal enum TraitFlags : int {
    Readable = 1,
    Writable = 2,
    None = 0,
}

/// <summary>
/// The out modifier makes the delegate covariant, so a ResultProvider&lt;string&gt; can be assigned
/// to a ResultProvider&lt;object&gt;.
/// </summary>
internal delegate TResult ResultProvider<out TResult>();

internal enum ErrorCode : int {
    InvalidArgument = 536870917,
    InvalidState = 536870919,
    NotSupported = 536870923,
}

[StructLayout(LayoutKind.Sequential)]
internal struct SizePair {
    public int Width;
    public int Height;
}

[StructLayout(LayoutKind.Sequential)]
internal struct TaggedValue {
    public TagKind Tag;
    public int Value;
}

internal delegate void ReportHandler(Report report);

/// <summary>
/// Failure is 0, so a default or uninitialized OperationResult reads as Failure.
/// </summary>
internal enum OperationResult : int {
    Failure = 0,
    Success = 1,
}

/// <summary>
/// TUpdate is contravariant (in), and both type arguments must be value types.
/// </summary>
internal interface IStateUpdater<T, in TUpdate> where T : struct where TUpdate : struct, IStateUpdate {
    void Update(TUpdate update);
    void MarshalFrom(IntPtr pointer);
}

internal enum MessageKind : int {
    Empty = 0,
    Text = 1,
    Binary = 2,
    Image = 3,
    Audio = 4,
    Video = 5,
    Reserved = 240,
    Extended = 241,
}

internal enum ResultCode : int {
    Warning = 268435459,
    Conflict = 268435461,
}

/// <summary>
/// Pack = 1 removes all padding, so each field starts right after the previous one and its offset
/// is the sum of the earlier field sizes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardInput {
    public short MakeCode;
    public ScanCodeFlags Flags;
    public short Reserved;
    public short VKey;
    public KeyState Message;
    public int ExtraInfo;
}

/// <summary>
/// Execute is the sign bit of int, so any value containing it is negative. For example, Read |
/// Execute equals -2147483647.
/// </summary>
[Flags]
internal enum PermissionFlags : int {
    Read = 1,
    Execute = -2147483648,
    None = 0,
}

internal enum ColorCode : int {
    Black = 0,
    Maroon = 1,
    Green = 2,
    Olive = 3,
    Navy = 4,
    Purple = 5,
    Teal = 6,
    Silver = 7,
    Gray = 8,
    Blue = 9,
    Lime = 10,
    Aqua = 11,
    Red = 12,
    Fuchsia = 13,
    Yellow = 14,
    White = 15,
    Orange = 16,
    Brown = 17,
    Pink = 18,
    Indigo = 19,
    Violet = 20,
    Gold = 21,
    Coral = 22,
    Salmon = 23,
    Khaki = 24,
    Lavender = 25,
    Turquoise = 26,
    Beige = 27,
    Ivory = 28,
    Lilac = 29,
    Mint = 30,
    Slate = 31,
    Ochre = 32,
    Cyan = 33,
    Magenta = 34,
    Rose = 35,
    Amber = 36,
    Sand = 37,
    Peach = 38,
    Plum = 39,
}

/// <summary>
/// This is not a flags enum, so OR-ing members does not combine them: Shift | Control is 3, which
/// is Alt. Values 17 through 63 are unused.
/// </summary>
internal enum KeyModifierCode : int {
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 3,
    Win = 4,
    LeftShift = 5,
    RightShift = 6,
    LeftControl = 7,
    RightControl = 8,
    LeftAlt = 9,
    RightAlt = 10,
    CapsLock = 11,
    NumLock = 12,
    ScrollLock = 13,
    Extended = 14,
    Repeat = 15,
    Release = 16,
    Pressed = 64,
    Toggled = 65,
    Held = 66,
    Dead = 67,
    Locked = 68,
}

internal enum PointerEvent : int {
    None = 0,
    Move = 1,
    Down = 2,
    Up = 3,
    Enter = 4,
    Leave = 5,
    Wheel = 6,
    Cancel = 7,
    Tap = 8,
    Drag = 9,
    Hover = 10,
    Scroll = 11,
}

/// <summary>
/// Some members are composites. Frame (3) is Border | Caption, Maximize (12) is Resizable |
/// Minimize, and ColorMask covers bits 8 through 23. HasFlag(Frame) is true only when both Border
/// and Caption are set.
/// </summary>
[Flags]
internal enum WindowStyle : int {
    None = 0,
    Border = 1,
    Caption = 2,
    Frame = 3,
    Resizable = 4,
    Minimize = 8,
    Maximize = 12,
    Sysmenu = 16,
    Popup = 64,
    Visible = 128,
    ColorMask = 16776960,
    Layered = 16777216,
    Topmost = 33554432,
    Transparent = 268435456,
    Disabled = 67108864,
    Child = 134217728,
    Overlapped = -2147483648,
}

[Flags]
internal enum InputFlags3 : int {
    Pressed = 1,
    Held = 2,
    Released = 4,
    Repeated = 8,
    Focused = 16,
}

/// <summary>
/// Mask (48) is Shape | Size. Locked and Pinned share 512, so ToString shows only one of those
/// names for that bit.
/// </summary>
[Flags]
internal enum CursorFlags : int {
    Visible = 1,
    Shape = 16,
    Size = 32,
    Mask = 48,
    Hidden = 256,
    Locked = 512,
    Pinned = 512,
    Animated = 1024,
    Sticky = 4096,
    Focusable = 8192,
    None = 0,
}

[Flags]
internal enum ShowFlags : int {
    None = 0,
    Normal = 1,
    Maximized = 256,
    Minimized = 65536,
    Restored = 131072,
    Hidden = 262144,
}

/// <summary>
/// The underlying type is short, so Inherit (-32768) is that type's sign bit. Values 2048 and up
/// must fit in 16 bits.
/// </summary>
[Flags]
internal enum LayoutFlags : short {
    Left = 1,
    Top = 2,
    Right = 4,
    Bottom = 8,
    Center = 16,
    Stretch = 32,
    Fill = 64,
    Wrap = 128,
    Clip = 256,
    Scroll = 512,
    Expand = 1024,
    Margin = 4096,
    Padding = 8192,
    Border = 16384,
    Inherit = -32768,
    None = 0,
}

/// <summary>
/// The second group reuses the first group's values: Bold equals Read and Locked equals Admin. A
/// stored 1 cannot tell them apart, and ToString picks only one name.
/// </summary>
[Flags]
internal enum AccessFlags : int {
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Create = 16,
    Admin = 32,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strike = 8,
    Hidden = 16,
    Locked = 32,
    Protected = 64,
    Shared = 128,
    Owner = 256,
    Guest = 512,
    Archived = 1024,
    None = 0,
}

/// <summary>
/// This enum has a single member, so any other stored integer has no name.
/// </summary>
internal enum DefaultKind : int {
    Default = 0,
}

/// <summary>
/// Members are single bits, so a selection can hold, for example, Multiple | Toggle, which is 10.
/// </summary>
[Flags]
internal enum SelectionFlags : int {
    None = 0,
    Single = 1,
    Multiple = 2,
    Range = 4,
    Toggle = 8,
}
