/*
 * Disposable handle to an opened device. It exposes the native handle, device and HID paths,
 * product name, serial number, vendor and product IDs, GUIDs, kind, HID driver, extension data and
 * enabled state. It also declares the Acquire, Unacquire, SetUpdateLoop and UpdateFinished calls.
 */
using Rewired;
using Rewired.Controller;
using Rewired.HID.Drivers;
using Rewired.Platforms.Windows.RawInput;
using System;

#nullable disable

internal interface IDeviceContext : IDisposable
{
  IDeviceSession Properties { get; }

  nint Handle { get; }

  string DevicePath { get; }

  string ProductName { get; }

  int VendorId { get; }

  int ProductId { get; }

  Guid ProductGuid { get; }

  Guid InstanceGuid { get; }

  DeviceType Kind { get; }

  bool IsAcquired { get; }

  string HidPath { get; }

  string SerialNumber { get; }

  HIDDeviceDriver Driver { get; }

  Extension ExtensionData { get; }

  bool IsEnabled { get; }

  void SetUpdateLoop(UpdateLoopType updateLoop);

  void UpdateFinished();

  void Acquire();

  void Unacquire();
}
