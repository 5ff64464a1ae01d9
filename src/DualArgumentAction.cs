/// <summary>
/// Generic callback that takes two arguments of independent types and returns nothing.
/// </summary>
internal delegate void DualArgumentAction<T0, T1>(T0 paramT1, T1 paramT2);
