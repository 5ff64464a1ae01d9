/*
 * Two unsigned 16-bit fields packed on 2-byte boundaries, giving a four-byte layout with no
 * padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct VersionPair
{
	public ushort LeftMotorSpeed;

	public ushort RightMotorSpeed;
}
