/// <summary>
/// A flat table of int constants with no grouping in the type itself. Many names share a value; for
/// example Constant01, Constant10, Constant21 and Constant22 are all 1. Comparing against one name
/// therefore also matches the others, and two such names can't both be case labels in one switch,
/// because C# rejects duplicate case values.
/// </summary>
internal class NativeConstants
{
	public const int Constant01 = 1;

	public const int Constant02 = 6;

	public const int Constant03 = 5;

	public const int Constant04 = 2;

	public const int Constant05 = 4;

	public const int Constant06 = 3;

	public const int Constant07 = 9;

	public const int Constant08 = 11;

	public const int Constant09 = 10;

	/// <summary>
	/// Same value as Constant01, just as Constant11 repeats Constant02's value of 6.
	/// </summary>
	public const int Constant10 = 1;

	public const int Constant11 = 6;

	public const int Constant12 = 8;

	public const int Constant13 = 2;

	public const int Constant14 = 7;

	public const int Constant15 = 3;

	public const int Constant16 = 4;

	/// <summary>
	/// Constant17 is the only zero in the class, and so the only one matching a default int.
	/// </summary>
	public const int Constant17 = 0;

	public const int Constant18 = 5;

	public const int Constant19 = 12;

	public const int Constant20 = 2;

	public const int Constant21 = 1;

	public const int Constant22 = 1;

	public const int Constant23 = 2;

	public const int Constant24 = 3;

	public const int Constant25 = 5;

	public const int Constant26 = 4;

	public const int Constant27 = 2;

	public const int Constant28 = 3;

	public const int Constant29 = 1;

	public const int Constant30 = 1;

	public const int Constant31 = 3;

	public const int Constant32 = 2;

	public const int Constant33 = 4;

	public const int Constant34 = 1;

	public const int Constant35 = 3;

	public const int Constant36 = 2;

	public const int Constant37 = 4;

	public const int Constant38 = 3;

	public const int Constant39 = 2;

	public const int Constant40 = 4;

	public const int Constant41 = 5;

	public const int Constant42 = 2;

	public const int Constant43 = 2;

	public const int Constant44 = 4;

	public const int Constant45 = 3;

	public const int Constant46 = 5;

	public const int Constant47 = 11;

	public const int Constant48 = 4;

	public const int Constant49 = 3;

	public const int Constant50 = 7;

	public const int Constant51 = 6;

	public const int Constant52 = 10;

	public const int Constant53 = 9;

	/// <summary>
	/// Constant54 holds 13, the largest value here.
	/// </summary>
	public const int Constant54 = 13;

	public const int Constant55 = 2;

	public const int Constant56 = 12;

	public const int Constant57 = 8;
}
