/*
 * Force-feedback effect contract that also inherits IUpdatableDevice's update, acquire and attach
 * members, plus Dispose.
 */
using System;

internal interface IFeedbackEffect : IDisposable, IUpdatableDevice
{
    void SetEffectParameters(IntPtr handle, int type, int duration, int magnitude, double period);

    void SetGain(int gain);

    void SetEffectHandle(IntPtr handle);
}
