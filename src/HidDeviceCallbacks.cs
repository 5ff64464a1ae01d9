/// <summary>
/// Data and callback types of the HID device reads and writes (RawInputManager.RawHidDevice): a read
/// buffer, an input report, and the callbacks of the asynchronous calls.
/// </summary>
internal class Payload
{
    public byte[] Data;
    public bool Success;
}

internal class InputReport
{
    public byte ReportId;
    public byte[] Data;
    public bool Exists;
}

internal delegate void DataHandler(Payload data);

internal delegate void ReportHandler(InputReport report);

internal delegate void ReportCallback(InputReport report);

internal delegate void WriteCallback(bool success);
