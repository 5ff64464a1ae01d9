/// <summary>
/// Plain numbers rather than combined flags, except LowAndHigh (768), which is Low plus High, and
/// AllLevels (3840), which spans bits 256 through 2048.
/// </summary>
internal enum CapabilityFlags
{
    Enabled = 1,
    Active = 2,
    Extended = 32768,
    Low = 256,
    High = 512,
    LowAndHigh = 768,
    Wide = 1024,
    AllLevels = 3840,
    Overflow = 65536,
}
