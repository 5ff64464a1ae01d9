/// <summary>
/// Parameterless void callback type, separate from ActionHandler even though the signature is the
/// same.
/// </summary>
internal delegate void CompletionCallback();
