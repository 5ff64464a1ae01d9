
/// <summary>
/// Declares two delegate shapes: a parameterless callback and a single-value converter with
/// variance annotations.
/// </summary>
internal delegate void ActionCallback();

internal delegate TOutput ValueConverter<in TInput, out TOutput>(TInput value);
