/// <summary>
/// Unsafe delegate taking a RawInputData pointer, so callers need an unsafe context.
/// </summary>
internal unsafe delegate void RawInputHandler(RawInputData* rawInput);
