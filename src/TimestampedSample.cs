/*
 * Three integer values followed by a sample tag, laid out sequentially for interop.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct TimestampedSample
{
	public int ValueA;
	public int ValueB;
	public int ValueC;
	public SampleTag Tag;
}
