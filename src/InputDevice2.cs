/*
 * Describes a disposable input device through its identity (product name, instance and product
 * GUIDs, vendor and product ids), its button, axis and hat counts, and its connection and player
 * state. Its calls set and stop vibration, read buttons, motor levels and hats, link to another
 * device, choose an update loop and reset.
 */
using System;
using UnityEngine;
using System.Security;

internal interface InputDevice2 : IDisposable
{
    Rewired.InputSource Source { get; }

    int Index { get; }

    string ProductName { get; }

    Guid InstanceGuid { get; }

    Rewired.PidVid Identifier { get; }

    ushort VendorId { get; }

    ushort ProductId { get; }

    Guid ProductGuid { get; }

    int ButtonCount { get; }

    int AxisCount { get; }

    int HatCount { get; }

    int PlayerId { get; }

    bool HasVibration { get; }

    Rewired.Platforms.Microsoft.WindowsGamingInput.WGIDeviceType DeviceType { get; }

    bool IsConnected { get; }

    Rewired.Controller.Extension Extension { get; }

    void SetVibration(int motorIndex, float amount, bool stopOtherMotors);

    void StopVibration();

    bool GetButton(int index);

    float GetMotorLevel(int motorIndex);

    int GetHatPosition(int hatIndex);

    void LinkTo(InputDevice2 device);

    void SetUpdateLoop(Rewired.UpdateLoopType updateLoop);

    void Reset();
}
