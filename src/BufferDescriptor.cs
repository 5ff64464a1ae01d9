/*
 * Sequential layout keeps Kind, Length, Address and Cookie in declared order for native interop.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct BufferDescriptor
{
	public LoadLevel Kind;

	public int Length;

	public nint Address;

	public nint Cookie;
}
