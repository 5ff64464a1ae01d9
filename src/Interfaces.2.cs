/*
 * Declares contracts for input devices and their HID sources. A device is updated per loop,
 * acquired, released and given a window handle, and the extended form also takes report and level
 * writes. A source matches a device by path, names and vendor/product pair.
 */
using System;
using Rewired;

internal interface IDeviceInfoHolder
{
    IHidDeviceSource Source { get; set; }
}

internal interface IInputDevice : IDisposable
{
    void Update(UpdateLoopType updateLoop);
    void UpdateFinished();
    void Acquire();
    void Unacquire();
    bool IsAttached();
    void SetWindowHandle(IntPtr windowHandle);
}

internal interface IHidDeviceSource
{
    HidDevice Device { get; }
    bool TryMatchDevice(string devicePath, string productName, string manufacturer, PidVid pidVid);
}

internal interface IMarshalUpdatable<T, in TMetrics> where T : struct where TMetrics : struct, IDeviceMetrics
{
    void Update(TMetrics metrics);
    void MarshalFrom(IntPtr pointer);
}

internal interface IInputDeviceExtended : IDisposable, IInputDevice
{
    void SetReport(IntPtr handle, int reportId, int offset, int length, double value);
    void SetLevel(int level);
}

internal delegate void ParameterizedHandler<T1, T2>(T1 arg1, T2 arg2);
