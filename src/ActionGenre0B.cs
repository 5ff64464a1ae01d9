/// <summary>
/// Identifier constants for another genre, each equal to Genre (184549376) plus an offset in the
/// low 24 bits, so masking with 0xFF000000 recovers Genre. Button1 through Button7 run from
/// 184550401 to 184550407.
/// </summary>
internal class ActionGenre0B
{
	public const int Genre = 184549376;

	public const int Axis2 = 184615426;

	public const int Axis3 = 184697347;

	public const int Button5 = 184550405;

	public const int SecondaryButton8 = 184566792;

	public const int Button6 = 184550406;

	public const int SecondaryButton9 = 184566793;

	public const int Button3 = 184550403;

	public const int Hat1 = 184567297;

	public const int Button1 = 184550401;

	public const int Axis1 = 184582657;

	/// <summary>
	/// RotateLeftLink and RotateRightLink differ by 8, the same gap as between LeftLink and
	/// RightLink and between ForwardLink and BackLink.
	/// </summary>
	public const int RotateLeftLink = 184698084;

	public const int ForwardLink = 184632544;

	public const int LeftLink = 184599780;

	public const int RightLink = 184599788;

	public const int Pause = 184567036;

	public const int RotateRightLink = 184698092;

	public const int Device = 184567038;

	public const int BackLink = 184632552;

	public const int Menu = 184550653;

	public const int Button4 = 184550404;

	public const int Button7 = 184550407;

	public const int Button2 = 184550402;
}
