/// <summary>
/// Handler that gets an object and a value of type T by reference.
/// </summary>
internal delegate void RefValueHandler<T>(object obj, ref T value);
