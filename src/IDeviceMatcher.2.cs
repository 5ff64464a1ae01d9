/// <summary>
/// Exposes a device collection and tests a device by name, identifier, product name and PidVid.
/// </summary>
internal interface IDeviceMatcher {
    DeviceCollection Devices {
        get;
    }
    bool MatchesDevice(string deviceName, string deviceId, string productName, Rewired.PidVid pidVid);
}
