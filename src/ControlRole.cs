/*
 * Polled input device that reports its axis, button and hat counts, its connection state and its
 * source, and reads each control by index.
 */
using Rewired;
using System;

#nullable disable

internal interface ControlRole : IDisposable, IInputDevice
{
  int Index { get; }

  int AxisCount { get; }

  int ButtonCount { get; }

  int HatCount { get; }

  InputSource Source { get; }

  bool IsConnected { get; }

  float GetAxis(int axisIndex);

  bool IsButtonPressed(int buttonIndex);

  int GetHatValue(int hatIndex);
}
