/// <summary>
/// Zero is Idle, so a default or uninitialised Stage reads as Idle.
/// </summary>
internal enum Stage : int
{
	Idle = 0,
	Starting = 1,
	Running = 2,
	Stopping = 3,
	Stopped = 4,
}
