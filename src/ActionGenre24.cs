/// <summary>
/// Constants for a genre with six axes and four buttons; each value shares Genre's top byte.
/// </summary>
internal class ActionGenre24
{
	public const int Genre = 603979776;

	public const int Axis4 = 604193284;

	public const int Axis6 = 604127750;

	/// <summary>
	/// Axis3 here is Genre + 98819, not the + 147971 used by other genres, so offsets can't be
	/// copied between classes; its low byte is still 3.
	/// </summary>
	public const int Axis3 = 604078595;

	public const int Axis5 = 604160517;

	public const int Axis1 = 604013057;

	public const int Axis2 = 604045826;

	public const int Button2 = 603980802;

	public const int Pause = 603997436;

	public const int Button1 = 603980801;

	public const int SecondaryButton5 = 603997189;

	public const int Button3 = 603980803;

	public const int Device = 603997438;

	public const int Button4 = 603980804;

	public const int Menu = 603981053;

	public const int Hat1 = 603997697;
}
