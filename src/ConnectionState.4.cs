/// <summary>
/// Three states with implicit values 0, 1 and 2, so a default-initialized field reads as
/// Disconnected.
/// </summary>
internal enum ConnectionState
{
	Disconnected,
	Connecting,
	Connected
}
