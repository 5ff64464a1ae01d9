/*
 * HID device contract that also uploads an effect to a handle and sets gain.
 */
using System;

internal interface HidJoystick : IHidDeviceInfo, IDisposable
{
    void UploadEffect(
      nint handle,
      int effectType,
      int axis,
      int magnitude,
      double duration);

    void SetGain(int gain);
}
