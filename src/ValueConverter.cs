/// <summary>
/// Two-input function delegate; contravariant inputs and covariant result widen assignable methods.
/// </summary>
internal delegate TResult ValueConverter<in T1, in T2, out TResult>(T1 paramT1, T2 paramT2);
