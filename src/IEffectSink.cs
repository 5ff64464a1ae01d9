/*
 * Takes effect parameters and a native handle; the struct constraint forces EffectParameters to be
 * an interface, so TProperties must be a value type that implements it.
 */
using System;

internal interface IEffectSink<TUpdateFlags, in TProperties>
    where TUpdateFlags : struct
    where TProperties : struct, EffectParameters {

    void ApplyParameters(TProperties properties);
    void SetDeviceHandle(IntPtr value);
}
