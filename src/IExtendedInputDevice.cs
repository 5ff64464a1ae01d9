/*
 * Extends the base device contract with element counts, an enabled state and index-based reads of
 * axes, buttons and hats.
 */
using System;
using Rewired;

internal interface IExtendedInputDevice : IInputDevice, IDisposable
{
    int ButtonCount { get; }

    int AxisCount { get; }

    int HatCount { get; }

    int BallCount { get; }

    InputSource Source { get; }

    bool IsEnabled { get; }

    float GetAxisValue(int index);

    bool IsButtonPressed(int index);

    int GetHatDirection(int index);
}
