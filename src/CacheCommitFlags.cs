/// <summary>
/// Bit flags for cache commits that combine with OR; Default sets no bits.
/// </summary>
[System.FlagsAttribute]
internal enum CacheCommitFlags : int {
    Default = 0,
    Overwrite = 1,
    OnlyCurrent = 2,
    DangerouslyCommitMerelyToDiskCache = 4,
    Consolidate = 8,
}
