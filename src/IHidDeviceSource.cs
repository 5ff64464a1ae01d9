/*
 * Contract for a disposable source that wraps one IControllerDevice and exposes its HID identity
 * (vendor and product IDs, GUIDs, names), its driver, and lifecycle methods Initialize, Start,
 * Stop, TryRecover plus a per-update-loop UpdateSource.
 */
using System;
using Rewired.HID.Drivers;
using Rewired.Windows.RawInput;
internal interface IHidDeviceSource : IDisposable
{
	IControllerDevice Controller { get; }

	string ProductName { get; }

	string SerialNumber { get; }

	int VendorId { get; }

	int ProductId { get; }

	Guid InterfaceGuid { get; }

	Guid ClassGuid { get; }

	DeviceType RawDeviceType { get; }

	bool IsVirtual { get; }

	string HardwareName { get; }

	string ManufacturerName { get; }

	HIDDeviceDriver Driver { get; }

	Rewired.Controller.Extension Extension { get; }

	bool IsInitialized { get; }

	void UpdateSource(Rewired.UpdateLoopType updateLoop);

	void Initialize();

	void Start();

	void Stop();

	bool TryRecover();
}
