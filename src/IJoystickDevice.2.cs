/*
 * Describes a disposable joystick that exposes counts of buttons, axes, balls and POVs, along with
 * arrays of current button and axis state, a native handle, and its calibration and enabled
 * status. UpdateValue feeds in new element readings, and SetJoystickId assigns the device's id.
 */
using System;

interface IJoystickDevice : IDisposable, IJoystickSource
{
    int ButtonCount
    {
        get;
    }

    JoystickSourceType Calibration
    {
        get;
    }

    IntPtr NativeHandle
    {
        get;
    }

    bool[] ButtonStates
    {
        get;
    }

    int[] AxisValues
    {
        get;
    }

    int AxisCount
    {
        get;
    }

    int BallCount
    {
        get;
    }

    int PovCount
    {
        get;
    }

    bool IsCalibrated
    {
        get;
    }

    bool IsEnabled
    {
        get;
    }

    int SampleRate
    {
        get;
    }

    AxisTableBase CurrentElement
    {
        get;
    }

    Rewired.InputSource Source
    {
        get;
    }

    /// <summary>
    /// Takes both the raw reading with its range and a converted float value for the element at
    /// elementIndex.
    /// </summary>
    void UpdateValue(IntPtr handle, int elementIndex, int rawValue, int rawRange, float value);

    void SetJoystickId(int joystickId);
}
