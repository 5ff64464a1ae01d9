/// <summary>
/// Device identity that adds an integer DeviceId to the identity and tracking interfaces.
/// </summary>
internal interface IDevice : IDeviceIdentity, IDeviceTracked
{
    int DeviceId { get; }
}
