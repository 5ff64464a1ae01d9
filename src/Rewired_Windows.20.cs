/*
 * Declares native-interop building blocks for Windows input and the Steam API, with no methods and
 * no shared state. The sequential-layout structs fix the field order and padding that native
 * memory expects. Flag enums, plain integer constant tables and delegate signatures, including a
 * stdcall window procedure, round it out. Nothing here runs by itself, so there is no required
 * call order.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.XInput;

#pragma warning disable 1591
#pragma warning disable 0067
#pragma warning disable 3001
#pragma warning disable 0108

/// <summary>
/// Six ints in declaration order with no padding, so the native block is 24 bytes on every platform
/// and field order must not change.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IntSextetBlock
{
    public int FirstValue;
    public int SecondValue;
    public int ThirdValue;
    public int FourthValue;
    public int FifthValue;
    public int SixthValue;
}

/// <summary>
/// Pack = 1 removes all padding, so Handle starts right after Pointer's last byte whatever the
/// alignment of either type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ComPointerPair
{
    public ComInterfacePointer Pointer;
    public ComObjectHandle Handle;
}

/// <summary>
/// Two module names and interface version strings sit beside numeric limits and float bounds; as
/// const members, each value is compiled into the code that reads it.
/// </summary>
internal class SteamApiConstants
{
    public const string ModuleNameSteamApi = "steam_api";
    public const string ModuleNameSteamApi64 = "steam_api64";
    public const ulong ValueSixteen = 16;
    /// <summary>
    /// Equal to ValueSixteen; the two are separate names with the same value.
    /// </summary>
    public const ulong ValueSixteenAlt = 16;
    public const ulong ValueThirtyTwo = 32;
    public const ulong ValueEight = 8;
    /// <summary>
    /// All 64 bits set, the same value as ulong.MaxValue.
    /// </summary>
    public const ulong ValueMaxUnsigned = 0xffffffffffffffff;
    public const float ValueNegativeOne = -1f;
    public const float ValueOne = 1.0f;
    public const ulong ValueZero = 0;
    public const string ControllerInterfaceVersion = "SteamController006";
    public const string UtilsInterfaceVersion = "SteamUtils009";
}

/// <summary>
/// Each option is a distinct power of two, so options combine with bitwise OR, for example Option01
/// | Option03 gives 5.
/// </summary>
[Flags]
internal enum StateFlags : int
{
    Option01 = 1,
    Option02 = 2,
    Option03 = 4,
    Option04 = 8,
    Option05 = 16,
    Option06 = 32
}

/// <summary>
/// Plain int constants with no behavior; because they are const, code that uses them must be
/// recompiled if a value changes.
/// </summary>
internal class HandleConstants
{
    public const int Code01 = 553648128;
    public const int Code02 = 553681409;
    public const int Code03 = 553714178;
    public const int Code04 = 554157288;
    public const int Code05 = 553649154;
    public const int Code06 = 553698532;
    public const int Code07 = 553649157;
    public const int Code08 = 554157292;
    public const int Code09 = 553665790;
    public const int Code10 = 553665788;
    public const int Code11 = 553731304;
    public const int Code12 = 553731296;
    public const int Code13 = 553649155;
    public const int Code14 = 554157280;
    public const int Code15 = 554157284;
    public const int Code16 = 553649156;
    public const int Code17 = 553698540;
    public const int Code18 = 553649153;
    public const int Code19 = 553649405;
    public const int Code20 = 553666049;
}

/// <summary>
/// Reports only a success flag to the caller and carries no other result data.
/// </summary>
internal delegate void ResultCallback(bool success);

/// <summary>
/// On 64-bit the 8-byte Handle is followed by a 4-byte Size and 4 bytes of tail padding, giving 16
/// bytes. On 32-bit it is 8 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeHandleRecord
{
    public IntPtr Handle;
    public int Size;
}

/// <summary>
/// None and DefaultAccess are both 0, so a mask test such as (x &amp; DefaultAccess) != 0 is never
/// true, and HasFlag(DefaultAccess) is always true. ReadAccess | WriteAccess gives 3.
/// </summary>
[Flags]
internal enum OpenFlags : int
{
    None = 0,
    ReadAccess = 1,
    WriteAccess = 2,
    DefaultAccess = 0,
    ShareRead = 4,
    ShareWrite = 8
}

/// <summary>
/// Another const table; the values are used only as given and their meaning is not defined here.
/// </summary>
internal class ButtonCodeConstants
{
    public const int Code01 = 83886080;
    public const int Code02 = 84234758;
    public const int Code03 = 84036100;
    public const int Code04 = 84120067;
    public const int Code05 = 83921409;
    public const int Code06 = 83954178;
    public const int Code07 = 84173317;
    public const int Code08 = 83905545;
    public const int Code09 = 83911686;
    public const int Code10 = 83903740;
    public const int Code11 = 83911690;
    public const int Code12 = 83889153;
    public const int Code13 = 83887357;
    public const int Code14 = 84395240;
    public const int Code15 = 84137184;
    public const int Code16 = 83889155;
    public const int Code17 = 83909636;
    public const int Code18 = 83907591;
    public const int Code19 = 84395232;
    public const int Code20 = 83889154;
    public const int Code21 = 83911685;
    public const int Code22 = 83903742;
    public const int Code23 = 83907592;
    public const int Code24 = 84395236;
    public const int Code25 = 84174048;
    public const int Code26 = 84137192;
    public const int Code27 = 84395244;
    public const int Code28 = 83904001;
}

/// <summary>
/// The struct has no layout attribute, but C# structs default to sequential layout. When marshaled,
/// bool fields default to a 4-byte Win32 BOOL each.
/// </summary>
internal struct BoolPair
{
    public bool IsPressed;
    public bool IsReleased;
}

/// <summary>
/// Pack = 2 caps field alignment at 2 bytes, so wider fields can start on 2-byte boundaries with no
/// extra padding between them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct ControllerStateRecord
{
    public DeviceType DeviceType;
    public DeviceSettings Settings;
    public ButtonState Buttons;
    public TriggerState Triggers;
    /// <summary>
    /// Two ushorts packed to 2 bytes, so this field occupies exactly 4 bytes.
    /// </summary>
    public UShortPair Thumbsticks;
}

/// <summary>
/// The three ints occupy offsets 0, 4 and 8 in that order before State, so reordering them changes
/// the native layout.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ControllerDataRecord
{
    public int Size;
    public int Flags;
    public int Timestamp;
    public ControllerState State;
}

/// <summary>
/// Not marked Flags; the values are distinct codes meant for equality checks, not bits to combine.
/// </summary>
internal enum ReportCode : int
{
    Code01 = 37120,
    Code02 = 37376,
    Code03 = 37632,
    Code04 = 40960,
    Code05 = 41216,
    Code06 = 45056,
    Code07 = 45312
}

/// <summary>
/// On 64-bit, Length is at offset 0 and Kind at 8, then 4 bytes of padding put Offset at 16, for 24
/// bytes in total. On 32-bit there is no padding and the size is 12 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeSizeRecord
{
    public UIntPtr Length;
    public uint Kind;
    public IntPtr Offset;
}

/// <summary>
/// Explicit Pack = 2 keeps the pair at 4 bytes, with Second directly after First.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct UShortPair
{
    public ushort First;
    public ushort Second;
}

/// <summary>
/// Const int table with no behavior, inlined at each use site.
/// </summary>
internal class InputConstants
{
    public const int Code01 = 301989888;
    public const int Code02 = 302023169;
    public const int Code03 = 302055938;
    public const int Code04 = 302040300;
    public const int Code05 = 301990913;
    public const int Code06 = 302073056;
    public const int Code07 = 302007309;
    public const int Code08 = 302007308;
    public const int Code09 = 302007550;
    public const int Code10 = 301990918;
    public const int Code11 = 302007305;
    public const int Code12 = 301990917;
    public const int Code13 = 302073064;
    public const int Code14 = 301990920;
    public const int Code15 = 302007548;
    public const int Code16 = 301990919;
    public const int Code17 = 301990915;
    public const int Code18 = 301990916;
    public const int Code19 = 302007306;
    public const int Code20 = 301990914;
    public const int Code21 = 302007307;
    public const int Code22 = 301991165;
    public const int Code23 = 302040292;
    public const int Code24 = 302007310;
    public const int Code25 = 302007809;
}

/// <summary>
/// Same 24-byte, padding-free shape as IntSextetBlock, but a separate type, so the two cannot be
/// assigned to each other.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IntSextetRecord
{
    public int FirstCount;
    public int SecondCount;
    public int ThirdCount;
    public int FourthCount;
    public int FifthCount;
    public int SixthCount;
}

/// <summary>
/// The result comes back through the out parameter instead of a return value, so every handler must
/// assign value before it returns.
/// </summary>
internal delegate void OutValueHandler<T>(
    object obj,
    out T value);

[StructLayout(LayoutKind.Sequential)]
internal struct SingleIntRecord
{
    public int Value;
}

/// <summary>
/// Const int table; changing a value needs every user to be rebuilt.
/// </summary>
internal class ApiCallConstants
{
    public const int Code01 = 486539264;
    public const int Code02 = 486605314;
    public const int Code03 = 486572545;
    public const int Code04 = 486556926;
    public const int Code05 = 486540541;
    public const int Code06 = 486622440;
    public const int Code07 = 486556924;
    public const int Code08 = 486540290;
    public const int Code09 = 486540294;
    public const int Code10 = 486589676;
    public const int Code11 = 486556679;
    public const int Code12 = 486540291;
    public const int Code13 = 486540289;
    public const int Code14 = 486589668;
    public const int Code15 = 486622432;
    public const int Code16 = 486540293;
    public const int Code17 = 486540292;
    public const int Code18 = 486557185;
}

/// <summary>
/// The parameter is a raw pointer, so both the delegate's targets and its callers need an unsafe
/// context.
/// </summary>
internal unsafe delegate void RawInputCallback(RawInputData* rawInput);

/// <summary>
/// Const int table with no behavior.
/// </summary>
internal class WindowMessageConstants
{
    public const int Code01 = 117440512;
    public const int Code02 = 117588485;
    public const int Code03 = 117670403;
    public const int Code04 = 117473793;
    public const int Code05 = 117555716;
    public const int Code06 = 117506562;
    public const int Code07 = 117687528;
    public const int Code08 = 117457928;
    public const int Code09 = 117441537;
    public const int Code10 = 117490924;
    public const int Code11 = 117458174;
    public const int Code12 = 117949672;
    public const int Code13 = 117949668;
    public const int Code14 = 117441789;
    public const int Code15 = 117589228;
    public const int Code16 = 117458172;
    public const int Code17 = 117457927;
    public const int Code18 = 117949676;
    public const int Code19 = 117523688;
    public const int Code20 = 117589220;
    public const int Code21 = 117490916;
    public const int Code22 = 117687520;
    public const int Code23 = 117457925;
    public const int Code24 = 117949664;
    public const int Code25 = 117441538;
    public const int Code26 = 117457924;
    public const int Code27 = 117523680;
    public const int Code28 = 117457929;
    public const int Code29 = 117457926;
    public const int Code30 = 117441539;
    public const int Code31 = 117458433;
}

/// <summary>
/// Field order sets native offsets. On 64-bit, FirstCount is at 0, Flags at 4, FirstPointer at 8
/// and SecondCount at 16, then 4 bytes of padding put SecondPointer at 24 and ThirdCount at 32, for
/// 40 bytes in total. On 32-bit it packs to 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct InteropLayoutRecord
{
    internal int FirstCount;
    public int Flags;
    internal IntPtr FirstPointer;
    internal int SecondCount;
    /// <summary>
    /// Moving this pointer, or the int before it, changes the padding and every later offset.
    /// </summary>
    internal IntPtr SecondPointer;
    internal int ThirdCount;
}

/// <summary>
/// Adds a settable inner IDisposable to IDisposable; this interface does not fix how Dispose treats
/// the inner object.
/// </summary>
internal interface IDisposableHolder : IDisposable
{
    IDisposable InnerDisposable { get; set; }
}

/// <summary>
/// Const int table; values are used as given.
/// </summary>
internal class MessageCodeConstants
{
    public const int Code01 = 503316480;
    public const int Code02 = 503349761;
    public const int Code03 = 503382530;
    public const int Code04 = 503415299;
    public const int Code05 = 503366884;
    public const int Code06 = 503317508;
    public const int Code07 = 503333899;
    public const int Code08 = 503399648;
    public const int Code09 = 503333896;
    public const int Code10 = 503333900;
    public const int Code11 = 503333901;
    public const int Code12 = 503317505;
    public const int Code13 = 503366892;
    public const int Code14 = 503399656;
    public const int Code15 = 503317506;
    public const int Code16 = 503333895;
    public const int Code17 = 503317507;
    public const int Code18 = 503334140;
    public const int Code19 = 503333898;
    public const int Code20 = 503333897;
    public const int Code21 = 503317510;
    public const int Code22 = 503317509;
    public const int Code23 = 503334142;
    public const int Code24 = 503317757;
    public const int Code25 = 503334401;
}

/// <summary>
/// Six consecutive values from 0 to 5, so a cast to int gives a zero-based index.
/// </summary>
internal enum PhaseIndex : int
{
    Phase00 = 0,
    Phase01 = 1,
    Phase02 = 2,
    Phase03 = 3,
    Phase04 = 4,
    Phase05 = 5
}

/// <summary>
/// The signature matches a Win32 window procedure. When this delegate is marshaled to a native
/// pointer, it must stay referenced for as long as native code may call it, or the garbage
/// collector can reclaim it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
