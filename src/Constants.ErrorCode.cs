/// <summary>
/// Unknown is 255, the largest byte value, set apart from the 0 to 3 codes.
/// </summary>
internal enum ErrorCode : byte {
    Unknown = 255,
    None = 0,
    Warning = 1,
    Failure = 2,
    Fatal = 3,
}
