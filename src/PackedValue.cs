/// <summary>
/// Two shorts, an int and a pointer-sized handle, in declared order.
/// </summary>
internal struct PackedValue
{
	public short FlagsLow;

	public short FlagsHigh;

	public int Value;

	public System.IntPtr Handle;
}
