/*
 * Holds two 32-bit ints back to back in exactly eight bytes.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
internal struct IntPair
{
	public int Low;

	/// <summary>
	/// Sits at byte offset 4, right after Low.
	/// </summary>
	public int High;
}
