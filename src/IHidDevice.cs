/*
 * Contract for a disposable HID-style device. Input can be read by direct calls, calls with a
 * timeout, or a registered DataCallback. Output can be written as raw bytes or report objects,
 * either synchronously or with a SuccessCallback. The device's descriptor strings can be read
 * either as text or as raw bytes.
 */
using System;

internal interface IHidDevice : IDisposable
{
    void Flush();

    void Flush(EffectTarget target, EffectTarget source, EffectOptions options);

    void Clear();

    DeviceEventData ReadData();

    void RegisterDataCallback(DataCallback callback);

    DeviceEventData ReadData(int timeout);

    void ApplyReportSettings(ReportSettings settings);

    DataResponse GetReportItem(int timeout);

    DataResponse GetReportItem();

    /// <summary>
    /// reportId defaults to 0, and the bool return is separate from the bytes passed back through
    /// out.
    /// </summary>
    bool TryReadBytes(out byte[] data, byte reportId = 0);

    string GetManufacturer();

    /// <summary>
    /// Each string getter has a Try form that passes back raw bytes instead.
    /// </summary>
    bool TryGetManufacturer(out byte[] data);

    string GetProductName();

    bool TryGetProductName(out byte[] data);

    string GetSerialNumber();

    bool TryGetSerialNumber(out byte[] data);

    string GetDeviceVersion();

    bool TryGetDeviceVersion(out byte[] data);

    /// <summary>
    /// Async form of WriteBytes, whose SuccessCallback bool parameter mirrors the synchronous bool
    /// return.
    /// </summary>
    void WriteBytesAsync(byte[] data, SuccessCallback callback);

    bool WriteBytes(byte[] data);

    bool WriteBytes(byte[] data, int timeout);

    void SendReportAsync(DataResponse report, SuccessCallback callback);

    bool SendReport(DataResponse report);

    bool SendReport(DataResponse report, int timeout);

    bool SendOutputReport(Rewired.HID.OutputReport report);

    DataResponse ReadInputReport();

    bool SetFeatureReport(byte[] data);
}
