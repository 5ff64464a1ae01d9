/// <summary>
/// A parameterless provider of a T; out makes it covariant, so ValueProvider&lt;string&gt; can be
/// assigned to ValueProvider&lt;object&gt;.
/// </summary>
internal delegate T ValueProvider<out T>();
