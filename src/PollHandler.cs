/// <summary>
/// Parameterless void callback with ConnectionChangedHandler's signature, though delegates of the
/// two types don't convert to each other.
/// </summary>
internal delegate void PollHandler();
