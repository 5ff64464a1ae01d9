/// <summary>
/// Delegate that takes a T from an object and returns it through an out parameter.
/// </summary>
internal delegate void OutValueReader<T>(object obj, out T value);
