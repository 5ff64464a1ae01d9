/*
 * Provides two internal helpers. The first is debug logging that the compiler removes unless a
 * symbol is defined. Each message gets a tag and Rewired's real time to three decimals. The second
 * reinterprets float and double bits as integers and back, using pointer casts on the local copy
 * of the argument.
 */
using System.Diagnostics;
using Rewired;

#pragma warning disable 1591

/// <summary>
/// Because of [Conditional], calls and the evaluation of their arguments disappear unless the
/// symbol is defined at the call site. A null message becomes empty, so only the prefix is logged.
/// At realTime 12.3456 the output is "[WINDEBUG][12.346] msg".
/// </summary>
internal static class WindowsDebug {
    [Conditional("WINDEBUG")] public static void DebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUG")] public static void DebugLogWarning(object message) { if(message == null) message = string.Empty; Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUG")] public static void DebugLogError(object message) { if(message == null) message = string.Empty; Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    /// <summary>
    /// The deep variants reuse the "[WINDEBUG]" tag but need WINDEBUGDEEP, so defining WINDEBUG
    /// alone does not enable them.
    /// </summary>
    [Conditional("WINDEBUGDEEP")] public static void DeepDebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEP")] public static void DeepDebugLogWarning(object message) { if(message == null) message = string.Empty; Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEP")] public static void DeepDebugLogError(object message) { if(message == null) message = string.Empty; Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEPUPDATE")] public static void DeepUpdateDebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    /// <summary>
    /// This one uses its own "[WINDEBUGHID]" tag under a separate symbol.
    /// </summary>
    [Conditional("WINDEBUGHID")] public static void HidDebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
}

/// <summary>
/// These methods copy the raw bits and do no numeric conversion. For example, 1.0f gives 1065353216
/// (0x3F800000). The project must allow unsafe code.
/// </summary>
internal static class UnsafeBitConverter {

    public static unsafe int FloatToInt32Bits(float value) { return *((int*)&value); }
    public static unsafe uint FloatToUInt32Bits(float value) { return *((uint*)&value); }

    public static unsafe float Int32BitsToFloat(int value) { return *((float*)&value); }
    public static unsafe float UInt32BitsToFloat(uint value) { return *((float*)&value); }

    /// <summary>
    /// The 64-bit pairs match the 8-byte size of double, so the whole value is read.
    /// </summary>
    public static unsafe long DoubleToInt64Bits(double value) { return *((long*)&value); }
    public static unsafe ulong DoubleToUInt64Bits(double value) { return *((ulong*)&value); }

    public static unsafe double Int64BitsToDouble(long value) { return *((double*)&value); }
    public static unsafe double UInt64BitsToDouble(ulong value) { return *((double*)&value); }
}

#pragma warning restore 1591
