/// <summary>
/// Delegate taking no arguments and returning a value of type T.
/// </summary>
internal delegate T BoolSupplier<out T>();
