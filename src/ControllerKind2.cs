/// <summary>
/// Byte-sized controller kinds: 1 to 8 in sequence, then 11 and 19; zero is unnamed.
/// </summary>
internal enum ControllerKind2 : byte
{
	Gamepad = 1,
	Wheel,
	ArcadeStick,
	FlightStick,
	DancePad,
	Guitar,
	GuitarAlternate,
	DrumKit,
	GuitarBass = 11,
	ArcadePad = 19
}
