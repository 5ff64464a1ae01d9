/// <summary>
/// Holds six public int fields, all zero in a default instance.
/// </summary>
internal struct IntBlock
{
	public int Component0;

	public int Component1;

	public int Component2;

	public int Component3;

	public int Component4;

	public int Component5;
}
