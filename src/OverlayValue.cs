/*
 * Lays out an int tag and a header, followed by three overlapping payload views.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct OverlayValue
{
	[FieldOffset(0)]
	public int Tag;

	[FieldOffset(4)]
	public HeaderData Header;

	/// <summary>
	/// Scalar, Reference and Buffer all start at byte 8, so writing one overwrites the others'
	/// bytes.
	/// </summary>
	[FieldOffset(8)]
	public ScalarPayload Scalar;

	[FieldOffset(8)]
	public ReferencePayload Reference;

	[FieldOffset(8)]
	public BufferPayload Buffer;
}
