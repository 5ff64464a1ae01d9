/// <summary>
/// A small genre with three buttons, Menu, Pause and Device; ButtonN equals 335544320 + 1024 + N.
/// </summary>
internal class ActionGenre14
{
	public const int Genre = 335544320;

	public const int Pause = 335561980;

	public const int Button3 = 335545347;

	public const int Button2 = 335545346;

	public const int Device = 335561982;

	public const int Menu = 335545597;

	public const int Button1 = 335545345;
}
