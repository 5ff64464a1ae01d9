/// <summary>
/// Wraps a single integer counter value in a struct.
/// </summary>
internal struct CounterValue
{
    public int Value;
}
