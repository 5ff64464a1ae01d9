/// <summary>
/// Locates an item of some identity kind by its index, offset and size.
/// </summary>
internal struct MarkerRecord {
    public ObjectIdentity Kind;
    public int Index;
    public int Offset;
    public int Size;
}
