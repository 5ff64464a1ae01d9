/// <summary>
/// Generic two-argument function delegate, contravariant in its inputs and covariant in its result.
/// </summary>
internal delegate T2 BinaryFunc<in T0, in T1, out T2>(T0 paramT1, T1 paramT2);
