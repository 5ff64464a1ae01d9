/*
 * Sequential layout places an int identifier ahead of the info block for marshaling.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ObjectInfo {
	public int Identifier;

	public phhAbwmjYnDhArwypVYNvRbkGcr Info;
}
