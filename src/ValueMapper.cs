/// <summary>
/// Generic one-argument function delegate; contravariant input and covariant result permit variance
/// conversions.
/// </summary>
internal delegate TResult ValueMapper<in T1, out TResult>(T1 arg);
