/// <summary>
/// Focus change kinds; None at zero covers default, unset values.
/// </summary>
internal enum FocusChangeKind : int {
	None = 0,
	LostFocus = 1,
	GainedFocus = 2,
}
