/// <summary>
/// Selects the left or right pad, numbered 0 and 1 respectively.
/// </summary>
internal enum SteamControllerPad : int {
    k_ESteamControllerPad_Left = 0,
    k_ESteamControllerPad_Right = 1,
}
