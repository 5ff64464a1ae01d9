/// <summary>
/// Byte offsets into mouse state: three 4-byte axes at 0, 4 and 8, then eight one-byte buttons at
/// 12 to 19, spanning 20 bytes.
/// </summary>
internal enum MouseDataOffset : int
{
	X = 0,

	Y = 4,

	Z = 8,

	Button0 = 12,

	Button1 = 13,

	Button2 = 14,

	Button3 = 15,

	Button4 = 16,

	Button5 = 17,

	Button6 = 18,

	Button7 = 19
}
