/// <summary>
/// Three axes and one hat for this genre, each Genre plus a low-24-bit offset.
/// </summary>
internal class ActionGenre0E
{
	public const int Genre = 234881024;

	public const int Axis1 = 234914305;

	public const int Axis2 = 234947074;

	public const int Axis3 = 235028995;

	public const int Hat1 = 234898945;
}
