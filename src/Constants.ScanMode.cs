/// <summary>
/// Numbering starts at 1, so default(ScanMode) is 0 and matches no member.
/// </summary>
internal enum ScanMode : int {
    Single = 1,
    Continuous = 2,
}
