/// <summary>
/// Receives a pointer to a RawInputUnion, so both the declaration and its callers need an unsafe
/// context.
/// </summary>
internal unsafe delegate void RawInputCallback(RawInputUnion* rawInput);
