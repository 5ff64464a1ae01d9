/// <summary>
/// Lists the input backends; None is 0, so a default-initialized value means no source.
/// </summary>
internal enum InputSource {
    None = 0,
    RawInput = 1,
    DirectInput = 2,
    XInput = 3,
    ManualHID = 4,
}
