/// <summary>
/// Unsafe callback that receives a pointer to raw input data.
/// </summary>
internal unsafe delegate void RawInputCallback(RawInputData* rawInput);
