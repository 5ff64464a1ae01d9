/// <summary>
/// Renderer kinds; Unknown is zero, so unset values read as Unknown.
/// </summary>
internal enum RendererKind : int {
	Unknown = 0,
	Hardware = 1,
	Reference = 2,
	Null = 3,
	Software = 4,
	Warp = 5,
}
