/// <summary>
/// Values rise in declared order, so comparisons such as level &gt;= Level.High hold.
/// </summary>
internal enum Level {
    None = 0,
    RawInput = 1,
    Medium = 2,
    High = 3,
    Hid = 4,
}
