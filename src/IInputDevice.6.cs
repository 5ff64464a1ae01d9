/*
 * Base device contract covering identity, connection and slot state, and calls for initializing,
 * activating, refreshing, resetting and releasing a device. It also takes per-update-loop
 * processing and vibration requests.
 */
using System;
using Rewired;

internal interface IInputDevice : IDisposable
{
    string DisplayName { get; }

    string ProductName { get; }

    int VendorId { get; }

    int ProductId { get; }

    PidVid Identifier { get; }

    Guid InstanceId { get; }

    ControllerKind ControllerKind { get; }

    bool IsConnected { get; }

    Controller.Extension Extension { get; }

    bool IsPolled { get; }

    int SlotIndex { get; }

    void ProcessUpdate(UpdateLoopType updateLoopType);

    void Reset();

    void Initialize();

    void Activate();

    bool TryRefresh();

    void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);

    void Release();
}
