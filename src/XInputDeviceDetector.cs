/// <summary>
/// Tells whether a DirectInput device is an XInput pad: XInput devices carry "IG_" in their device
/// interface path.
/// </summary>
internal static class XInputDeviceDetector {

    public static bool IsXInputDevice(string interfacePath, string productName, string hardwareIdentifier, System.Guid hardwareProductId) {
        if (string.IsNullOrEmpty(interfacePath)) return false;
        return interfacePath.IndexOf("IG_", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
