/// <summary>
/// Pairs an object identity category with an integer minimum and maximum.
/// </summary>
internal struct InputEventRecord {
    public ObjectIdentity Category;
    public int Minimum;
    public int Maximum;
}
