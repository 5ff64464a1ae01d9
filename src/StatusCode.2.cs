/// <summary>
/// Numeric status codes; Status256 and AltStatus256 share one value, so they compare equal.
/// </summary>
internal enum StatusCode
{
	Status46 = 46,
	Status50 = 50,
	Status51 = 51,
	Status256 = 256,
	AltStatus256 = 256,
	Status257 = 257,
	Status260 = 260,
	Status261 = 261,
	Status265 = 265,
	Status271 = 271,
	Status656 = 656,
	Status657 = 657,
	Status786 = 786
}
