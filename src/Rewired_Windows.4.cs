/*
 * Declares the fixed-layout structs, flag sets and delegates used to read joystick data through
 * the DirectInput wrapper in Rewired.Libraries.SharpDX. JoystickStateFormat is a custom data
 * format described by attributes. JoystickStateOffset repeats the byte offset of each of its
 * fields, so reordering or resizing a field there must be mirrored in that enum. The other structs
 * pin their memory layout with StructLayout so their bytes can be shared with native code. The
 * enums and delegates only name values and signatures and hold no logic.
 */
using Rewired.Libraries.SharpDX.DirectInput;
using System;
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
[Rewired.Libraries.SharpDX.DirectInput.DataFormat(DataFormatKind.CKlZdeAEyhBzueNOlPOtTymutlX)]
internal struct JoystickStateFormat
{
    /// <summary>
    /// Each field's DataObjectFormat attribute gives the object flags for that slot. Only the three
    /// axes also carry a Guid, and AxisZ and Button2 to Button7 add a third flag beyond the pair
    /// the others share.
    /// </summary>
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", TypeFlags = ObjectFormatFlags.WWHuHNgnZDYKVFjatdXGyDYiMPM | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY)]
    internal int AxisX;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", TypeFlags = ObjectFormatFlags.WWHuHNgnZDYKVFjatdXGyDYiMPM | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY)]
    internal int AxisY;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", TypeFlags = ObjectFormatFlags.WWHuHNgnZDYKVFjatdXGyDYiMPM | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal int AxisZ;
    /// <summary>
    /// Buttons are single bytes laid out directly after the three 4-byte axes, which is why their
    /// offsets in JoystickStateOffset advance by one.
    /// </summary>
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY)]
    internal byte Button0;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY)]
    internal byte Button1;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal byte Button2;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal byte Button3;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal byte Button4;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal byte Button5;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal byte Button6;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFormatFlags.FyELHpDDIQjfbAoerTejwzKleLHH | ObjectFormatFlags.nXsyweVgRtJAuAhXvVcPjwNiPOY | ObjectFormatFlags.lySXStNxZZCSfkrYKuSJNQgICKR)]
    internal byte Button7;
}
internal enum AxisIndex
{
    Axis0,
    Axis1,
    Axis2,
    Axis3,
    Axis4,
    Axis5,
    Axis6,
    Axis7,
    Axis8
}
/// <summary>
/// Pack = 1 removes padding, so Identifier starts right after the one-byte Kind instead of at its
/// natural alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedKeyValue
{
    public StatusCode Kind;
    public EventKind Identifier;
}
internal delegate void VoidHandler();
[Flags]
internal enum ObjectTypeFlags : short
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    None = 0
}
/// <summary>
/// Under sequential layout Index follows the pointer-sized Handle, so it sits at offset 4 in a
/// 32-bit process and offset 8 in a 64-bit one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct HandleAndIndex
{
    public IntPtr Handle;
    public int Index;
}
internal enum OnOffState
{
    Off,
    On
}
internal enum PovDirection
{
    Direction0,
    Direction1,
    Direction2,
    Direction3,
    Direction4,
    Direction5
}
/// <summary>
/// These values are the byte offsets of the JoystickStateFormat fields. Three ints take 0, 4 and 8,
/// and the eight buttons then take 12 (0xc) through 19 (0x13), giving a 20-byte struct.
/// </summary>
internal enum JoystickStateOffset
{
    AxisX = 0,
    AxisY = 4,
    AxisZ = 8,
    Button0 = 0xc,
    Button1 = 0xd,
    Button2 = 0xe,
    Button3 = 0xf,
    Button4 = 0x10,
    Button5 = 0x11,
    Button6 = 0x12,
    Button7 = 0x13
}
/// <summary>
/// With Pack = 2 the two ushorts fill 4 bytes and Second starts at offset 2.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct UShortPair
{
    public ushort First;
    public ushort Second;
}
[Flags]
internal enum ModifierFlags
{
    None = 0,
    /// <summary>
    /// 0x300 is Modifier1 (0x100) and Modifier2 (0x200) combined.
    /// </summary>
    Modifier1And2 = 0x300,
    Modifier3 = 0x400,
    Modifier1 = 0x100,
    Modifier2 = 0x200
}
[Flags]
internal enum FormatFlags
{
    /// <summary>
    /// Type0 to Type5 are consecutive numbers inside the low byte covered by TypeMask, so they
    /// overlap as bits (Type3 equals Type1 | Type2). Masking with TypeMask isolates the number:
    /// 0x203 &amp; 0xFF gives 3, leaving Flag9 (0x200) aside.
    /// </summary>
    Type0 = 0,
    Type1 = 1,
    Type2 = 2,
    Type3 = 3,
    Type4 = 4,
    Type5 = 5,
    TypeMask = 0xff,
    Flag9 = 0x200,
    Flag10 = 0x400,
    Flag11 = 0x800,
    Flag12 = 0x1000,
    Flag13 = 0x2000,
    Flag14 = 0x4000,
    Flag15 = 0x8000,
    None = 0
}
[Flags]
internal enum AccessFlags : short
{
    Bit0 = 1,
    Bit1 = 2,
    Bit2 = 4,
    Bit3 = 8,
    Bit4 = 0x10,
    Bit5 = 0x20,
    Bit6 = 0x40,
    Bit7 = 0x80,
    Bit8 = 0x100,
    Bit9 = 0x200,
    Bit10 = 0x400,
    Bit12 = 0x1000,
    Bit13 = 0x2000,
    Bit14 = 0x4000,
    /// <summary>
    /// The underlying type is short, so bit 15 (0x8000) is the sign bit and has to be written as
    /// -32768.
    /// </summary>
    Bit15 = -32768,
    None = 0
}
internal enum ExportMode
{
    Mode0,
    Mode1,
    Mode2,
    Mode3,
    Mode4
}
/// <summary>
/// Explicit layout makes PositionPart, SliderPart and ButtonsPart share the bytes starting at
/// offset 8. Writing one of them overwrites the others, so only one view holds meaningful data at a
/// time.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct VariantValue
{
    [FieldOffset(0)]
    public int Tag;
    [FieldOffset(4)]
    public AxisState AxisPart;
    [FieldOffset(8)]
    public PositionState PositionPart;
    [FieldOffset(8)]
    public SliderState SliderPart;
    [FieldOffset(8)]
    public ButtonsState ButtonsPart;
}
/// <summary>
/// After Key3 the numbering skips to Key5 = 5 and then counts up by one, so every KeyN has the
/// value N, ending at Key101 = 101.
/// </summary>
internal enum KeyCode2
{
    Key1 = 1,
    Key2,
    Key3,
    Key5 = 5,
    Key6,
    Key7,
    Key8,
    Key9,
    Key10,
    Key11,
    Key12,
    Key13,
    Key14,
    Key15,
    Key16,
    Key17,
    Key18,
    Key19,
    Key20,
    Key21,
    Key22,
    Key23,
    Key24,
    Key25,
    Key26,
    Key27,
    Key28,
    Key29,
    Key30,
    Key31,
    Key32,
    Key33,
    Key34,
    Key35,
    Key36,
    Key37,
    Key38,
    Key39,
    Key40,
    Key41,
    Key42,
    Key43,
    Key44,
    Key45,
    Key46,
    Key47,
    Key48,
    Key49,
    Key50,
    Key51,
    Key52,
    Key53,
    Key54,
    Key55,
    Key56,
    Key57,
    Key58,
    Key59,
    Key60,
    Key61,
    Key62,
    Key63,
    Key64,
    Key65,
    Key66,
    Key67,
    Key68,
    Key69,
    Key70,
    Key71,
    Key72,
    Key73,
    Key74,
    Key75,
    Key76,
    Key77,
    Key78,
    Key79,
    Key80,
    Key81,
    Key82,
    Key83,
    Key84,
    Key85,
    Key86,
    Key87,
    Key88,
    Key89,
    Key90,
    Key91,
    Key92,
    Key93,
    Key94,
    Key95,
    Key96,
    Key97,
    Key98,
    Key99,
    Key100,
    Key101
}
internal enum EntryKind
{
    Slider,
    Position,
    Other
}
internal enum StatusCode : byte
{
    Status0,
    Status1,
    Status2,
    Status3,
    /// <summary>
    /// The enum is byte-sized, and Invalid uses its largest value, 255, keeping it apart from
    /// Status0 to Status3 (0 to 3).
    /// </summary>
    Invalid = 0xff
}
internal enum StepIndex
{
    Step0,
    Step1,
    Step2,
    Step3,
    Step4,
    Step5,
    Step6,
    Step7,
    Step8,
    Step9,
    Step10
}
[Flags]
internal enum PermissionFlags : int
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    /// <summary>
    /// 0xC combines Flag4 (4) and Flag8 (8).
    /// </summary>
    Flag4And8 = 0xC,
    Flag16 = 0x10,
    None = 0
}
[Flags]
internal enum OpenFlags
{
    Flag1 = 1,
    Flag2 = 2,
    None = 0
}
internal delegate void PairHandler<T1, T2>(T1 paramT1, T2 paramT2);
[Flags]
internal enum ToggleFlags
{
    /// <summary>
    /// Disabled and None both name zero, so a zero value matches either name.
    /// </summary>
    Disabled = 0,
    Enabled = 1,
    None = 0
}
internal enum ControlCode
{
    Code0,
    Code1,
    Code2,
    Code3,
    Code4,
    Code5,
    Code6,
    Code7,
    Code8,
    Code9,
    Code10,
    Code11,
    Code12,
    Code13,
    Code14,
    Code15,
    Code16,
    /// <summary>
    /// Code0 to Code16 take 0 to 16. The numbering then jumps to 0x40, so Code65 to Code68 are 65
    /// to 68.
    /// </summary>
    Code64 = 0x40,
    Code65,
    Code66,
    Code67,
    Code68
}
