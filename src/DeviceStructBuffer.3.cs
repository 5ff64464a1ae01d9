using System;

/// <summary>
/// A Native Buffer array where the length of each block in the array is fixed.
/// </summary>
class DeviceStructBuffer : Rewired.Utils.Classes.Data.NativeBuffer
{
    /// <summary>
    /// The number of blocks in the array.
    /// </summary>
    public int MaxDevices => _deviceCount;
    /// <summary>
    /// The size of each block.
    /// </summary>
    public int StructSize => _deviceStructSize;

    /// <summary>
    /// The number of blocks in the array.
    /// </summary>
    int _deviceCount;
    /// <summary>
    /// The size of each block.
    /// </summary>
    int _deviceStructSize;

    /// <summary>
    /// Constructor
    /// </summary>
    public DeviceStructBuffer(int structSize, int maxDevices) : base(structSize * maxDevices)
    {
        // The base buffer is sized as structSize * maxDevices bytes, so block i starts at byte i *
        // StructSize; for example 64-byte blocks for 4 devices give 256 bytes, with block 2
        // starting at byte 128.
        _deviceStructSize = structSize;
        _deviceCount = maxDevices;
    }
}
