/// <summary>
/// Constants for a genre with two axes and eight buttons, each being Genre plus an offset. For
/// example, Button8 = 251658240 + 1024 + 8 = 251659272.
/// </summary>
internal class ActionGenre0F
{
	public const int Genre = 251658240;

	public const int Axis1 = 251691521;

	public const int Axis2 = 251724290;

	public const int RightLink = 251708652;

	public const int LeftLink = 251708644;

	public const int Button4 = 251659268;

	/// <summary>
	/// SecondaryButton9 and SecondaryButton10 sit at Genre + 17408 + N, a separate run from the
	/// Button values.
	/// </summary>
	public const int SecondaryButton9 = 251675657;

	public const int Button3 = 251659267;

	public const int Button1 = 251659265;

	public const int SecondaryButton10 = 251675658;

	public const int Device = 251675902;

	public const int Button7 = 251659271;

	public const int Pause = 251675900;

	public const int BackLink = 251741416;

	public const int Button6 = 251659270;

	public const int Button2 = 251659266;

	public const int Button8 = 251659272;

	public const int Menu = 251659517;

	public const int Button5 = 251659269;

	public const int ForwardLink = 251741408;
}
