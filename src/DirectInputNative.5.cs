/// <summary>
/// Shared constants naming the native library and the stdcall convention used for interop imports.
/// </summary>
internal static class DirectInputNative {
    public const string LibraryName = "Rewired_DirectInput";
    public const System.Runtime.InteropServices.CallingConvention Convention = System.Runtime.InteropServices.CallingConvention.StdCall;
}
