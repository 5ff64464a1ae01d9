/*
 * Explicit layout places the pointer, keyboard and HID payloads together at offset eight, so
 * writing one overwrites the others.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct RawInputUnion
{
	[FieldOffset(0)]
	public int Status;

	[FieldOffset(4)]
	public LoadLevel Extra;

	[FieldOffset(8)]
	public WindowMessageInfo PointerPart;

	[FieldOffset(8)]
	public KeyboardPayload BufferPart;

	[FieldOffset(8)]
	public HidPayload HandlePart;
}
