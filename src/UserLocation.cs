/// <summary>
/// Unknown is -1, so the zero default already means LocalUser.
/// </summary>
internal enum UserLocation : int {
	Unknown = -1,
	LocalUser = 0,
	RemoteUser = 1,
	LocalGuest = 2,
	RemoteGuest = 3,
}
