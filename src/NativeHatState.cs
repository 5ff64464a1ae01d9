/// <summary>
/// One 4-byte action-origin code, as the native side writes them into the origins arrays of the
/// Steam controller imports (NativeBridge.Imports.SteamNativeImpl, WinIApi). No caller names a
/// value, so none is listed.
/// </summary>
internal enum NativeHatState : int {
}
