/// <summary>
/// Mutable value pair that links a DeviceHandle to an integer index.
/// </summary>
internal struct InputSourceEntry {
    public DeviceHandle Handle;
    public int Index;
}
