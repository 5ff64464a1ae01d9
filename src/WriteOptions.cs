/// <summary>
/// Bit flags for write calls, where WriteDirect and IgnoreExpectedReportSize can be combined and
/// None sets neither.
/// </summary>
[System.Flags]
internal enum WriteOptions {
    None = 0,
    WriteDirect = 1 << 0,
    IgnoreExpectedReportSize = 1 << 1,
}
