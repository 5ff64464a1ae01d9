/// <summary>
/// Gets a T from an untyped object through an out parameter.
/// </summary>
internal delegate void ValueResolver<T>(object obj, out T value);
