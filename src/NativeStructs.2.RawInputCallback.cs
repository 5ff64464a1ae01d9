//Raw Input

internal unsafe delegate void RawInputCallback(NativeRawKeyboardData* rawInput);
