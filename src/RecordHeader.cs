/// <summary>
/// Holds a record's type code, version, length and a native-sized handle.
/// </summary>
internal struct RecordHeader {

	public ushort TypeCode;

	public ushort Version;

	public int Length;

	public nint Handle;

	/// <summary>
	/// The two ushorts and the int take 8 bytes, and the pointer-sized handle adds 4 or 8, giving
	/// 12 or 16.
	/// </summary>
	public static int HeaderSize => 8 + System.IntPtr.Size;
}
