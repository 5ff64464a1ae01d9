/*
 * A byte-packed 16-byte record: three ints, then Info at offset 12.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct TimestampedRecord
{
	public int Kind;

	public int Length;

	public int Offset;

	public FixedInt Info;
}
