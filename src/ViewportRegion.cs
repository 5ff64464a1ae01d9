/// <summary>
/// Offset, length and a rect descriptor; Id is internal while the other fields are public.
/// </summary>
internal struct ViewportRegion
{
	internal int Id;

	public int Offset;

	public int Length;

	public ViewportRect Descriptor;
}
