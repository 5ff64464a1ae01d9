/// <summary>
/// Two-value mode selector; zero, and so any default value, is Synchronous.
/// </summary>
internal enum ExecutionMode : int
{
	Synchronous = 0,

	Asynchronous = 1
}
