/// <summary>
/// Looks up single devices by string and enumerates device descriptors, either all of them or
/// filtered by a string or integer arguments.
/// </summary>
internal interface IDeviceEnumerator {
    bool IsConnected(string p0);
    DeviceDescriptor GetDevice(string p0);
    System.Collections.Generic.IEnumerable<DeviceDescriptor> Enumerate();
    System.Collections.Generic.IEnumerable<DeviceDescriptor> Enumerate(string p0);
    System.Collections.Generic.IEnumerable<DeviceDescriptor> Enumerate(int p0, params int[] p1);
    System.Collections.Generic.IEnumerable<DeviceDescriptor> Enumerate(int p0);
}
