/// <summary>
/// Five lifecycle values 0 through 4; a default-initialized field is Uninitialized.
/// </summary>
internal enum InitializationStage
{
	Uninitialized,
	Starting,
	Running,
	Stopping,
	Stopped
}
