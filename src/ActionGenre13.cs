/// <summary>
/// Constants for a genre whose members sit at Genre plus offsets kept in the low 24 bits. For
/// example, Hat1 = 318767104 + 17921 = 318785025.
/// </summary>
internal class ActionGenre13
{
	public const int Genre = 318767104;

	public const int Axis2 = 318833154;

	public const int Axis1 = 318800385;

	public const int Button7 = 318768135;

	/// <summary>
	/// SecondaryButton values follow Genre + 17408 + N: 318767104 + 17416 = 318784520.
	/// </summary>
	public const int SecondaryButton8 = 318784520;

	public const int Button5 = 318768133;

	public const int Button6 = 318768134;

	public const int Button3 = 318768131;

	public const int Button2 = 318768130;

	public const int Button4 = 318768132;

	public const int LeftLink = 318817508;

	public const int SecondaryButton9 = 318784521;

	public const int BackLink = 318850280;

	public const int RightLink = 318817516;

	public const int Menu = 318768381;

	public const int ForwardLink = 318850272;

	public const int Device = 318784766;

	public const int Button1 = 318768129;

	public const int Pause = 318784764;

	public const int Hat1 = 318785025;
}
