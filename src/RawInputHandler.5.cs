/// <summary>
/// Unsafe callback that receives a raw pointer to a RawInputRecordNative record.
/// </summary>
internal unsafe delegate void RawInputHandler(RawInputRecordNative* rawInput);
