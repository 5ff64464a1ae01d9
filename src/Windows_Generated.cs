/// <summary>
/// Groups integer constants into three classes, one per leading byte. Every value in a class has
/// that class's hex suffix as its top byte, and the low 24 bits vary by slot. For example, Slot01
/// here is 50331648, which is exactly 3 × 16777216 with zero low bits. The values are compile-time
/// constants, so they are inlined into callers, and any assembly using them must be rebuilt when
/// one changes.
/// </summary>
internal class TableKindCodes03
{
	/// <summary>
	/// Slot01 is the bare base of the range: its low 24 bits are zero, while every other slot adds
	/// a nonzero offset.
	/// </summary>
	public const int Slot01 = 50331648;
	public const int Slot02 = 50614789;
	public const int Slot03 = 50416134;
	public const int Slot04 = 50565635;
	public const int Slot05 = 50463236;
	public const int Slot06 = 50366977;
	public const int Slot07 = 50397698;
	public const int Slot08 = 50414824;
	public const int Slot09 = 50840812;
	public const int Slot10 = 50355205;
	public const int Slot11 = 50349310;
	public const int Slot12 = 50384100;
	public const int Slot13 = 50355204;
	public const int Slot14 = 50582752;
	public const int Slot15 = 50334722;
	public const int Slot16 = 50414816;
	public const int Slot17 = 50351110;
	public const int Slot18 = 50384108;
	public const int Slot19 = 50480356;
	public const int Slot20 = 50351111;
	public const int Slot21 = 50334721;
	public const int Slot22 = 50480364;
	public const int Slot23 = 50349308;
	public const int Slot24 = 50332925;
	public const int Slot25 = 50840804;
	public const int Slot26 = 50334723;
	public const int Slot27 = 50349569;
}
/// <summary>
/// Same layout with top byte 0x0A: Slot01 is 167772160, which is 10 × 16777216.
/// </summary>
internal class TableKindCodes0A
{
	public const int Slot01 = 167772160;
	public const int Slot02 = 167903745;
	public const int Slot03 = 167821827;
	public const int Slot04 = 167838210;
	public const int Slot05 = 167920868;
	public const int Slot06 = 167789577;
	public const int Slot07 = 167773186;
	public const int Slot08 = 167773437;
	public const int Slot09 = 167789578;
	public const int Slot10 = 167855328;
	public const int Slot11 = 168281324;
	public const int Slot12 = 168281312;
	public const int Slot13 = 167789575;
	public const int Slot14 = 167789820;
	public const int Slot15 = 168281316;
	public const int Slot16 = 167773185;
	public const int Slot17 = 167773189;
	public const int Slot18 = 167855336;
	public const int Slot19 = 167773188;
	public const int Slot20 = 167920876;
	public const int Slot21 = 167789574;
	public const int Slot22 = 167773187;
	public const int Slot23 = 167789576;
	public const int Slot24 = 167789822;
	public const int Slot25 = 168281320;
	public const int Slot26 = 167790081;
}
/// <summary>
/// Same layout with top byte 0x0C: Slot01 is 201326592, which is 12 × 16777216.
/// </summary>
internal class TableKindCodes0C
{
	public const int Slot01 = 201326592;
	public const int Slot02 = 201359873;
	public const int Slot03 = 201392642;
	public const int Slot04 = 201344006;
	public const int Slot05 = 201377004;
	public const int Slot06 = 201344008;
	public const int Slot07 = 201344254;
	public const int Slot08 = 201376996;
	public const int Slot09 = 201344252;
	public const int Slot10 = 201327617;
	public const int Slot11 = 201327620;
	public const int Slot12 = 201409768;
	public const int Slot13 = 201327619;
	public const int Slot14 = 201409760;
	public const int Slot15 = 201327869;
	public const int Slot16 = 201344007;
	/// <summary>
	/// Slot17 alone is declared internal. Because the class itself is internal, it is reachable
	/// from the same code as the public slots.
	/// </summary>
	internal const int Slot17 = 201327618;
	public const int Slot18 = 201327621;
}
