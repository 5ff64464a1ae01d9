/// <summary>
/// Holds one default count of 100, compiled into callers as a const.
/// </summary>
internal static class Limits {

	public const int DefaultCount = 100;
}
