/*
 * Shares the native library name and StdCall convention as compile-time constants for interop.
 */
using System.Runtime.InteropServices;

internal static class DirectInputNative
{
    public const string DirectInputName = "Rewired_DirectInput";
    public const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
}
