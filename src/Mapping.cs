/// <summary>
/// A generic conversion from an input value to a result, contravariant in the input and covariant
/// in the result.
/// </summary>
internal delegate TResult Mapping<in TInput, out TResult>(TInput value);
