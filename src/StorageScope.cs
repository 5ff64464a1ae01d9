/// <summary>
/// Storage scopes; Local is zero, the default for unset values.
/// </summary>
internal enum StorageScope : int {
	Local = 0,
	System = 1,
}
