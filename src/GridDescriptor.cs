/// <summary>
/// Groups three integer extents with a layout transform and a stream format binding.
/// </summary>
internal struct GridDescriptor
{
	public int Width;

	public int Height;

	public int Depth;

	public Transform3D Layout;

	public StreamBinding Format;
}
