/*
 * Sequential layout keeps the three ints first, then the nested block, in the declared order.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ExtendedHeader
{
	public int Identifier;

	public int Length;

	public int Offset;

	public ExtensionBlock Extension;
}
