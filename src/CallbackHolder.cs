/// <summary>
/// Holds one static HResult, built once from ErrorCode2.Callback by ErrorCodeFactory.FromHResult.
/// </summary>
internal sealed class CallbackHolder {
    public static readonly HResult Callback = ErrorCodeFactory.FromHResult(ErrorCode2.Callback);
    }
