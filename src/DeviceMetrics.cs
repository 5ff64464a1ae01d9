/*
 * Six sequential integers describing a device: a kind code, a sub-kind code and four values.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceMetrics
{
	public int KindCode;
	public int SubKindCode;
	public int ValueA;
	public int ValueB;
	public int ValueC;
	public int ValueD;
}
