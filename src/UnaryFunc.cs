/// <summary>
/// Generic one-argument function delegate with a contravariant input and covariant result.
/// </summary>
internal delegate TResult UnaryFunc<in T1, out TResult>(T1 paramT1);
