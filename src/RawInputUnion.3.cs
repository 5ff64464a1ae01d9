/// <summary>
/// Holds mouse and keyboard data; with no explicit layout attributes, the two fields occupy
/// separate storage.
/// </summary>
internal struct RawInputUnion
{
	public RawMouseData RawMouseData;

	public RawKeyboardData RawKeyboardData;
}
