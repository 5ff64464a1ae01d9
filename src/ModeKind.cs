/// <summary>
/// Two modes numbered from 1, with no member for zero.
/// </summary>
internal enum ModeKind
{
	Primary = 1,
	Secondary = 2
}
