/// <summary>
/// Tests a FilterItem passed by reference, returning whether it satisfies the filter.
/// </summary>
internal interface IItemFilter
{
	bool Matches(ref FilterItem p0);
}
