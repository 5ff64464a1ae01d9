/// <summary>
/// Callback that reads a value of type T from the given object and returns it through the out
/// parameter.
/// </summary>
internal delegate void ValueCallback<T> (object obj, out T value);
