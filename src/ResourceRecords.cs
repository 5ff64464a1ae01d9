/// <summary>
/// Plain value holders for integer settings and native variant slots, adding no behavior of their
/// own.
/// </summary>
internal class RecordSet : NativeHandleBase
{
    public int Volume
    { get; set; }

    public int Version
    { get; }

    /// <summary>
    /// Version, Primary and Secondary are get-only, so only this class's constructor or an
    /// initializer can assign them.
    /// </summary>
    public NativeVariant Primary
    { get; }

    public NativeVariant Secondary
    { get; }

    public NativeVariant Fallback
    { get; set; }

    public int Timeout
    { get; set; }
}

internal class ResourceHandle : NodeBase
{
    private int index;
    private int capacity;
    private int limit;
    private int ceiling;

    /// <summary>
    /// These auto-properties have their own storage, separate from the private fields above, so
    /// setting Index does not change index.
    /// </summary>
    public int Index
    { get; set; }

    public int Capacity
    { get; set; }

    public int Limit
    { get; set; }

    public int Ceiling
    { get; set; }

    public ResourceHandle()
    {
    }
}
