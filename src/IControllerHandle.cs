/*
 * Contract for a disposable controller handle: identity data (names, GUIDs, vendor and product
 * IDs), element counts, per-index button, axis and hat reads, motor output, and refresh, flush and
 * clear operations.
 */
using System;
using Rewired;
using Rewired.Platforms.Microsoft.WindowsGamingInput;

internal interface IControllerHandle : IDisposable
{
    InputSource Source { get; }

    int Index { get; }

    string Name { get; }

    Guid ProductGuid { get; }

    PidVid Identifier { get; }

    ushort VendorId { get; }

    ushort ProductId { get; }

    Guid InstanceId { get; }

    int ButtonCount { get; }

    int AxisCount { get; }

    int HatCount { get; }

    int ControlCount { get; }

    bool IsHidden { get; }

    WGIDeviceType DeviceType { get; }

    bool IsLoaded { get; }

    Controller.Extension ExtensionInfo { get; }

    /// <summary>
    /// Takes one motor index and level per call, and the flag chooses whether the other motors are
    /// stopped as well.
    /// </summary>
    void SetMotor(int motorIndex, float motorLevel, bool stopOtherMotors);

    void Flush();

    bool IsButtonDown(int index);

    float GetAxis(int index);

    int GetHat(int index);

    void CopyFrom(IControllerHandle source);

    void Refresh(UpdateLoopType updateLoopType);

    void Clear();
}
