/*
 * Contract for an input device, covering its identity and descriptor properties, its connection
 * and acquisition state, and per-loop updating.
 */
using System;
using Rewired.Windows.RawInput;

/// <summary>
/// Extends IDisposable, so each implementer also releases resources through Dispose.
/// </summary>
internal interface IInputDevice : IDisposable
{
	ControllerProfile Descriptor { get; }

	string ProductName { get; }

	int VendorId { get; }

	int ProductId { get; }

	Guid InstanceGuid { get; }

	Guid ProductGuid { get; }

	DeviceType RawDeviceType { get; }

	bool IsConnected { get; }

	string HardwareId { get; }

	string DevicePath { get; }

	Rewired.HID.Drivers.HIDDeviceDriver HidDriver { get; }

	Rewired.Controller.Extension Extension { get; }

	bool IsAcquired { get; }

	/// <summary>
	/// Takes the update loop type so an implementation can tell which loop is running.
	/// </summary>
	void Update(Rewired.UpdateLoopType updateLoop);

	void UpdateFinished();

	void Acquire();

	void Unacquire();
}
