/*
 * Pairs a key record with an integer ordinal in sequential layout.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential)]
internal struct CountedEntry
{
	public KeyRecord Key;
	public int Ordinal;
}
