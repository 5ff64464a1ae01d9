/// <summary>
/// Declares twenty-seven named int constants with no methods or state, visible only inside the
/// assembly. Because they are const, each value is copied into calling code at compile time, so an
/// edited value takes effect only once those callers are rebuilt.
/// </summary>
internal class FieldPointerTokens
{
	/// <summary>
	/// Smallest value in the set; every later constant is larger, and the numbering follows
	/// declaration order, not size.
	/// </summary>
	public const int FieldPointerToken01 = 50331648;

	public const int FieldPointerToken02 = 50614789;

	public const int FieldPointerToken03 = 50416134;

	public const int FieldPointerToken04 = 50565635;

	public const int FieldPointerToken05 = 50463236;

	public const int FieldPointerToken06 = 50366977;

	public const int FieldPointerToken07 = 50397698;

	public const int FieldPointerToken08 = 50414824;

	public const int FieldPointerToken09 = 50840812;

	public const int FieldPointerToken10 = 50355205;

	public const int FieldPointerToken11 = 50349310;

	public const int FieldPointerToken12 = 50384100;

	/// <summary>
	/// This value is one below Token10's, so a mistyped digit can quietly duplicate another entry;
	/// all values here are currently distinct.
	/// </summary>
	public const int FieldPointerToken13 = 50355204;

	public const int FieldPointerToken14 = 50582752;

	public const int FieldPointerToken15 = 50334722;

	public const int FieldPointerToken16 = 50414816;

	public const int FieldPointerToken17 = 50351110;

	public const int FieldPointerToken18 = 50384108;

	public const int FieldPointerToken19 = 50480356;

	public const int FieldPointerToken20 = 50351111;

	public const int FieldPointerToken21 = 50334721;

	public const int FieldPointerToken22 = 50480364;

	public const int FieldPointerToken23 = 50349308;

	public const int FieldPointerToken24 = 50332925;

	public const int FieldPointerToken25 = 50840804;

	public const int FieldPointerToken26 = 50334723;

	public const int FieldPointerToken27 = 50349569;
}
