/// <summary>
/// Severity levels numbered implicitly, from 0 for Trace to 4 for Error.
/// </summary>
internal enum LogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error
}
