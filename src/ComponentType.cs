/// <summary>
/// Component type codes numbered 1 through 8; no member has the value zero.
/// </summary>
internal enum ComponentType : int
{
	UNorm = 1,

	SNorm = 2,

	SInt = 3,

	UInt = 4,

	Float = 5,

	Mixed = 6,

	Double = 7,

	Continued = 8
}
