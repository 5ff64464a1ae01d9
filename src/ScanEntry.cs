/// <summary>
/// Pairs an entry kind with a primary and a secondary integer.
/// </summary>
internal struct ScanEntry
{
    public EntryKind Kind;
    public int Primary;
    public int Secondary;
}
