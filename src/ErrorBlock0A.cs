/// <summary>
/// Groups twenty-six integer codes as compile-time constants reached through the type name, with no
/// state and no behaviour beyond an empty constructor.
/// </summary>
internal class ErrorBlock0A
{
    /// <summary>
    /// Because these are const, they can appear in switch case labels and attribute arguments,
    /// where only compile-time constants are accepted.
    /// </summary>
    public const int Code01 = 167772160;

    public const int Code02 = 167903745;

    public const int Code03 = 167821827;

    public const int Code04 = 167838210;

    public const int Code05 = 167920868;

    public const int Code06 = 167789577;

    public const int Code07 = 167773186;

    public const int Code08 = 167773437;

    public const int Code09 = 167789578;

    public const int Code10 = 167855328;

    public const int Code11 = 168281324;

    public const int Code12 = 168281312;

    public const int Code13 = 167789575;

    public const int Code14 = 167789820;

    public const int Code15 = 168281316;

    public const int Code16 = 167773185;

    public const int Code17 = 167773189;

    public const int Code18 = 167855336;

    public const int Code19 = 167773188;

    public const int Code20 = 167920876;

    public const int Code21 = 167789574;

    public const int Code22 = 167773187;

    public const int Code23 = 167789576;

    public const int Code24 = 167789822;

    public const int Code25 = 168281320;

    public const int Code26 = 167790081;

	/// <summary>
	/// The constructor does nothing, and every member is implicitly static because it is const.
	/// </summary>
	public ErrorBlock0A()
	{
	}
}
