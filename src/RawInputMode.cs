/// <summary>
/// Where the Raw Input source gets its input: 0 = its own message window and raw input registrations;
/// any other mode leaves registration to someone else and skips all native setup.
/// </summary>
internal enum RawInputMode
{
    MessageWindow = 0,
    External = 1
}
