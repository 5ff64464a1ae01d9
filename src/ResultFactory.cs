/// <summary>
/// Parameterless factory delegate; covariant TResult lets derived-result factories substitute.
/// </summary>
internal delegate TResult ResultFactory<out TResult>();
