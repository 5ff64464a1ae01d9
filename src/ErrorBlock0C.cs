/// <summary>
/// Groups eighteen integer codes as compile-time constants read through the type name; the class
/// keeps no state.
/// </summary>
internal class ErrorBlock0C
{
    public const int Code01 = 201326592;

    public const int Code02 = 201359873;

    public const int Code03 = 201392642;

    public const int Code04 = 201344006;

    public const int Code05 = 201377004;

    public const int Code06 = 201344008;

    public const int Code07 = 201344254;

    public const int Code08 = 201376996;

    public const int Code09 = 201344252;

    public const int Code10 = 201327617;

    public const int Code11 = 201327620;

    public const int Code12 = 201409768;

    public const int Code13 = 201327619;

    public const int Code14 = 201409760;

    public const int Code15 = 201327869;

    public const int Code16 = 201344007;

    /// <summary>
    /// This one is declared internal while its neighbours are public, but inside an internal class
    /// both reach the same code, so the difference has no effect on access.
    /// </summary>
    internal const int Code17 = 201327618;

    public const int Code18 = 201327621;

	public ErrorBlock0C()
	{
	}
}
