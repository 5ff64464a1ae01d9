/// <summary>
/// Names three integer error values: invalid argument, not ready and timeout.
/// </summary>
internal enum ErrorCode
{
	ErrorInvalidArg = 536870917,
	ErrorNotReady = 536870919,
	ErrorTimeout = 536870923
}
