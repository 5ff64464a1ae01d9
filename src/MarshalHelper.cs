using System.Runtime.InteropServices;

/// <summary>
/// Native sizes of the structs handed to user32.
/// </summary>
internal static class MarshalHelper
{
    public static int SizeOf<T>() where T : struct
    {
        return Marshal.SizeOf<T>();
    }
}
