/*
 * Sequential layout keeps the four ints in declared order, 16 bytes total.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
internal struct IntQuad
{
	public int Alpha;

	public int Beta;

	public int Gamma;

	public int Delta;
}
