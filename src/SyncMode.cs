/// <summary>
/// Two synchronization modes numbered 1 and 2, with no name for zero.
/// </summary>
internal enum SyncMode
{
	SyncOne = 1,
	SyncTwo = 2
}
