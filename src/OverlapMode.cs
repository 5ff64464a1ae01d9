/// <summary>
/// Two-state choice; zero, the default, is NonOverlapped.
/// </summary>
internal enum OverlapMode : int
{
	NonOverlapped = 0,

	Overlapped = 1
}
