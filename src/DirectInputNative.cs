/*
 * Constants giving a native library name and the stdcall calling convention.
 */
using System.Runtime.InteropServices;

internal static class DirectInputNative
{
    public const string DllName = "Rewired_DirectInput";
    public const CallingConvention Convention = CallingConvention.StdCall;
}
