/// <summary>
/// Integer identifiers for one genre of controls, each built as Genre plus an offset. ButtonN is
/// Genre + 1024 + N, SecondaryButtonN is Genre + 17408 + N, and the low byte of each AxisN equals
/// N. Every offset stays below 0x01000000, so value &amp; 0xFF000000 gives back Genre (134217728).
/// </summary>
internal class ActionGenre08
{
	public const int Genre = 134217728;

	public const int Axis2 = 134283778;

	public const int Axis3 = 134365699;

	public const int Axis1 = 134251009;

	public const int Device = 134235390;

	public const int Button5 = 134218757;

	public const int LeftLink = 134268132;

	public const int SecondaryButton9 = 134235145;

	public const int RightLink = 134268140;

	public const int BackLink = 134300904;

	public const int Button4 = 134218756;

	public const int SecondaryButton10 = 134235146;

	public const int Pause = 134235388;

	public const int Button3 = 134218755;

	public const int ForwardLink = 134300896;

	public const int Menu = 134219005;

	public const int Button1 = 134218753;

	public const int Button2 = 134218754;

	public const int Button6 = 134218758;

	public const int Button7 = 134218759;

	public const int SecondaryButton8 = 134235144;

	public const int Hat1 = 134235649;
}
