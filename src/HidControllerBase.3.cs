/*
 * Wraps a HID controller profile as an input device. The constructor reads the names, vendor and
 * product ids and serial number from the profile once, derives a product GUID, an instance GUID
 * and an identifier, and the read-only properties expose these. Subclasses supply acquiring,
 * releasing and per-frame finishing, while Update forwards to the driver when one is set. Dispose
 * releases the driver and the profile, after which IsAcquired reports false.
 */
using UnityEngine;
using System;
using Rewired;
using Rewired.HID;
using Rewired.Windows.RawInput;
using Rewired.Utils;
using Rewired.Utils.Interfaces;
using Rewired.Config;
using Rewired.HID.Drivers;

using ControllerExtension = Rewired.Controller.Extension;

internal abstract class HidControllerBase : System.IDisposable, IInputDevice {
	protected ControllerProfile hidDevice;
	protected readonly string productName;
	protected readonly string manufacturerName;
	protected readonly int vendorId;
	protected readonly int productId;
	protected readonly Guid productGuid;
	protected readonly Guid descriptorGuid;
	protected readonly Rewired.Windows.RawInput.DeviceType deviceType;
	protected readonly string serialNumber;
	protected HIDDeviceDriver driver;
	protected ControllerExtension extension;
	protected readonly string identifier;

	public ControllerProfile Descriptor {
		get {
			return hidDevice;
		}
	}

	public string ProductName {
		get {
			return productName;
		}
	}

	public int VendorId {
		get {
			return vendorId;
		}
	}

	public int ProductId {
		get {
			return productId;
		}
	}

	public Guid InstanceGuid {
		get {
			return descriptorGuid;
		}
	}

	public Guid ProductGuid {
		get {
			return productGuid;
		}
	}

	public Rewired.Windows.RawInput.DeviceType RawDeviceType {
		get {
			return deviceType;
		}
	}

	public bool IsConnected
	{
		get {
			return hidDevice.IsPresent;
		}
	}

	public string HardwareId
	{
		get {
			return hidDevice.BluetoothDeviceName;
		}
	}

	public string DevicePath {
		get {
			return identifier;
		}
	}

	public HIDDeviceDriver HidDriver {
		get {
			return driver;
		}
	}

	public ControllerExtension Extension {
		get {
			return extension;
		}
	}

	private bool disposed;

	public virtual bool IsAcquired {
		get {
			return !disposed;
		}
	}

	/// <summary>
	/// Fills every readonly field in an order that matters: productGuid must exist before the
	/// identifier is built, and productName must already have its "Unknown" fallback when it is
	/// passed on.
	/// </summary>
	public HidControllerBase(ControllerProfile hidDevice) {
		this.hidDevice = hidDevice;
		deviceType = GetDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);
		productName = hidDevice.ReadProductName();
		if(string.IsNullOrEmpty(productName)) {
			productName = "Unknown";
		}
		manufacturerName = hidDevice.ManufacturerName;
		vendorId = hidDevice.Attributes.VendorId;
		productId = hidDevice.Attributes.ProductId;
		serialNumber = hidDevice.ReadSerialNumber();
		productGuid = MiscTools.CreateHIDProductGuid(vendorId, productId);
		// InstanceGuid is derived from the profile's instance id rather than from the vendor and
		// product ids used for productGuid.
		descriptorGuid = MiscTools.CreateGuidHashSHA1(this.hidDevice.InstanceId);
		identifier = ProfileFormatter.CreateIdentifier(hidDevice, productGuid, productName, HardwareId);
	}

	public virtual void Update(UpdateLoopType updateLoop) {
		if(driver != null)
			driver.Update(updateLoop);
	}

	public abstract void UpdateFinished();

	public abstract void Acquire();

	public abstract void Unacquire();

	public void Dispose() {
		this.Dispose(true);
		// Suppressing finalization after a full dispose keeps the finalizer from running
		// Dispose(false) later.
		System.GC.SuppressFinalize(this);
	}

	~HidControllerBase() {
		Dispose(false);
	}

	/// <summary>
	/// Managed members are released only when called from Dispose(), not from the finalizer, and
	/// the disposed flag makes repeated calls do nothing.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if(disposed)
			return;
		if(disposing) {
			if(driver != null) {
				driver.Dispose();
			}
			if(hidDevice != null) {
				hidDevice.Dispose();
			}
		}
		disposed = true;
	}

	/// <summary>
	/// Convert usage page / usage to RawInput device type
	/// </summary>
	private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
		// Only usage page 1 (HID Generic Desktop) is mapped; its usages 2, 4, 5, 6 and 8 give
		// Mouse, Joystick, Gamepad, Keyboard and MultiAxisController, and any other page or usage
		// gives Unknown.
		if(usagePage != 1) return Rewired.Windows.RawInput.DeviceType.Unknown;
		switch(usage) {
		case 4:
			return Rewired.Windows.RawInput.DeviceType.Joystick;
		case 5:
			return Rewired.Windows.RawInput.DeviceType.Gamepad;
		case 6:
			return Rewired.Windows.RawInput.DeviceType.Keyboard;
		case 2:
			return Rewired.Windows.RawInput.DeviceType.Mouse;
		case 8:
			return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
		}
		return Rewired.Windows.RawInput.DeviceType.Unknown;
	}
}
