internal enum HatMode
{
	TwoWay,
	FourWay,
	EightWay
}
