/*
 * Holds a native library name and the StdCall convention, both constants that DllImport attributes
 * can use.
 */
using System.Runtime.InteropServices;

internal static class NativeDirectInputImports {
	public const string LibraryName = "Rewired_DirectInput";

	public const CallingConvention CallConvention = CallingConvention.StdCall;
}
