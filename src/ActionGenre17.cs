/// <summary>
/// Constants for a genre with two axes, six buttons and seven secondary buttons, all equal to Genre
/// plus a low-24-bit offset.
/// </summary>
internal class ActionGenre17
{
	public const int Genre = 385875968;

	public const int Axis2 = 385942018;

	public const int Axis1 = 385909249;

	/// <summary>
	/// SecondaryButton7 to SecondaryButton13 cover the consecutive values 385893383 to 385893389,
	/// that is Genre + 17408 + N, though they are declared out of value order.
	/// </summary>
	public const int SecondaryButton11 = 385893387;

	public const int Menu = 385877245;

	public const int LeftLink = 385926372;

	public const int SecondaryButton13 = 385893389;

	public const int BackLink = 385959144;

	public const int RightLink = 385926380;

	public const int ForwardLink = 385959136;

	public const int SecondaryButton12 = 385893388;

	public const int SecondaryButton7 = 385893383;

	public const int Button4 = 385876996;

	public const int Button3 = 385876995;

	public const int Button1 = 385876993;

	public const int Button6 = 385876998;

	public const int SecondaryButton8 = 385893384;

	public const int Pause = 385893628;

	public const int Button2 = 385876994;

	public const int SecondaryButton10 = 385893386;

	public const int Button5 = 385876997;

	public const int Device = 385893630;

	public const int SecondaryButton9 = 385893385;
}
