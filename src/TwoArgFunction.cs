/// <summary>
/// Generic two-argument function delegate; its contravariant inputs and covariant result allow
/// variance conversions between compatible delegate types.
/// </summary>
internal delegate TResult TwoArgFunction<in T1, in T2, out TResult>(T1 paramT1, T2 paramT2);
