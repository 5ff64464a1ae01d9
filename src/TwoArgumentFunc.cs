/// <summary>
/// Generic two-argument function delegate with contravariant inputs and a covariant result.
/// </summary>
internal delegate TResult TwoArgumentFunc<in T1, in T2, out TResult>(T1 paramT1, T2 paramT2);
