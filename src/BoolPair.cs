/// <summary>
/// Pairs two independent flags, one for the enabled state and one for visibility.
/// </summary>
internal struct BoolPair
{
    public bool IsEnabled;
    public bool IsVisible;
}
