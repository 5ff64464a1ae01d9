/// <summary>
/// Raw input record pairing a device descriptor with its data union.
/// </summary>
internal struct RawInputData
{
    public RawInputDescriptor Device;
    public RawInputUnion Data;
}
