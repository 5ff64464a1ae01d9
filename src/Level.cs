/// <summary>
/// Values rise with severity, so comparisons such as level &gt;= Level.High hold.
/// </summary>
internal enum Level {
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}
