/// <summary>
/// Two error codes that share the 0x10000000 prefix and differ only in their low digits.
/// </summary>
internal enum ErrorCode {
    InvalidArgument = unchecked((int) 0x10000003),
    InvalidState = unchecked((int) 0x10000005),
}
