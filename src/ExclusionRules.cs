using Rewired;

/// <summary>
/// Written for the build (the project's own interface, not in the first commit): what a device filter
/// answers for the API it stands for. Members from GamingInputDeviceFilter, which implements it.
/// </summary>
internal interface ExclusionRules {
    GamepadApi Api { get; }

    bool IsSupportedDevice(string devicePath, string productName, string bluetoothName, PidVid pidVid);
}
