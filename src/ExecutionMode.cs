/// <summary>
/// Synchronous is zero, so an unset value means synchronous execution.
/// </summary>
internal enum ExecutionMode : int {
	Synchronous = 0,
	Asynchronous = 1,
}
