/// <summary>
/// Filtering choices, where the zero value Default is used when nothing is set.
/// </summary>
internal enum FilterMode
{
    Default = 0,
    NoFiltering = 1,
    CustomFiltering = 2
}
