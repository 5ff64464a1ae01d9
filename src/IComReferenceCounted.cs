/*
 * Declares COM-style interface lookup and reference counting, returning raw results rather than
 * throwing exceptions.
 */
using System.Runtime.InteropServices;

[Guid("00000000-0000-0000-C000-000000000046")]
internal interface IComReferenceCounted
{
	[PreserveSig]
	HResult QueryInterface(ref System.Guid interfaceId, out nint handle);
	[PreserveSig]
	int AddReference();
	[PreserveSig]
	int Release();
}
