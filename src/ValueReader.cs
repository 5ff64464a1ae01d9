/// <summary>
/// Reads a T from the given object and returns it through the out parameter.
/// </summary>
internal delegate void ValueReader<T>(object obj, out T value);
