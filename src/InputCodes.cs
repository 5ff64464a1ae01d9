/// <summary>
/// Small fixed-width enums used as codes. ReportSlot is byte-backed with 255 as Unknown, and
/// CooperativeFlags are bit masks meant to be combined.
/// </summary>
internal enum BinaryState : int {
	Inactive = 0,
	Active = 1,
}

internal enum ReportSlot : byte {
	Unknown = 255,
	None = 0,
	First = 1,
	Second = 2,
	Third = 3,
}

internal enum CooperativeFlags : int {
	FlagBit1 = 1,
	FlagBit2 = 2,
	FlagBit15 = 32768,
	FlagBit8 = 256,
	FlagBit9 = 512,
	/// <summary>
	/// 768 is 256 | 512, and 3840 adds 1024 and 2048.
	/// </summary>
	FlagBits8And9 = 768,
	FlagBit10 = 1024,
	FlagBits8To11 = 3840,
	FlagBit16 = 65536,
}

internal enum SourceKind2 : int {
	Default = 0,
	Primary = 1,
	Secondary = 2,
}

internal enum InputCode : byte {
	Code1 = 1,
	Code2 = 2,
	Code3 = 3,
	Code4 = 4,
	Code5 = 5,
	Code6 = 6,
	Code7 = 7,
	Code8 = 8,
	Code11 = 11,
	Code19 = 19,
}
