/// <summary>
/// Callback that takes one InputReport and returns nothing.
/// </summary>
internal delegate void ReportHandler(InputReport report);
