/// <summary>
/// Three connection stages, numbered from Disconnected (0) up to Connected (2).
/// </summary>
internal enum ConnectionState
{
	Disconnected = 0,
	Connecting = 1,
	Connected = 2
}
