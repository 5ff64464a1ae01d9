internal static class DirectInputConstants {
    public const string DirectInputProvider = "Rewired_DirectInput";
    /// <summary>
    /// StdCall is the same convention WindowProcedure declares, so the two stay consistent.
    /// </summary>
    public const System.Runtime.InteropServices.CallingConvention InteropCallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall;
}
