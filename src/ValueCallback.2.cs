/// <summary>
/// Generic two-argument callback returning nothing, with both parameter types unconstrained.
/// </summary>
internal delegate void ValueCallback<T1, T2>(T1 paramT1, T2 paramT2);
