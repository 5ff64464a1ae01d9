/// <summary>
/// Callback taking a raw pointer to a raw input buffer, so callers need unsafe code.
/// </summary>
internal unsafe delegate void RawInputHandler(RawInputBuffer* rawInput);
