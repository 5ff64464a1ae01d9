/*
 * Pack = 1 removes padding; four ints give exactly 16 bytes, the same size as IntQuad.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedQuadInt
{
	public int First;

	public int Second;

	public int Third;

	public int Fourth;
}
