/*
 * Holds the identity of one HID device and owns its lifetime. The constructor reads the vendor id,
 * product id, serial number and device type once, and derives two GUIDs: one from vendor and
 * product, one from a hash of the instance path. Product and manufacturer names are read lazily
 * and cached. Disposal releases the driver and the device. Subclasses provide acquisition and
 * end-of-frame behavior.
 */
using System;
using Rewired.Utils;

internal abstract class HidInputSourceBase : IDisposable, IHidPlatformSource {
	protected DeviceDetails device;
	protected readonly int vendorId;
	protected readonly int productId;
	protected readonly Guid productGuid;
	protected readonly Guid pathGuid;
	protected readonly Rewired.Windows.RawInput.DeviceType rawDeviceType;
	protected readonly string serialNumber;
	protected Rewired.HID.Drivers.HIDDeviceDriver driver;
	protected Rewired.Controller.Extension controllerExtension;
	private string productName;
	private string manufacturerName;
	private bool manufacturerNameRead;
	private bool disposed;

	public abstract void UpdateFinished();
	public abstract void Acquire();
	public abstract void Unacquire();

	public DeviceDetails Descriptor {
		get {
			return device;
		}
	}

	/// <summary>
	/// An empty read is replaced by "Unknown", and because that is non-empty it is cached, so the
	/// device is queried at most once after a successful read.
	/// </summary>
	public string ProductName {
		get {
			if (!string.IsNullOrEmpty(productName)) {
				return productName;
			}
			productName = device.ReadProductName();
			if (string.IsNullOrEmpty(productName)) {
				productName = "Unknown";
			}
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

	/// <summary>
	/// Built only from vendor and product ids, so two units of the same model return the same
	/// value.
	/// </summary>
	public Guid InstanceGuid {
		get {
			return productGuid;
		}
	}

	public Guid ClassGuid {
		get {
			return pathGuid;
		}
	}

	public Rewired.Windows.RawInput.DeviceType RawDeviceType {
		get {
			return rawDeviceType;
		}
	}

	public bool IsConnected {
		get {
			return device.IsConnected;
		}
	}

	public string DevicePath {
		get {
			return device.DevicePath;
		}
	}

	/// <summary>
	/// A separate flag is used instead of a null check, so a null manufacturer name is cached and
	/// not looked up again.
	/// </summary>
	public string ManufacturerName {
		get {
			if (manufacturerNameRead) {
				return manufacturerName;
			}
			manufacturerName = DeviceBlocklist.GetManufacturerName(device, productGuid, ProductName, DevicePath);
			manufacturerNameRead = true;
			return manufacturerName;
		}
	}

	public Rewired.HID.Drivers.HIDDeviceDriver HidDriver {
		get {
			return driver;
		}
	}

	public Rewired.Controller.Extension ControllerExtension {
		get {
			return controllerExtension;
		}
	}

	/// <summary>
	/// True from construction until disposal.
	/// </summary>
	public virtual bool IsAcquired {
		get {
			return !disposed;
		}
	}

	public HidInputSourceBase(DeviceDetails hidDevice) {
		device = hidDevice;
		rawDeviceType = GetDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);
		vendorId = hidDevice.Attributes.VendorId;
		productId = hidDevice.Attributes.ProductId;
		serialNumber = hidDevice.ReadSerialNumber();
		productGuid = MiscTools.CreateHIDProductGuid(vendorId, productId);
		pathGuid = MiscTools.CreateGuidHashSHA1(device.InstancePath);
	}

	public virtual void Update(Rewired.UpdateLoopType updateLoop) {
		if (driver != null) {
			driver.Update(updateLoop);
		}
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The finalizer passes false so the driver and device objects are not touched during
	/// finalization.
	/// </summary>
	~HidInputSourceBase() {
		Dispose(false);
	}

	protected virtual void Dispose(bool disposing) {
		if (disposed) {
			return;
		}
		// The driver and device are released only on an explicit Dispose, but the flag is set in
		// both paths.
		if (disposing) {
			if (driver != null) {
				driver.Dispose();
			}
			if (device != null) {
				device.Dispose();
			}
		}
		disposed = true;
	}

	/// <summary>
	/// Only usage page 1, the HID Generic Desktop page, is mapped. For example, page 1 with usage 5
	/// gives Gamepad, while page 1 with usage 3, or any other page, gives Unknown.
	/// </summary>
	private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
		if (usagePage != 1) {
			return Rewired.Windows.RawInput.DeviceType.Unknown;
		}
		switch (usage) {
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
			default:
				return Rewired.Windows.RawInput.DeviceType.Unknown;
		}
	}
}
