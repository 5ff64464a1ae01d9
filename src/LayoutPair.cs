/*
 * Sequential pairing of a handle record header with a body record.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential)]
internal struct LayoutPair
{
	public HandleRecord Header;
	public BodyRecord Body;
}
