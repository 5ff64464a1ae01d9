/*
 * Holds three integers whose sequential layout keeps declared field order in memory.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct IntTriplet
{
	public int First;
	public int Second;
	public int Third;
}
