/// <summary>
/// Two-member enum with explicit values zero and one.
/// </summary>
internal enum ModeKind
{
    ModeZero = 0,
    ModeOne = 1,
}
