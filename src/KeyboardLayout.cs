/// <summary>
/// Constants for the NativeKeyboard calls: MapVirtualKey modes, GetSystemMetrics indices, and the
/// keyboard layout ids that have their own key tables.
/// </summary>
internal static class KeyboardLayout
{
    public const uint MapVkToVsc = 0u;
    public const uint MapVscToVkEx = 3u;

    public const int ScreenWidth = 0;
    public const int ScreenHeight = 1;
    public const int MousePresent = 19;
    public const int SwapButton = 23;
    public const int VirtualScreenWidth = 78;
    public const int VirtualScreenHeight = 79;

    /// <summary>
    /// Values are the layout's language id, as GetKeyboardLayoutName gives it in hexadecimal.
    /// </summary>
    public enum KeyboardIdentifier
    {
        German = 1031,
        United_States_English = 1033,
        Welsh = 1106,
        United_Kingdom_English = 2057
    }
}
