/// <summary>
/// Callback that takes an object and a value by ref, so it can change the caller's value in place.
/// </summary>
internal delegate void RefValueHandler<T>(object obj, ref T value);
