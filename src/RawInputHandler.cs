/// <summary>
/// Callback receiving a raw RawInputData pointer, so callers need unsafe code.
/// </summary>
internal unsafe delegate void RawInputHandler(RawInputData* rawInput);
