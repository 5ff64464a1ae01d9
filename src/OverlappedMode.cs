/// <summary>
/// NonOverlapped is zero, so default values select non-overlapped mode.
/// </summary>
internal enum OverlappedMode : int {
	NonOverlapped = 0,
	Overlapped = 1,
}
