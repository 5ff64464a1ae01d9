/// <summary>
/// Parameterless factory returning a T; covariant in T, so a factory of a derived type fits.
/// </summary>
internal delegate T ValueFactory<out T>();
