/// <summary>
/// Builds the identifier string of a HID controller from its product GUID, name, description and
/// the device's instance id (or its path when it has none), so two devices of one model differ.
/// </summary>
internal static class HidDeviceIdentifier
{
    public static string Create(Device device, System.Guid productGuid, string productName, string description)
    {
        if (device == null) return null;
        string instance = string.IsNullOrEmpty(device.InstanceId) ? device.DevicePath : device.InstanceId;
        return productGuid.ToString() + "|" + productName + "|" + description + "|" + instance;
    }
}
