/*
 * Declares enums, fixed-layout structs and delegates, after the assembly metadata attributes. Flag
 * enums combine by bitwise OR, and several also name ready-made unions of their single bits.
 * Structs marked with StructLayout keep their declared field order, so reordering, inserting or
 * resizing a field shifts every later offset and breaks any memory laid out to match. Nothing here
 * has methods or shared state; behaviour comes only from how these values are read.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

[assembly:AssemblyVersion("1.0.0.0")]
[assembly:AssemblyTitle("Rewired_Windows")]
[assembly:AssemblyTrademark("")]
[assembly:AssemblyDescription("")]
[assembly:AssemblyConfiguration("")]
[assembly:AssemblyCompany("")]
[assembly:AssemblyProduct("Rewired_Windows.dll")]
[assembly:AssemblyFileVersion("1.0.0.0")]
/// <summary>
/// Each Alt name repeats the value of the plain name above it, so formatting a value such as 1 with
/// ToString can return either name; 64 through 1024 have one name each.
/// </summary>
[FlagsAttribute()]
internal enum StateFlags
{
   Value1 = 1,
   Value2 = 2,
   Value4 = 4,
   Value8 = 8,
   Value16 = 16,
   Value32 = 32,
   Value1Alt = 1,
   Value2Alt = 2,
   Value4Alt = 4,
   Value8Alt = 8,
   Value16Alt = 16,
   Value32Alt = 32,
   Value64 = 64,
   Value128 = 128,
   Value256 = 256,
   Value512 = 512,
   Value1024 = 1024,
   None = 0,
}

internal enum ToggleState
{
   Value1 = 1,
   None = 0,
}

internal enum ErrorCode : int
{
   Value0 = 0,
   Value1 = 1,
   Value2 = 2,
   Value3 = 3,
   Value4 = 4,
   Value5 = 5,
   Value6 = 6,
   Value7 = 7,
   Value8 = 8,
   Value9 = 9,
   Value10 = 10,
   Value11 = 11,
   Value12 = 12,
   Value13 = 13,
   Value14 = 14,
   Value15 = 15,
   Value16 = 16,
   Value17 = 17,
   Value18 = 18,
   Value19 = 19,
   Value20 = 20,
   Value21 = 21,
   Value22 = 22,
   Value23 = 23,
   Value24 = 24,
   Value25 = 25,
   Value26 = 26,
   Value27 = 27,
   Value28 = 28,
   Value29 = 29,
   Value30 = 30,
   Value31 = 31,
   Value32 = 32,
   Value33 = 33,
   Value34 = 34,
   Value35 = 35,
   Value36 = 36,
   Value37 = 37,
   Value38 = 38,
   Value39 = 39,
}

/// <summary>
/// The three members follow the COM pattern of query, add-reference and release; keep their order,
/// since COM method slots are matched by declaration order.
/// </summary>
[GuidAttribute("00000000-0000-0000-C000-000000000046")]
internal interface IComInterface
{
   InterfaceResult QueryInterface(ref Guid p0, out IntPtr p1);
   int AddReference();
   int Release();
}

/// <summary>
/// Three 4-byte ints come before Payload, so Payload begins at byte 12, or at byte 16 if its own
/// alignment is eight.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct LayoutHeader
{
   internal int Tag;
   public int Flags;
   public int Reserved;
   public PayloadData Payload;
}

internal enum Stage : int
{
   Value0 = 0,
   Value1 = 1,
   Value2 = 2,
   Value3 = 3,
   Value4 = 4,
   Value5 = 5,
   Value6 = 6,
   Value7 = 7,
   Value8 = 8,
   Value9 = 9,
   Value10 = 10,
   Value11 = 11,
}

[FlagsAttribute()]
internal enum AccessFlags
{
   Value1 = 1,
   Value2 = 2,
   Value4 = 4,
   Value8 = 8,
   Value16 = 16,
   Value32 = 32,
   Value64 = 64,
   Value128 = 128,
   Value256 = 256,
   Value512 = 512,
   /// <summary>
   /// Union of Value1 through Value256: 1+2+4+...+256 = 511.
   /// </summary>
   Value511 = 511,
   /// <summary>
   /// Value511 plus Value512, so 1023 covers the low ten bits.
   /// </summary>
   Value1023 = 1023,
   Value536870912 = 536870912,
   Value1073741824 = 1073741824,
   /// <summary>
   /// Bit 31 as a signed int, which is why it is negative.
   /// </summary>
   HighBit = -2147483648,
   None = 0,
}

internal enum Status : int
{
   Value0 = 0,
   Value1 = 1,
   Value2 = 2,
   Value3 = 3,
   Value4 = 4,
   Value5 = 5,
   Value6 = 6,
   Value7 = 7,
   Value8 = 8,
   Value9 = 9,
   Value10 = 10,
   Value11 = 11,
   Value12 = 12,
   Value13 = 13,
   Value14 = 14,
   Value15 = 15,
   Value16 = 16,
   Value64 = 64,
   Value65 = 65,
   Value66 = 66,
   Value67 = 67,
   Value68 = 68,
}

/// <summary>
/// Values 4, 5 and 27 have no name, so casting them gives a Category that Enum.IsDefined rejects
/// and ToString prints as a number.
/// </summary>
internal enum Category : int
{
   None = 0,
   Value1 = 1,
   Value2 = 2,
   Value3 = 3,
   Value6 = 6,
   Value7 = 7,
   Value8 = 8,
   Value9 = 9,
   Value10 = 10,
   Value11 = 11,
   Value12 = 12,
   Value13 = 13,
   Value14 = 14,
   Value15 = 15,
   Value16 = 16,
   Value17 = 17,
   Value18 = 18,
   Value19 = 19,
   Value20 = 20,
   Value21 = 21,
   Value22 = 22,
   Value23 = 23,
   Value24 = 24,
   Value25 = 25,
   Value26 = 26,
   Value28 = 28,
   Value29 = 29,
   Value30 = 30,
   Value31 = 31,
   Value32 = 32,
   Value33 = 33,
   Value34 = 34,
   Value35 = 35,
   Value36 = 36,
   Value37 = 37,
   Value38 = 38,
   Value39 = 39,
   Value40 = 40,
}

[FlagsAttribute()]
internal enum Permissions : int
{
   Value1 = 1,
   Value2 = 2,
   Value4 = 4,
   Value8 = 8,
   /// <summary>
   /// Shorthand for Value4 | Value8.
   /// </summary>
   Value12 = 12,
   Value16 = 16,
   None = 0,
}

[FlagsAttribute()]
internal enum ModeFlags
{
   None = 0,
   Value1 = 1,
   Value2 = 2,
   /// <summary>
   /// Shorthand for Value1 | Value2.
   /// </summary>
   Value3 = 3,
   Value4 = 4,
   Value8 = 8,
   Value12 = 12,
   Value16 = 16,
   Value64 = 64,
   Value128 = 128,
   /// <summary>
   /// 16776960 is 0xFFFF00, the sixteen bits from bit 8 through bit 23, so masking with it isolates
   /// that field.
   /// </summary>
   Value16776960 = 16776960,
   Value16777216 = 16777216,
   Value33554432 = 33554432,
   Value268435456 = 268435456,
   Value67108864 = 67108864,
   Value134217728 = 134217728,
   HighBit = -2147483648,
}

internal enum Toggle
{
   Off = 0,
   On = 1,
}

internal enum Availability
{
   Unavailable = 0,
   Available = 1,
}

[FlagsAttribute()]
internal enum Options
{
   Value1 = 1,
   Value2 = 2,
   None = 0,
}

[FlagsAttribute()]
internal enum Capabilities
{
   Value1 = 1,
   Value2 = 2,
   Value16 = 16,
   Value32 = 32,
   Value64 = 64,
   None = 0,
}

[FlagsAttribute()]
internal enum Visibility
{
   Value1 = 1,
   HighBit = -2147483648,
   None = 0,
}

[FlagsAttribute()]
internal enum Marker : short
{
   Value4 = 4,
   None = 0,
}

[FlagsAttribute()]
internal enum Features
{
   Value1 = 1,
   Value16 = 16,
   Value32 = 32,
   /// <summary>
   /// Shorthand for Value16 | Value32.
   /// </summary>
   Value48 = 48,
   Value256 = 256,
   Value512 = 512,
   Value512Alt = 512,
   Value1024 = 1024,
   Value4096 = 4096,
   Value8192 = 8192,
   None = 0,
}

internal enum Code : int
{
   Value46 = 46,
   Value50 = 50,
   Value51 = 51,
   Value256 = 256,
   Value256Alt = 256,
   Value257 = 257,
   Value260 = 260,
   Value261 = 261,
   Value265 = 265,
   Value271 = 271,
   Value656 = 656,
   Value657 = 657,
   Value786 = 786,
}

/// <summary>
/// After four ints Handle lands at byte 16, so the struct is 20 bytes in a 32-bit process and 24 in
/// a 64-bit one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Bounds
{
   public int Left;
   public int Top;
   internal int Width;
   internal int Height;
   internal IntPtr Handle;
}

[FlagsAttribute()]
internal enum SharingMode
{
   None = 0,
   Value1 = 1,
   Value16 = 16,
}

internal enum Phase
{
   Value0 = 0,
   Value1 = 1,
   Value2 = 2,
   Value3 = 3,
   Value4 = 4,
   Value5 = 5,
   Value6 = 6,
   Value7 = 7,
   Value8 = 8,
   Value9 = 9,
   Value10 = 10,
}

internal enum Level
{
   Low = 0,
   Medium = 1,
   High = 2,
}

[StructLayout(LayoutKind.Sequential)]
internal struct HeaderEnvelope
{
   public LayoutHeader Header;
   public int Top;
}

/// <summary>
/// Tag sits at byte 0 and Data at byte 4, while the three views all start at byte 8 and share that
/// memory, so writing one view overwrites the others; read only the view matching what was stored.
/// If DataBlock is wider than four bytes it overlaps the views as well.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct OverlayUnion
{
   [FieldOffset(0)]
   public int Tag;
   [FieldOffset(4)]
   public DataBlock Data;
   [FieldOffset(8)]
   public LeftLayout LeftView;
   [FieldOffset(8)]
   public RightLayout RightView;
   [FieldOffset(8)]
   public CenterLayout CenterView;
}

/// <summary>
/// Each value is 536870912 (bit 29) plus a small number: 5, 7 and 11.
/// </summary>
internal enum ErrorCodes : int
{
   FirstError = 536870917,
   SecondError = 536870919,
   ThirdError = 536870923,
}

[FlagsAttribute()]
internal enum Signals
{
   None = 0,
   Value1 = 1,
   /// <summary>
   /// NoneAlt and None are both zero, so either name can come back when zero is formatted.
   /// </summary>
   NoneAlt = 0,
}

/// <summary>
/// No StructLayout attribute here, but C# structs default to sequential layout, so field order
/// still sets the layout.
/// </summary>
internal struct WindowInfo
{
   public IntPtr WindowHandle;
   public uint Flags;
   public IntPtr ParentHandle;
   public IntPtr ChildHandle;
   public uint Count;
   public Rewired.Libraries.SharpDX.Point Location;
}

/// <summary>
/// Pack=2 caps every field's alignment at two bytes, so fields after Symbol start at the next even
/// offset rather than their natural alignment, and the total size rounds up to a multiple of two.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack=2)]
internal struct PackedRecord
{
   public HeaderBlock Header;
   public char Symbol;
   public SymbolInfo Info;
   public ChecksumInfoBlock ChecksumInfo;
   public byte Checksum;
}

[FlagsAttribute()]
internal enum Rights
{
   None = 0,
   Value1 = 1,
   Value2 = 2,
   Value4 = 4,
   Value8 = 8,
}

internal struct PhaseSettings
{
   public Phase Phase;
   public float Weight;
   public float Threshold;
   public bool Enabled;
}

internal enum Kind : byte
{
   None = 0,
   Value1 = 1,
   Value2 = 2,
   Value3 = 3,
}

internal struct TimingRecord
{
   public ulong StartTicks;
   public ulong EndTicks;
   public SourceInfo Source;
   public uint Sequence;
}

/// <summary>
/// The value is passed by reference, so a handler can change the caller's variable in place.
/// </summary>
internal delegate void RefValueHandler<T>(object obj, ref T value);

internal delegate void ReportHandler(Report report);

internal delegate void PairHandler<T1, T2>(T1 paramT1, T2 paramT2);
