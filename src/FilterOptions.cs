/// <summary>
/// Combinable flags: 1 and 16 can be OR-ed together, and None means neither is set.
/// </summary>
[System.FlagsAttribute]
internal enum FilterOptions : int
{
	None = 0,

	IncludeNonStandard = 1,

	ModidyIfNeeded = 16
}
