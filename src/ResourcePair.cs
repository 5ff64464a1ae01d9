/// <summary>
/// Pairs a native message with a raw input union as one value.
/// </summary>
internal struct ResourcePair
{
	public NativeMessage Primary;

	public RawInputUnion Secondary;
}
