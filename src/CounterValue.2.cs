/// <summary>
/// Wraps a single integer value in a struct.
/// </summary>
internal struct CounterValue
{
    public int Value;
}
