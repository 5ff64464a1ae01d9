/// <summary>
/// A two-argument function delegate, contravariant in both inputs and covariant in its result.
/// </summary>
internal delegate TResult PairResultHandler<in T1, in T2, out TResult> (T1 arg1, T2 arg2);
