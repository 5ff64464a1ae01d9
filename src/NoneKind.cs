internal enum NoneKind
{
	/// <summary>
	/// The only member, so its value is zero, the same as any default instance.
	/// </summary>
	Default
}
