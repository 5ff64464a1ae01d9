/// <summary>
/// Delegate signatures for payload, completion, out-value, projection and no-argument callbacks;
/// none holds behavior itself.
/// </summary>
internal delegate void DataCallback(DataPayload data);

internal delegate void CompletionCallback(bool success);

internal delegate void OutValueHandler<T>(object obj, out T value);

internal delegate TResult Projection<in T1, out TResult>(T1 arg);

internal delegate void VoidHandler();
