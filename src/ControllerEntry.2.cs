/*
 * Declares a disposable device contract that also extends IInputDevice. It exposes an index, a
 * connection handle, per-button states and raw axis arrays, counts, and player and kind data. It
 * also declares calls that send a report and set an LED value.
 */
using System;
using UnityEngine;
using System.Security;

internal interface ControllerEntry : IDisposable, IInputDevice
{
    int Index { get; }

    HidDeviceHandle Connection { get; }

    bool[] ButtonStates { get; }

    int[] RawAxes { get; }

    int ButtonCount { get; }

    int AxisCount { get; }

    int HatCount { get; }

    bool IsWireless { get; }

    bool HasVibration { get; }

    int PlayerId { get; }

    MessageHandler DeviceKind { get; }

    Rewired.InputSource Source { get; }

    void SendReport(nint handle, int first, int second, int third, double value);

    void SetLed(int value);
}
