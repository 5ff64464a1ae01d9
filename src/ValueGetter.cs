/// <summary>
/// Extracts a value of type T from an untyped object through an out parameter.
/// </summary>
internal delegate void ValueGetter<T>(object obj, out T value);
