/// <summary>
/// Callback taking two values of independent generic types and returning nothing.
/// </summary>
internal delegate void PairCallback<T0, T1>(T0 paramT1, T1 paramT2);
