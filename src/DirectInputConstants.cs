/*
 * Shared interop settings, and WindowProcedure takes its calling convention from here.
 */
using System.Runtime.InteropServices;

internal static class DirectInputConstants
{
    public const string LibraryName = "Rewired_DirectInput";
    public const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
}
