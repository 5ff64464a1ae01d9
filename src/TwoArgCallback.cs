/// <summary>
/// Generic void callback that takes two arguments of independent types T0 and T1.
/// </summary>
internal delegate void TwoArgCallback<T0, T1>(T0 paramT1, T1 paramT2);
