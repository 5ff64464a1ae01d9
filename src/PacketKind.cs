/// <summary>
/// Byte codes 1 through 8, plus 11 and 19; other byte values are unnamed.
/// </summary>
enum PacketKind : byte
{
    Kind1 = 1,
    Kind2 = 2,
    Kind3 = 3,
    Kind4 = 4,
    Kind5 = 5,
    Kind6 = 6,
    Kind7 = 7,
    Kind8 = 8,
    Kind11 = 11,
    Kind19 = 19
}
