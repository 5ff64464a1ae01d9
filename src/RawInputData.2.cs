/*
 * Sequential raw input record: an event header followed by its payload union.
 */
using System.Runtime.InteropServices;



[StructLayout(LayoutKind.Sequential)]
internal struct RawInputData {
	public EventDescriptor Header;
	public InputUnion Payload;
}
