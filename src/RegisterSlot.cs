/// <summary>
/// Named offsets that step by four up to 12, then by one from 12 through 19.
/// </summary>
internal enum RegisterSlot {
    Offset0 = 0,
    Offset4 = 4,
    Offset8 = 8,
    Offset12 = 12,
    Offset13 = 13,
    Offset14 = 14,
    Offset15 = 15,
    Offset16 = 16,
    Offset17 = 17,
    Offset18 = 18,
    Offset19 = 19,
}
