/// <summary>
/// Callback given a raw HidRawReport pointer, so declaring and invoking it needs unsafe code.
/// </summary>
internal unsafe delegate void RawInputHandler(HidRawReport* rawInput);
