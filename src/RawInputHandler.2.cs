/// <summary>
/// Callback that takes a RawInputReport pointer, which is why it is declared unsafe.
/// </summary>
internal unsafe delegate void RawInputHandler(RawInputReport* rawInput);
