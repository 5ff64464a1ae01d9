/// <summary>
/// Genre-based constants laid out like the ActionGenre classes. Genre is 452984832, and each
/// control adds the same offsets, for example Button1 = Genre + 1025 and Hat1 = Genre + 17921.
/// </summary>
internal class ErrorCodes
{
	public const int Genre = 452984832;

	public const int Axis1 = 453018113;

	public const int Button4 = 452985860;

	/// <summary>
	/// SecondaryButton5 through SecondaryButton8 follow Genre + 17408 + N.
	/// </summary>
	public const int SecondaryButton5 = 453002245;

	public const int RightLink = 453035244;

	public const int SecondaryButton6 = 453002246;

	public const int LeftLink = 453035236;

	public const int Button3 = 452985859;

	public const int SecondaryButton7 = 453002247;

	public const int Button1 = 452985857;

	public const int Device = 453002494;

	public const int BackLink = 453068008;

	public const int Pause = 453002492;

	public const int ForwardLink = 453068000;

	public const int Button2 = 452985858;

	public const int SecondaryButton8 = 453002248;

	public const int Menu = 452986109;

	public const int Axis2 = 453050882;

	public const int Hat1 = 453002753;
}
