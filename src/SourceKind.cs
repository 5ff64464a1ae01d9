/// <summary>
/// Four-value enum, zero through three, stored as Mode in ConfigRecord.
/// </summary>
internal enum SourceKind
{
    SourceZero = 0,
    SourceOne = 1,
    SourceTwo = 2,
    SourceThree = 3
}
