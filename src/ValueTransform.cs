/// <summary>
/// Maps one input value to a result, contravariant in its input and covariant in its result.
/// </summary>
internal delegate TResult ValueTransform<in T1, out TResult>(T1 paramT1);
