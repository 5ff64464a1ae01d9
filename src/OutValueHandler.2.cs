/// <summary>
/// Callback that takes an object and must assign a T through its out parameter before it returns.
/// </summary>
internal delegate void OutValueHandler<T>(object obj, out T value);
