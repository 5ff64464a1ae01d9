/// <summary>
/// The calls a Steam native implementation gives (the client library's init, restart check, running
/// check, interface handles and callback pump). Its one implementation is
/// NativeBridge.Imports.SteamNativeImpl.
/// </summary>
internal abstract class SteamApiBase {
    public abstract nint GetSteamClientHandle();
    public abstract nint GetSteamControllerHandle();
    public abstract bool IsSteamRunning();
    public abstract void RestartAppIfNecessary(uint appId);
    public abstract void Init();
    public abstract void RunCallbacks();
}
