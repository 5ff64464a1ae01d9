/// <summary>
/// Sparse numeric codes; Alias256 shares 256, so both names compare equal.
/// </summary>
internal enum ResultCode
{
	Value46 = 46,
	Value50 = 50,
	Value51 = 51,
	Value256 = 256,
	Alias256 = 256,
	Value257 = 257,
	Value260 = 260,
	Value261 = 261,
	Value265 = 265,
	Value271 = 271,
	Value656 = 656,
	Value657 = 657,
	Value786 = 786
}
