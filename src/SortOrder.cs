/// <summary>
/// Sort directions start at 1, so default(SortOrder), which is 0, matches no member.
/// </summary>
internal enum SortOrder
{
    Ascending = 1,
    Descending = 2
}
