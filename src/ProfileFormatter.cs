/// <summary>
/// The hardware identifier string of a joystick from its profile: the product GUID and the name it is
/// known by (its Bluetooth name for a Bluetooth device, else its product name).
/// </summary>
internal static class ProfileFormatter {

    public static string Format(ControllerProfile profile, System.Guid productGuid, string productName, string bluetoothName) {
        string name = (profile.IsBluetooth && !string.IsNullOrEmpty(bluetoothName)) ? bluetoothName : productName;
        return Rewired.Utils.InputTools.FormatHardwareIdentifierString(productGuid.ToString() + name);
    }
}
