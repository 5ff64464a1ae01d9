/// <summary>
/// Read and Write occupy separate bits, 1 and 2, so their values never overlap.
/// </summary>
internal enum AccessMode {
    Read = 0x0001,

    Write = 0x0002
}
