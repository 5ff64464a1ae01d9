/// <summary>
/// Two access modes, where Shared is the zero default value.
/// </summary>
internal enum AccessMode : int {
	Shared = 0,
	Exclusive = 1,
}
