/// <summary>
/// Result of RegisterRawInputDevices: zero when the registration failed.
/// </summary>
internal enum RawInputRegistration
{
    Failed = 0,
    Registered = 1
}
