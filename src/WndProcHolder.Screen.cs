internal partial class WndProcHolder {
	/// <summary>
	/// GetSystemMetrics: width and height of the primary screen (the mouse scales absolute moves to it).
	/// </summary>
	public const int SM_CXSCREEN = 0;
	public const int SM_CYSCREEN = 1;
}
