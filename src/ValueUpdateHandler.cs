/// <summary>
/// Callback given an object and a value by ref, so the handler can replace the caller's value.
/// </summary>
internal delegate void ValueUpdateHandler<T>(object obj, ref T value);
