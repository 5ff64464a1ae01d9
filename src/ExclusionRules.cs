using Rewired;

/// <summary>
/// What a device filter answers for the API it stands for. GamingInputDeviceFilter implements it.
/// </summary>
internal interface ExclusionRules {
    GamepadApi Api { get; }

    bool IsSupportedDevice(string devicePath, string productName, string bluetoothName, PidVid pidVid);
}
