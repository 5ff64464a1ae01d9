/// <summary>
/// Has one provider, SharpDX, at 0, which is also the default value.
/// </summary>
internal enum ProviderKind
{
	SharpDX
}
