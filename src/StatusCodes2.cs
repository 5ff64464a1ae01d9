/// <summary>
/// Holds eighteen integer constants under numbered names, each inlined into callers as a const. The
/// suffixes do not order the values: StatusCode03 (201392642) exceeds StatusCode04 (201344006).
/// </summary>
internal class StatusCodes2 {
	public const int StatusCode01 = 201326592;

	public const int StatusCode02 = 201359873;

	public const int StatusCode03 = 201392642;

	public const int StatusCode04 = 201344006;

	public const int StatusCode05 = 201377004;

	public const int StatusCode06 = 201344008;

	public const int StatusCode07 = 201344254;

	public const int StatusCode08 = 201376996;

	public const int StatusCode09 = 201344252;

	public const int StatusCode10 = 201327617;

	public const int StatusCode11 = 201327620;

	public const int StatusCode12 = 201409768;

	public const int StatusCode13 = 201327619;

	public const int StatusCode14 = 201409760;

	public const int StatusCode15 = 201327869;

	public const int StatusCode16 = 201344007;

	/// <summary>
	/// Unlike its siblings this constant is internal, but because the class is internal too, every
	/// constant here is reachable from the same assembly only.
	/// </summary>
	internal const int StatusCode17 = 201327618;

	public const int StatusCode18 = 201327621;
}
