/*
 * Sequential sample of two 64-bit halves, a sample kind and a size.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct TimeSample {
	public ulong Low;
	public ulong High;
	public SampleKind Kind;
	public uint Size;
}
