/// <summary>
/// Four integers: a value, its flags, and its minimum and maximum bounds.
/// </summary>
internal struct Bounds4
{
    public int Value;

    public int Flags;

    public int Minimum;

    public int Maximum;
}
