/*
 * Holds the native library name and the StdCall convention as constants, so interop attributes can
 * use them.
 */
using System.Runtime.InteropServices;

internal static class DirectInputNative
{
	public const string DirectInputLibraryName = "Rewired_DirectInput";

	public const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
}
