/// <summary>
/// Values are byte offsets stepping by four from 0 to 0x2C, while Offset49 through Offset79 follow
/// 0x30 implicitly as 49 to 79, so each name matches its value.
/// </summary>
internal enum RegisterOffset
{
	Offset0,
	Offset4 = 4,
	Offset8 = 8,
	Offset12 = 0xC,
	Offset16 = 0x10,
	Offset20 = 0x14,
	Offset48 = 0x30,
	Offset49,
	Offset50,
	Offset51,
	Offset52,
	Offset53,
	Offset54,
	Offset55,
	Offset56,
	Offset57,
	Offset58,
	Offset59,
	Offset60,
	Offset61,
	Offset62,
	Offset63,
	Offset64,
	Offset65,
	Offset66,
	Offset67,
	Offset68,
	Offset69,
	Offset70,
	Offset71,
	Offset72,
	Offset73,
	Offset74,
	Offset75,
	Offset76,
	Offset77,
	Offset78,
	Offset79,
	Offset24 = 0x18,
	Offset28 = 0x1C,
	Offset32 = 0x20,
	Offset36 = 0x24,
	Offset40 = 0x28,
	Offset44 = 0x2C
}
