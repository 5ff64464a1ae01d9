
internal enum AxisMode : int {
	None = 0,
	Relative = 1,
	Absolute = 2,
}
