/*
 * Disposable joystick addressed by DeviceIndex that reads axes, axis deltas, buttons, hats and
 * balls by index. It sets vibration per motor, optionally stopping the other motors, and can be
 * polled, updated per loop type, initialized, or merged with another device.
 */
using System;

internal interface IJoystickDevice : IDisposable
{
    int DeviceIndex { get; }

    bool IsConnected { get; }

    float GetAxisValue(int axisIndex);

    void SetVibration(
      int motorIndex,
      float value,
      bool stopOtherMotors);

    void Poll();

    bool IsButtonPressed(int buttonIndex);

    float GetAxisDelta(int axisIndex);

    int GetHatValue(int hatIndex);

    int GetBallValue(int ballIndex);

    void Merge(
      IJoystickDevice other);

    void Update(Rewired.UpdateLoopType updateLoop);

    void Initialize();
}
