using System.Runtime.CompilerServices;

internal static class DirectInputNative
{
	/// <summary>
	/// The platform appends the library extension when resolving this name.
	/// </summary>
	public const string DirectInputLibrary = "Rewired_DirectInput";

	/// <summary>
	/// This must match the calling convention the native exports were built with.
	/// </summary>
	public const global::System.Runtime.InteropServices.CallingConvention NativeCallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall;
}
