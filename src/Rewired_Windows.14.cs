/*
 * Declares fixed-layout value types and small enums for native interop, with no executable code.
 * ControlStateBlock is a 272-byte block whose fields carry DataFormatField attributes giving
 * object flags, an axis mode and, for all but the byte block, a GUID string, under a
 * DataFormatStruct attribute of kind Joystick. The other structs are plain sequential records, and
 * the enums give named values of fixed underlying widths that other code reads and writes.
 */
#pragma warning disable 1591
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout puts fields at offsets in declaration order: the Position group sits at 0–31,
/// the POV block at 32–47, the 128 bytes at 48–175, then Velocity at 176–207, Acceleration at
/// 208–239 and Force at 240–271. That is 272 bytes in all, and inserting, removing or resizing a
/// field shifts every later offset.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[DataFormatStruct(DataFormatStructKind.Joystick)]
internal unsafe struct ControlStateBlock {
    /// <summary>
    /// These constants hold the same flag combinations the attributes below spell out inline, each
    /// pairing a kind with AnyInstance and Optional.
    /// </summary>
    private const DataObjectFlags AxisFlags = DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional;
    private const DataObjectFlags PovFlags = DataObjectFlags.Pov | DataObjectFlags.AnyInstance | DataObjectFlags.Optional;
    private const DataObjectFlags ButtonFlags = DataObjectFlags.PushButton | DataObjectFlags.AnyInstance | DataObjectFlags.Optional;
    [DataFormatField("a36d02e0-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public int Width;
    [DataFormatField("a36d02e1-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public int Height;
    [DataFormatField("a36d02e2-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public int Depth;
    [DataFormatField("a36d02f4-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public int OffsetX;
    [DataFormatField("a36d02f5-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public int OffsetY;
    [DataFormatField("a36d02e3-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public int OffsetZ;
    /// <summary>
    /// The count 2 matches the fixed buffer's length, so one attribute describes both 4-byte slots
    /// at offsets 24 and 28.
    /// </summary>
    [DataFormatField("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Position)]
    public fixed int LeadingBlock[2];
    /// <summary>
    /// Four int slots flagged Pov occupy bytes 32–47, and the attribute's count of 4 matches the
    /// buffer length.
    /// </summary>
    [DataFormatField("a36d02f2-c9f3-11cf-bfc7-444553540000", 4, DataObjectFlags.Pov | DataObjectFlags.AnyInstance | DataObjectFlags.Optional)]
    public fixed int TrailingBlock[4];
    /// <summary>
    /// This is the only byte-sized field: 128 one-byte slots flagged PushButton with no GUID
    /// string, at bytes 48–175. It keeps the following int fields 4-aligned because 48 + 128 = 176.
    /// </summary>
    [DataFormatField(128, DataObjectFlags.PushButton | DataObjectFlags.AnyInstance | DataObjectFlags.Optional)]
    public fixed byte RawBytes[128];
    /// <summary>
    /// From here the same sequence of GUID strings as the first group repeats, in the same order,
    /// differing only in AxisMode.Velocity.
    /// </summary>
    [DataFormatField("a36d02e0-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public int PrimaryScore;
    [DataFormatField("a36d02e1-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public int SecondaryScore;
    [DataFormatField("a36d02e2-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public int TertiaryScore;
    [DataFormatField("a36d02f4-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public int QuaternaryScore;
    [DataFormatField("a36d02f5-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public int QuinaryScore;
    [DataFormatField("a36d02e3-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public int SenaryScore;
    [DataFormatField("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Velocity)]
    public fixed int SenaryBlock[2];
    /// <summary>
    /// This group uses the same GUID sequence again, with AxisMode.Acceleration.
    /// </summary>
    [DataFormatField("a36d02e0-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public int AltWidth;
    [DataFormatField("a36d02e1-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public int AltHeight;
    [DataFormatField("a36d02e2-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public int AltDepth;
    [DataFormatField("a36d02f4-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public int AltOffsetX;
    [DataFormatField("a36d02f5-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public int AltOffsetY;
    [DataFormatField("a36d02e3-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public int AltOffsetZ;
    [DataFormatField("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Acceleration)]
    public fixed int AltLeadingBlock[2];
    /// <summary>
    /// The last group uses the same GUID sequence with AxisMode.Force and ends the struct at byte
    /// 272.
    /// </summary>
    [DataFormatField("a36d02e0-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public int GammaValue;
    [DataFormatField("a36d02e1-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public int DeltaValue;
    [DataFormatField("a36d02e2-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public int EpsilonValue;
    [DataFormatField("a36d02f4-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public int ZetaValue;
    [DataFormatField("a36d02f5-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public int EtaValue;
    [DataFormatField("a36d02e3-c9f3-11cf-bfc7-444553540000", DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public int ThetaValue;
    [DataFormatField("a36d02e4-c9f3-11cf-bfc7-444553540000", 2, DataObjectFlags.AbsoluteAxis | DataObjectFlags.AnyInstance | DataObjectFlags.Optional, AxisMode.Force)]
    public fixed int ThetaBlock[2];
}
/// <summary>
/// Two shorts fill bytes 0–3 and the int fills 4–7, so the pointer-sized field starts at 8 without
/// padding. That makes the struct 12 bytes in a 32-bit process and 16 in a 64-bit one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MixedHeader {
    public short ShortLeft;
    public short ShortRight;
    public int IntMiddle;
    public nint PointerValue;
}
[StructLayout(LayoutKind.Sequential)]
internal struct TriIntRecord {
    /// <summary>
    /// The three ints start right after this KeyRecord field, so their offsets depend on its size.
    /// </summary>
    public KeyRecord HeaderKind;
    public int FirstInt;
    public int SecondInt;
    public int ThirdInt;
}
/// <summary>
/// Both fields are 2-byte aligned already, so Pack = 2 changes no offsets, and the struct is 4
/// bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct UshortPair {
    public ushort FirstUshort;
    public ushort SecondUshort;
}
[StructLayout(LayoutKind.Sequential)]
internal struct IntWrapper {
    public int SingleValue;
}
/// <summary>
/// Defined bits are 0–3 and 8–18, with bits 4–7 left unnamed. Combined values are ORed together, so
/// FlagOne | Flag256 is 257.
/// </summary>
[Flags]
internal enum FeatureFlags2 : int {
    FlagOne = 1,
    FlagTwo = 2,
    FlagFour = 4,
    FlagEight = 8,
    Flag256 = 256,
    Flag512 = 512,
    Flag1024 = 1024,
    Flag2048 = 2048,
    Flag4096 = 4096,
    Flag8192 = 8192,
    Flag16384 = 16384,
    Flag32768 = 32768,
    Flag65536 = 65536,
    Flag131072 = 131072,
    Flag262144 = 262144,
}
[StructLayout(LayoutKind.Sequential)]
internal struct QuadIntRecord {
    public int FirstValue;
    public int SecondValue;
    public int ThirdValue;
    public int FourthValue;
}
[Flags]
internal enum ShortOptions : short {
    OptionOne = 1,
    OptionTwo = 2,
    OptionFour = 4,
    /// <summary>
    /// Because OptionNone is 0, HasFlag(OptionNone) is true for any value. All three options
    /// together equal 7.
    /// </summary>
    OptionNone = 0,
}
internal enum ByteState : byte {
    /// <summary>
    /// 255 is the largest byte value. default(ByteState) is StateZero, not the first-listed member,
    /// since the default is the value 0.
    /// </summary>
    StateMax = 255,
    StateZero = 0,
    StateOne = 1,
    StateTwo = 2,
    StateThree = 3,
}
/// <summary>
/// default(StepKind) is StepZero, and values outside 0–5 can still be cast in.
/// </summary>
internal enum StepKind : int {
    StepZero = 0,
    StepOne = 1,
    StepTwo = 2,
    StepThree = 3,
    StepFour = 4,
    StepFive = 5,
}
/// <summary>
/// default(PhaseKind) is PhaseZero.
/// </summary>
internal enum PhaseKind : int {
    PhaseZero = 0,
    PhaseOne = 1,
    PhaseTwo = 2,
}
