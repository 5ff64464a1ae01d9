/// <summary>
/// The settings XInputNative reads on every call: the XInput library to route to and an optional
/// delegate that answers state reads in place of any library. Missing from the first commit; written
/// from XInputNative, its only caller.
/// </summary>
internal static class XInputOverrides {
    public static ProcessPhase DllVersion;
    public static bool GetStateOverrideEnabled;
    public static GetStateOverrideHandler GetStateOverride;

    public unsafe delegate int GetStateOverrideHandler(int userIndex, void* state);
}
