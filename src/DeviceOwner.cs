/// <summary>
/// Four owner kinds plus Unknown at -1; the others count up from 0.
/// </summary>
internal enum DeviceOwner
{
	Unknown = -1,
	LocalUser,
	RemoteUser,
	LocalGuest,
	RemoteGuest
}
