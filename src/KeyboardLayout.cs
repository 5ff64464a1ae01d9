/// <summary>
/// Constants of the keyboard source: MapVirtualKey modes and the keyboard layout ids that have their own
/// key tables.
/// </summary>
internal static class KeyboardLayout
{
    public const uint MapVkToVsc = 0u;
    public const uint MapVscToVkEx = 3u;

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
