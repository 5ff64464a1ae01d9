/// <summary>
/// Callback signature receiving one device report and returning nothing.
/// </summary>
internal delegate void ReportHandler(DeviceReport report);
