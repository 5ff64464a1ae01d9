/// <summary>
/// Callback that receives a raw pointer to a RawInputPacket, so it needs an unsafe context.
/// </summary>
internal unsafe delegate void RawInputCallback(RawInputPacket* rawInput);
