/// <summary>
/// Controller filter kinds; Any is zero, so default instances mean Any.
/// </summary>
internal enum ControllerKind : int {
	Gamepad = 1,
	Any = 0,
}
