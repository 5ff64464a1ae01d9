/*
 * Sequential struct pairing a ButtonInfo value with a thirty-two-bit size field.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct SizedHandle
{
	public ButtonInfo Handle;

	public int Size;
}
