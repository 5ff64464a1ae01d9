/*
 * Sequential pair of an event code and its integer value.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct EventRecord {
	public EventCode Code;
	public int Value;
}
