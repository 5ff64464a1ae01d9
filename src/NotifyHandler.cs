/// <summary>
/// Parameterless callback returning nothing, carrying no data beyond the call itself.
/// </summary>
internal delegate void NotifyHandler();
