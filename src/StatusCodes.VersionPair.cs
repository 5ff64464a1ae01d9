using System;
using System.Runtime.InteropServices;


/// <summary>
/// Pack = 2 matches the ushort alignment, keeping the record at four bytes with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct VersionPair {
	public ushort Major;
	public ushort Minor;
}
