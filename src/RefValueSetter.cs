/// <summary>
/// A callback that takes a target object and a value by reference, so a struct value is not copied.
/// </summary>
internal delegate void RefValueSetter<T>(object obj, ref T value);
