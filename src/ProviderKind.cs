/// <summary>
/// Selects the provider; SharpDX is the only member and the default.
/// </summary>
internal enum ProviderKind
{
    SharpDX = 0,
}
