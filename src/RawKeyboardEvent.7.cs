/*
 * Keyboard event record laid out in declaration order with 1-byte packing, so no padding is added
 * between fields and reordering them changes the layout.
 */
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardEvent
{
	public short ScanCode;

	public ScanCodeFlags Flags;

	public short Reserved;

	public short VirtualKey;

	public KeyState Message;

	public int ExtraInfo;
}
