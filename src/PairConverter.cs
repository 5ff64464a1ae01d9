/// <summary>
/// Two-argument converter whose inputs are contravariant and whose result is covariant.
/// </summary>
internal delegate TResult PairConverter<in T1, in T2, out TResult>(T1 arg1, T2 arg2);
