/// <summary>
/// Sequential layout keeps X before Y as two 32-bit ints, matching a native point; don't reorder.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct IntPoint
{
	public int X;

	public int Y;
}
