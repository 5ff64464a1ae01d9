/// <summary>
/// Holds the 25 int constants of this group. They are compile-time constants, so the compiler
/// copies their values into each place that uses them, and callers in this assembly must be rebuilt
/// after any change. Every value here has the high byte 0x1E, which keeps it distinct from every
/// constant in the other four classes.
/// </summary>
internal class StatusCodesPrimary
{
    /// <summary>
    /// The lower 24 bits of this first value are all zero. The other values differ from it only in
    /// those bits, and their order does not follow the numbers in the names.
    /// </summary>
    public const int PrimaryCode01 = 0x1E000000;
    public const int PrimaryCode02 = 0x1E008201;
    /// <summary>
    /// The same lower 24 bits, 0x010202, appear in a value in every class in this document. For
    /// example, 0x1E010202 here and NoticeCode03 0x0C010202 differ only in the high byte, so any
    /// comparison must use the full 32-bit value to tell them apart.
    /// </summary>
    public const int PrimaryCode03 = 0x1E010202;
    public const int PrimaryCode04 = 0x1E018203;
    public const int PrimaryCode05 = 0x1E00C4E4;
    public const int PrimaryCode06 = 0x1E000404;
    public const int PrimaryCode07 = 0x1E00440B;
    public const int PrimaryCode08 = 0x1E0144E0;
    public const int PrimaryCode09 = 0x1E004408;
    public const int PrimaryCode10 = 0x1E00440C;
    public const int PrimaryCode11 = 0x1E00440D;
    public const int PrimaryCode12 = 0x1E000401;
    public const int PrimaryCode13 = 0x1E00C4EC;
    public const int PrimaryCode14 = 0x1E0144E8;
    public const int PrimaryCode15 = 0x1E000402;
    public const int PrimaryCode16 = 0x1E004407;
    public const int PrimaryCode17 = 0x1E000403;
    public const int PrimaryCode18 = 0x1E0044FC;
    public const int PrimaryCode19 = 0x1E00440A;
    public const int PrimaryCode20 = 0x1E004409;
    public const int PrimaryCode21 = 0x1E000406;
    public const int PrimaryCode22 = 0x1E000405;
    public const int PrimaryCode23 = 0x1E0044FE;
    public const int PrimaryCode24 = 0x1E0004FD;
    public const int PrimaryCode25 = 0x1E004601;
}
/// <summary>
/// Holds 31 int constants, the largest group, and every one has the high byte 0x07. Within the
/// class no two values are equal, so any of them could serve as distinct case labels in one switch,
/// since a repeated value would fail to compile there.
/// </summary>
internal class StatusCodesSecondary
{
    /// <summary>
    /// Like the other first entries, only the high byte is set. It is the only value in this class
    /// whose lower 24 bits are zero.
    /// </summary>
    public const int SecondaryCode01 = 0x07000000;
    public const int SecondaryCode02 = 0x07024205;
    public const int SecondaryCode03 = 0x07038203;
    public const int SecondaryCode04 = 0x07008201;
    public const int SecondaryCode05 = 0x0701C204;
    public const int SecondaryCode06 = 0x07010202;
    public const int SecondaryCode07 = 0x0703C4E8;
    public const int SecondaryCode08 = 0x07004408;
    public const int SecondaryCode09 = 0x07000401;
    public const int SecondaryCode10 = 0x0700C4EC;
    public const int SecondaryCode11 = 0x070044FE;
    public const int SecondaryCode12 = 0x0707C4E8;
    public const int SecondaryCode13 = 0x0707C4E4;
    public const int SecondaryCode14 = 0x070004FD;
    /// <summary>
    /// Every value in these tables is positive when read as an int, because no high byte used
    /// reaches 0x80. Comparisons and sorting therefore behave the same whether the values are
    /// treated as signed or unsigned.
    /// </summary>
    public const int SecondaryCode15 = 0x070244EC;
    public const int SecondaryCode16 = 0x070044FC;
    public const int SecondaryCode17 = 0x07004407;
    public const int SecondaryCode18 = 0x0707C4EC;
    public const int SecondaryCode19 = 0x070144E8;
    public const int SecondaryCode20 = 0x070244E4;
    public const int SecondaryCode21 = 0x0700C4E4;
    public const int SecondaryCode22 = 0x0703C4E0;
    public const int SecondaryCode23 = 0x07004405;
    public const int SecondaryCode24 = 0x0707C4E0;
    public const int SecondaryCode25 = 0x07000402;
    public const int SecondaryCode26 = 0x07004404;
    public const int SecondaryCode27 = 0x070144E0;
    public const int SecondaryCode28 = 0x07004409;
    public const int SecondaryCode29 = 0x07004406;
    public const int SecondaryCode30 = 0x07000403;
    public const int SecondaryCode31 = 0x07004601;
}
/// <summary>
/// Holds 27 int constants, and every one has the high byte 0x03. Several of its lower parts, such
/// as 0x005C05 and 0x004C06, occur in no other class here.
/// </summary>
internal class ErrorCodesPrimary
{
    public const int PrimaryErrorCode01 = 0x03000000;
    public const int PrimaryErrorCode02 = 0x03045205;
    public const int PrimaryErrorCode03 = 0x03014A06;
    public const int PrimaryErrorCode04 = 0x03039203;
    public const int PrimaryErrorCode05 = 0x03020204;
    public const int PrimaryErrorCode06 = 0x03008A01;
    public const int PrimaryErrorCode07 = 0x03010202;
    public const int PrimaryErrorCode08 = 0x030144E8;
    public const int PrimaryErrorCode09 = 0x0307C4EC;
    public const int PrimaryErrorCode10 = 0x03005C05;
    public const int PrimaryErrorCode11 = 0x030044FE;
    public const int PrimaryErrorCode12 = 0x0300CCE4;
    public const int PrimaryErrorCode13 = 0x03005C04;
    public const int PrimaryErrorCode14 = 0x0303D4E0;
    public const int PrimaryErrorCode15 = 0x03000C02;
    public const int PrimaryErrorCode16 = 0x030144E0;
    public const int PrimaryErrorCode17 = 0x03004C06;
    public const int PrimaryErrorCode18 = 0x0300CCEC;
    public const int PrimaryErrorCode19 = 0x030244E4;
    public const int PrimaryErrorCode20 = 0x03004C07;
    public const int PrimaryErrorCode21 = 0x03000C01;
    public const int PrimaryErrorCode22 = 0x030244EC;
    public const int PrimaryErrorCode23 = 0x030044FC;
    public const int PrimaryErrorCode24 = 0x030004FD;
    public const int PrimaryErrorCode25 = 0x0307C4E4;
    public const int PrimaryErrorCode26 = 0x03000C03;
    public const int PrimaryErrorCode27 = 0x03004601;
}
/// <summary>
/// Holds 26 int constants, and every one has the high byte 0x0A. The lower 24 bits repeat across
/// classes just as the other groups' do, for example 0x0A010202 and 0x1E010202.
/// </summary>
internal class ErrorCodesSecondary
{
    public const int SecondaryErrorCode01 = 0x0A000000;
    public const int SecondaryErrorCode02 = 0x0A020201;
    public const int SecondaryErrorCode03 = 0x0A00C203;
    public const int SecondaryErrorCode04 = 0x0A010202;
    public const int SecondaryErrorCode05 = 0x0A0244E4;
    public const int SecondaryErrorCode06 = 0x0A004409;
    public const int SecondaryErrorCode07 = 0x0A000402;
    public const int SecondaryErrorCode08 = 0x0A0004FD;
    public const int SecondaryErrorCode09 = 0x0A00440A;
    public const int SecondaryErrorCode10 = 0x0A0144E0;
    public const int SecondaryErrorCode11 = 0x0A07C4EC;
    public const int SecondaryErrorCode12 = 0x0A07C4E0;
    public const int SecondaryErrorCode13 = 0x0A004407;
    public const int SecondaryErrorCode14 = 0x0A0044FC;
    public const int SecondaryErrorCode15 = 0x0A07C4E4;
    public const int SecondaryErrorCode16 = 0x0A000401;
    public const int SecondaryErrorCode17 = 0x0A000405;
    public const int SecondaryErrorCode18 = 0x0A0144E8;
    public const int SecondaryErrorCode19 = 0x0A000404;
    public const int SecondaryErrorCode20 = 0x0A0244EC;
    public const int SecondaryErrorCode21 = 0x0A004406;
    public const int SecondaryErrorCode22 = 0x0A000403;
    public const int SecondaryErrorCode23 = 0x0A004408;
    public const int SecondaryErrorCode24 = 0x0A0044FE;
    public const int SecondaryErrorCode25 = 0x0A07C4E8;
    public const int SecondaryErrorCode26 = 0x0A004601;
}
/// <summary>
/// Holds 18 int constants, and every one has the high byte 0x0C. This is the smallest group.
/// </summary>
internal class NoticeCodes
{
    public const int NoticeCode01 = 0x0C000000;
    public const int NoticeCode02 = 0x0C008201;
    public const int NoticeCode03 = 0x0C010202;
    public const int NoticeCode04 = 0x0C004406;
    public const int NoticeCode05 = 0x0C00C4EC;
    public const int NoticeCode06 = 0x0C004408;
    public const int NoticeCode07 = 0x0C0044FE;
    public const int NoticeCode08 = 0x0C00C4E4;
    public const int NoticeCode09 = 0x0C0044FC;
    public const int NoticeCode10 = 0x0C000401;
    public const int NoticeCode11 = 0x0C000404;
    public const int NoticeCode12 = 0x0C0144E8;
    public const int NoticeCode13 = 0x0C000403;
    public const int NoticeCode14 = 0x0C0144E0;
    public const int NoticeCode15 = 0x0C0004FD;
    public const int NoticeCode16 = 0x0C004407;
    /// <summary>
    /// Unlike its neighbours, this constant is declared internal. Because the class itself is
    /// internal, it is reachable from exactly the same code as the public members beside it.
    /// </summary>
    internal const int NoticeCode17 = 0x0C000402;
    /// <summary>
    /// The last entry's lower 24 bits, 0x000405, also occur in the primary status and secondary
    /// error groups.
    /// </summary>
    public const int NoticeCode18 = 0x0C000405;
}
