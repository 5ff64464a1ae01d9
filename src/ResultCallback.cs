/// <summary>
/// Generic one-argument function delegate, contravariant in T1 and covariant in TResult.
/// </summary>
internal delegate TResult ResultCallback<in T1, out TResult>(T1 paramT1);
