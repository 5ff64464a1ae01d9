/// <summary>
/// A callback that takes an object and returns a T through an out parameter.
/// </summary>
internal delegate void ObjectOutHandler<T> (object obj, out T value);
