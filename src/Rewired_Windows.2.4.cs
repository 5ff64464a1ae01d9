/// <summary>
/// Declares shared constants, flag enums, interop structs, abstract contracts and delegate types;
/// nothing here runs, so behavior comes entirely from the code that uses these types. The
/// ErrorCodeSet classes each pair a Base with codes offset from it, and the sets differ only in
/// Base and in which offsets they list, so the same offset name means a different integer in each
/// set. The abstract classes PlatformDriver, EventSink and ImageHeaderBase declare members with no
/// bodies, which subclasses must supply. The structs fix memory layouts, and the two generic
/// delegates give callback shapes.
/// </summary>
internal class ErrorCodeSetA
{
    /// <summary>
    /// Every code in this class is Base plus the hexadecimal digits in its name; for example
    /// Code10202 is 436207616 + 0x10202 (66050) = 436273666. Because these are const, each value is
    /// compiled into every place that reads it.
    /// </summary>
    public const int Base = 436207616;
    public const int Code10202 = 436273666;
    public const int Code08201 = 436240897;
    public const int Code044FE = 436225278;
    public const int Code004FD = 436208893;
    public const int Code04408 = 436225032;
    public const int Code0C4E4 = 436258020;
    public const int Code04409 = 436225033;
    public const int Code04406 = 436225030;
    public const int Code044FC = 436225276;
    public const int Code0C4EC = 436258028;
    public const int Code00404 = 436208644;
    public const int Code00403 = 436208643;
    public const int Code04407 = 436225031;
    public const int Code144E8 = 436290792;
    public const int Code00405 = 436208645;
    public const int Code00402 = 436208642;
    public const int Code144E0 = 436290784;
    public const int Code00401 = 436208641;
    public const int Code04601 = 436225537;
}

internal class ErrorCodeSetB
{
    /// <summary>
    /// Same scheme as ErrorCodeSetA on a different base: Code0440B is 385875968 + 0x440B (17419) =
    /// 385893387.
    /// </summary>
    public const int Base = 385875968;
    public const int Code10202 = 385942018;
    public const int Code08201 = 385909249;
    public const int Code0440B = 385893387;
    public const int Code004FD = 385877245;
    public const int Code0C4E4 = 385926372;
    public const int Code0440D = 385893389;
    public const int Code144E8 = 385959144;
    public const int Code0C4EC = 385926380;
    public const int Code144E0 = 385959136;
    public const int Code0440C = 385893388;
    public const int Code04407 = 385893383;
    public const int Code00404 = 385876996;
    public const int Code00403 = 385876995;
    public const int Code00401 = 385876993;
    public const int Code00406 = 385876998;
    public const int Code04408 = 385893384;
    public const int Code044FC = 385893628;
    public const int Code00402 = 385876994;
    public const int Code0440A = 385893386;
    public const int Code00405 = 385876997;
    public const int Code044FE = 385893630;
    public const int Code04409 = 385893385;
}

/// <summary>
/// Powers of two, so members combine with |; Read | Write is 3, and None (0) means no bit is set.
/// </summary>
[global::System.FlagsAttribute]
internal enum FileAccessFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8
}

internal class ErrorCodeSetC
{
    public const int Base = 134217728;
    public const int Code10202 = 134283778;
    public const int Code24203 = 134365699;
    public const int Code08201 = 134251009;
    public const int Code044FE = 134235390;
    public const int Code00405 = 134218757;
    public const int Code0C4E4 = 134268132;
    public const int Code04409 = 134235145;
    public const int Code0C4EC = 134268140;
    public const int Code144E8 = 134300904;
    public const int Code00404 = 134218756;
    public const int Code0440A = 134235146;
    public const int Code044FC = 134235388;
    public const int Code00403 = 134218755;
    public const int Code144E0 = 134300896;
    public const int Code004FD = 134219005;
    public const int Code00401 = 134218753;
    public const int Code00402 = 134218754;
    public const int Code00406 = 134218758;
    public const int Code00407 = 134218759;
    public const int Code04408 = 134235144;
    public const int Code04601 = 134235649;
}

/// <summary>
/// The GUID is the interface identifier of COM's IUnknown, and the three methods appear in the same
/// order as IUnknown's QueryInterface, AddRef and Release.
/// </summary>
[global::System.Runtime.InteropServices.GuidAttribute("00000000-0000-0000-C000-000000000046")]
internal interface IRemoteHandle
{
    /// <summary>
    /// The interface identifier is passed by ref, and the handle comes back through the out
    /// parameter, with success or failure reported in the returned ResultCode.
    /// </summary>
    ResultCode ResolveHandle(ref global::System.Guid interfaceId, out nint handle);
    int GetRefCount();
    int ReleaseHandle();
}

/// <summary>
/// The Primary and Secondary groups reuse the same bits from 1 to 32, so PrimaryRight3 and
/// SecondaryRight3 are both 4 and a stored value cannot show which group it came from. Only
/// SecondaryRight7 through SecondaryRight11 (64 to 1024) are distinct.
/// </summary>
[global::System.FlagsAttribute]
internal enum AccessRights
{
    PrimaryRight1 = 1,
    PrimaryRight2 = 2,
    PrimaryRight3 = 4,
    PrimaryRight4 = 8,
    PrimaryRight5 = 16,
    PrimaryRight6 = 32,
    SecondaryRight1 = 1,
    SecondaryRight2 = 2,
    SecondaryRight3 = 4,
    SecondaryRight4 = 8,
    SecondaryRight5 = 16,
    SecondaryRight6 = 32,
    SecondaryRight7 = 64,
    SecondaryRight8 = 128,
    SecondaryRight9 = 256,
    SecondaryRight10 = 512,
    SecondaryRight11 = 1024,
    None = 0
}

/// <summary>
/// Bits 4 and 8 have no name here, so a value such as 4 prints as a plain number rather than a
/// member name.
/// </summary>
[global::System.FlagsAttribute]
internal enum ShareModes
{
    Flag1 = 1,
    Flag2 = 2,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    None = 0
}

/// <summary>
/// There is no member for 0, so default(SignalLevel) or an uninitialized field holds a value with
/// no name.
/// </summary>
internal enum SignalLevel
{
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
    Level5 = 5,
    Level6 = 6,
    Level7 = 7,
    Level8 = 8
}

/// <summary>
/// The smallest set: six codes on Base 335544320, for example Code044FC = 335544320 + 0x44FC
/// (17660) = 335561980.
/// </summary>
internal class ErrorCodeSetD
{
    public const int Base = 335544320;
    public const int Code044FC = 335561980;
    public const int Code00403 = 335545347;
    public const int Code00402 = 335545346;
    public const int Code044FE = 335561982;
    public const int Code004FD = 335545597;
    public const int Code00401 = 335545345;
}

/// <summary>
/// Every member is abstract, so a concrete subclass decides all behavior. The ref uint parameters
/// of ReadBlock, TryReadBlock, CopyRegion, MoveRegion and ComputeChecksum are where an
/// implementation can hand values back to the caller.
/// </summary>
internal abstract class PlatformDriver
{
    public abstract nint GetHandleSize();
    public abstract uint GetFlags();
    public abstract bool IsReady();
    public abstract ulong GetTimestamp();
    public abstract int WriteBlock(nint buffer, int length, ulong position, uint flags, char marker, bool append);
    public abstract void SetCursor(uint position, char marker);
    public abstract void WriteRecord(ulong key, int index, string text);
    public abstract bool TryOpenEntry(string name, int mode);
    public abstract void Flush();
    public abstract void Reset();
    public abstract uint ComputeChecksum(ref uint low, ref uint high, uint seed);
    public abstract uint CopyRegion(bool sourceLocked, nint source, uint sourceLength, ref uint sourceRead, bool destinationLocked, nint destination, uint destinationLength, ref uint destinationWritten, uint options);
    public abstract uint MoveRegion(nint source, uint sourceLength, nint destination, uint destinationLength, ref uint moved, uint options);
    public abstract uint GetStatus();
    public abstract uint ReadBlock(nint buffer, int length, ref uint bytesRead);
    public abstract uint SeekBlock(nint buffer, int length, ulong position);
    public abstract void SetTimestamp(ulong timestamp);
    public abstract void SetFlags(uint flags);
    public abstract uint AllocateSlot(ulong key, uint size);
    public abstract bool IsClosed();
    public abstract void WriteCell(ulong key, uint index, char value);
    public abstract ulong ReadCell(nint buffer, int index);
    public abstract bool TryReadBlock(nint buffer, int length, ref uint bytesRead);
    public abstract int Convert(int value, bool inverse);
    public abstract int GetSlotCount();
    public abstract ulong HashName(string name);
}

internal class ErrorCodeSetE
{
    /// <summary>
    /// Code144E0 here is 268435456 + 0x144E0 (83168) = 268518624.
    /// </summary>
    public const int Base = 268435456;
    public const int Code10202 = 268501506;
    public const int Code08201 = 268468737;
    public const int Code00403 = 268436483;
    public const int Code00405 = 268436485;
    public const int Code144E0 = 268518624;
    public const int Code044FC = 268453116;
    public const int Code00404 = 268436484;
    public const int Code144E8 = 268518632;
    public const int Code04406 = 268452870;
    public const int Code004FD = 268436733;
    public const int Code00401 = 268436481;
    public const int Code044FE = 268453118;
    public const int Code00402 = 268436482;
    public const int Code0C4E4 = 268485860;
    public const int Code04407 = 268452871;
    public const int Code0C4EC = 268485868;
}

[global::System.FlagsAttribute]
internal enum OpenOptions
{
    Option1 = 1,
    Option16 = 16,
    Option32 = 32,
    /// <summary>
    /// Option48 is the union of Option16 and Option32 (16 | 32 = 48), so testing for it with
    /// HasFlag is true only when both bits are set.
    /// </summary>
    Option48 = 48,
    Option256 = 256,
    Option512 = 512,
    /// <summary>
    /// Option512Alt has the same value as Option512, so the two names are interchangeable in
    /// comparisons.
    /// </summary>
    Option512Alt = 512,
    Option1024 = 1024,
    Option4096 = 4096,
    Option8192 = 8192,
    None = 0
}

/// <summary>
/// The header fields are readonly and Render is abstract, so a subclass supplies the drawing.
/// </summary>
internal abstract class ImageHeaderBase
{
    public readonly ushort Width;
    public readonly ushort Height;
    public readonly int OffsetX;
    public readonly int OffsetY;
    public readonly byte BitsPerPixel;

    public abstract void Render();
}

/// <summary>
/// Default is 0, so a zero-initialized field maps to a named member.
/// </summary>
internal enum ColorDepth
{
    Default = 0,
    Depth1 = 1,
    Depth2 = 2,
    Depth3 = 3,
    Depth4 = 4
}

/// <summary>
/// Flag1 | Flag16 gives 17; None is the empty combination.
/// </summary>
[global::System.FlagsAttribute]
internal enum FlagSet
{
    None = 0,
    Flag1 = 1,
    Flag16 = 16
}

internal class ErrorCodeSetF
{
    public const int Base = 100663296;
    /// <summary>
    /// This set also uses five-digit offsets such as 0x7C4E8: 100663296 + 509160 = 101172456 for
    /// Code7C4E8.
    /// </summary>
    public const int Code25A04 = 100817412;
    public const int Code10A02 = 100731394;
    public const int Code18A03 = 100764163;
    public const int Code08A01 = 100698625;
    public const int Code3DA05 = 100915717;
    public const int Code06405 = 100688901;
    public const int Code3DCE0 = 100916448;
    public const int Code7C4E8 = 101172456;
    public const int Code7C4EC = 101172460;
    public const int Code7C4E0 = 101172448;
    public const int Code004FD = 100664573;
    public const int Code05404 = 100684804;
    public const int Code044FE = 100680958;
    public const int Code06406 = 100688902;
    public const int Code01401 = 100668417;
    public const int Code04C07 = 100682759;
    public const int Code3DCE8 = 100916456;
    public const int Code7C4E4 = 101172452;
    public const int Code044FC = 100680956;
    public const int Code01402 = 100668418;
    public const int Code01403 = 100668419;
    public const int Code04601 = 100681217;
}

/// <summary>
/// Sequential layout keeps fields in declaration order. The four ints take 16 bytes and Owner adds
/// the pointer size, giving 20 bytes in a 32-bit process and 24 in a 64-bit one.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct MemoryBlockInfo
{
    public int Offset;
    public int Length;
    internal int Flags;
    internal int Reserved;
    internal nint Owner;
}

/// <summary>
/// Index, MinValue, MaxValue and Extra sit beside the overlapping Data payload, and the payload's
/// meaning is read alongside Tag.
/// </summary>
internal struct ValueUnion
{
    public short Tag;
    public ValueUnion.ValuePayload Data;
    public uint Index;
    public int MinValue;
    public int MaxValue;
    public uint Extra;

    /// <summary>
    /// Raw, Low and High share the same four bytes, so writing one changes the others. On a
    /// little-endian machine Raw = 0x00030002 reads as Low = 2 and High = 3.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct ValuePayload
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public int Raw;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public short Low;
        [global::System.Runtime.InteropServices.FieldOffset(2)]
        public short High;
    }
}

/// <summary>
/// Subclasses receive individual events through OnEvent and a separate close notification through
/// OnClosed.
/// </summary>
internal abstract class EventSink
{
    public abstract void OnEvent(SinkEvent sinkEvent);
    public abstract void OnClosed();
}

/// <summary>
/// The value is passed by ref, so a handler can replace it and the invoker sees the new value; for
/// a struct T this also avoids a copy per call.
/// </summary>
internal delegate void ValueChangedHandler<T>(object obj, ref T value);

/// <summary>
/// Code44203 here is 469762048 + 0x44203 (279043) = 470041091.
/// </summary>
internal class ErrorCodeSetG
{
    public const int Base = 469762048;
    public const int Code10202 = 469828098;
    public const int Code44203 = 470041091;
    public const int Code08201 = 469795329;
    public const int Code00403 = 469763075;
    public const int Code444E8 = 470041832;
    public const int Code044FC = 469779708;
    public const int Code0C4EC = 469812460;
    public const int Code144E8 = 469845224;
    public const int Code004FD = 469763325;
    public const int Code00402 = 469763074;
    public const int Code00405 = 469763077;
    public const int Code04406 = 469779462;
    public const int Code00401 = 469763073;
    public const int Code00404 = 469763076;
    public const int Code044FE = 469779710;
    public const int Code0C4E4 = 469812452;
    public const int Code144E0 = 469845216;
    public const int Code04601 = 469779969;
}

/// <summary>
/// A plain two-argument callback with no return value.
/// </summary>
internal delegate void PairHandler<T1, T2>(T1 paramT1, T2 paramT2);

/// <summary>
/// Three ints in declaration order, 12 bytes in all with no padding.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct Triple
{
    public int First;
    public int Second;
    public int Third;
}
