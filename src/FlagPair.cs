/// <summary>
/// Holds two booleans, primary and secondary, which are both false by default.
/// </summary>
internal struct FlagPair
{
    public bool Primary;

    public bool Secondary;
}
