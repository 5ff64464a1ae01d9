/// <summary>
/// User kinds where Unknown is -1, below the valid values 0 through 3.
/// </summary>
internal enum UserKind : int {
	Unknown = -1,
	LocalUser = 0,
	RemoteUser = 1,
	LocalGuest = 2,
	RemoteGuest = 3,
};
