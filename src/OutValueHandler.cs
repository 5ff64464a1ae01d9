/// <summary>
/// Delegate that takes an object and returns a T0 through an out parameter.
/// </summary>
internal delegate void OutValueHandler<T0>(object obj, out T0 value);
