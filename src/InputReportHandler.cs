/// <summary>
/// Parameterless void callback, so handlers receive no report data through it.
/// </summary>
internal delegate void InputReportHandler();
