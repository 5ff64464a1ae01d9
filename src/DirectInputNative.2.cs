/// <summary>
/// Shared native library name and StdCall calling convention for interop declarations that bind to
/// it.
/// </summary>
internal static class DirectInputNative {
	public const string LibraryName = "Rewired_DirectInput";
	public const System.Runtime.InteropServices.CallingConvention Convention = System.Runtime.InteropServices.CallingConvention.StdCall;
};
