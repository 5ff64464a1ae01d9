/*
 * Disposable platform device contract exposing a native handle, device path, capabilities and
 * connection info, descriptive strings, report sizes, button and axis state arrays, and a settable
 * calibration flag.
 */
using System;

internal interface IPlatformInputDevice : IDisposable
{
    IntPtr Handle { get; }

    bool IsXInput { get; }

    bool HasForceFeedback { get; }

    DeviceCapabilities Capabilities { get; }

    ConnectionInfo Properties { get; }

    string Path { get; }

    bool IsCalibrated { get; set; }

    SessionState[] Buttons { get; }

    DataRecord[] Axes { get; }

    string ProductString { get; }

    string ManufacturerName { get; }

    int FeatureCount { get; }

    int ReportLength { get; }

    bool IsAttached { get; }

    string SerialNumber { get; }

    bool IsVirtual { get; }
}
