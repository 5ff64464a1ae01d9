/// <summary>
/// Filtering choice; zero, and so any default-initialized field, means Default.
/// </summary>
internal enum FilterMode : int
{
	Default = 0,

	NoFiltering = 1,

	CustomFiltering = 2
}
