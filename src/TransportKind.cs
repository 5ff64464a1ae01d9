/// <summary>
/// Transport kinds; Unknown is zero, USB one and Bluetooth two.
/// </summary>
internal enum TransportKind : int {
	Unknown = 0,
	USB = 1,
	Bluetooth = 2,
}
