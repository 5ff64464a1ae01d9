/// <summary>
/// Groups constants for the Steamworks native API: the 32- and 64-bit library names, interface
/// version strings, and numeric sizes, bounds and signs.
/// </summary>
internal class SteamNativeConstants {
	public const string Win32LibraryName = "steam_api";

	public const string Win64LibraryName = "steam_api64";

	public const ulong Size16 = 16UL;

	public const ulong Alignment16 = 16UL;

	public const ulong Size32 = 32UL;

	public const ulong Size8 = 8UL;

	/// <summary>
	/// Equals ulong.MaxValue, which is 2^64 − 1.
	/// </summary>
	public const ulong MaxValue = 18446744073709551615UL;

	public const float NegativeOne = -1f;

	public const float PositiveOne = 1f;

	public const ulong Zero = 0UL;

	public const string SteamControllerInterface = "SteamController006";

	public const string SteamUtilsInterface = "SteamUtils009";
}
