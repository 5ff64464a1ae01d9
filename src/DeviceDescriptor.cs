/*
 * Describes one disposable input device: its identity (name, GUIDs, vendor and product IDs),
 * control counts, force-feedback support, device kind and virtual flag. It also reads controls by
 * index, drives or stops vibration motors, copies state from another descriptor, binds to an
 * update loop and resets.
 */
using Rewired;
using Rewired.Controller;
using Rewired.Platforms.Microsoft.WindowsGamingInput;
using System;

#nullable disable

internal interface DeviceDescriptor : IDisposable
{
  InputSource Source { get; }

  int Index { get; }

  string Name { get; }

  Guid InstanceGuid { get; }

  PidVid Identifier { get; }

  ushort VendorId { get; }

  ushort ProductId { get; }

  Guid ProductGuid { get; }

  int AxisCount { get; }

  int ButtonCount { get; }

  int HatCount { get; }

  int ForceAxisCount { get; }

  bool HasForceFeedback { get; }

  WGIDeviceType DeviceKind { get; }

  bool IsVirtual { get; }

  Extension ExtensionData { get; }

  void SetVibration(int motorIndex, float amount, bool stopOtherMotors);

  void StopVibration();

  bool IsButtonPressed(int buttonIndex);

  float GetAxis(int axisIndex);

  int GetHatValue(int hatIndex);

  void CopyStateFrom(DeviceDescriptor other);

  void SetUpdateLoop(UpdateLoopType updateLoop);

  void Reset();
}
