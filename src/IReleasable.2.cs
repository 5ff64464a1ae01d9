/// <summary>
/// Single parameterless Release call for types that free what they hold.
/// </summary>
internal interface IReleasable {
	void Release();
}
