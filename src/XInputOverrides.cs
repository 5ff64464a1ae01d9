/// <summary>
/// The settings XInputNative reads on every call: the XInput library to route to and an optional
/// delegate that answers state reads in place of any library. XInputNative is its only caller.
/// </summary>
internal static class XInputOverrides {
    public static ProcessPhase DllVersion;
    public static bool GetStateOverrideEnabled;
    public static GetStateOverrideHandler GetStateOverride;

    public unsafe delegate int GetStateOverrideHandler(int userIndex, void* state);
}
