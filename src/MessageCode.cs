internal enum MessageCode : int
{
	SmallCode = 46,
	MediumCode = 50,
	MediumCodeAlt = 51,
	LargeCode = 256,
	/// <summary>
	/// Shares the value 256 with LargeCode, so converting 256 back to a name may give either one.
	/// </summary>
	LargeCodeAlt = 256,
	LargeCodeNext = 257,
	WideCode = 260,
	WideCodeAlt = 261,
	WideCodeNext = 265,
	WideCodeLast = 271,
	ExtendedCode = 656,
	ExtendedCodeAlt = 657,
	ExtendedCodeLast = 786,
}
