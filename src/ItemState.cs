/// <summary>
/// Lifecycle states numbered 0 to 5 in declaration order, so default(ItemState) is Idle.
/// </summary>
internal enum ItemState {
	Idle,
	Starting,
	Running,
	Paused,
	Stopping,
	Stopped
}
