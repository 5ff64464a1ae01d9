/*
 * Wraps an open HID device as an input source. The constructor reads fixed identity data from the
 * device once: vendor and product IDs, serial number, derived GUIDs, and a device type from the
 * top-level usage. Product name, manufacturer and unique ID are read lazily and then cached.
 * Subclasses supply the driver, which Update forwards to each tick. Dispose releases the driver
 * and the device, and marks the source no longer alive.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Windows.RawInput;
using Rewired.Utils.Classes.Data;

internal abstract class HidControllerSource : IDisposable, IHidUpdatable {
    protected HidDevice device;

	// Information
	protected readonly int vendorId;
	protected readonly int productId;
	protected readonly Guid productGuid;
    protected readonly Guid hashGuid;
    protected readonly DeviceType rawDeviceType;
	protected readonly string serialNumber;

	// Device
	protected HIDDeviceDriver driver;

	// Extension
	protected Rewired.Controller.Extension controllerExtension;
    string productName;
	string manufacturer;
	string uniqueId;

	bool manufacturerRead;
	bool uniqueIdRead;
	bool disposed;
    
	// Methods

	public abstract void UpdateFinished();
	public abstract void Acquire();
	public abstract void Unacquire();
    public abstract bool IsAttached();

    // Properties
    public HidDevice Device
	{
		get { return device; }
	}

	public string ProductName
	{
		get
		{
			// A read that yields null or empty is replaced by "Unknown", which is non-empty, so
			// the device is read at most once after that.
			if( !string.IsNullOrEmpty( productName ) )
				return productName;

			productName = device.ReadProductName();
			if( string.IsNullOrEmpty( productName ) )
				productName = "Unknown";
			return productName;
		}
	}

	public string Manufacturer
	{
		get
		{
			// A flag is used instead of a null check, so a null manufacturer is cached too and is
			// not read again.
			if( manufacturerRead )
				return manufacturer;

			manufacturer = device.ReadManufacturer();
			manufacturerRead = true;
			return manufacturer;
		}
	}

    public int VendorId
	{
		get { return vendorId; }
	}

	public int ProductId
	{
		get { return productId; }
	}

	public Guid ProductGuid
	{
		get { return productGuid; }
	}

	public Guid HashGuid
	{
		get { return hashGuid; }
	}

	public DeviceType RawDeviceType
	{
		get { return rawDeviceType; }
	}

	public bool IsConnected
	{
		get { return device.IsConnected; }
	}

	public string DevicePath
	{
		get { return device.DevicePath; }
	}

	public string UniqueId
	{
		get
		{
			if( uniqueIdRead )
				return uniqueId;

            // Uses ProductName, so the product name is read first if it has not been read yet.
            uniqueId = ControllerInfoBuilder.CreateUniqueId( device, productGuid, ProductName, DevicePath );
            uniqueIdRead = true;

			return uniqueId;
		}
	}

	public HIDDeviceDriver Driver
	{
		get { return driver; }
	}

	public Rewired.Controller.Extension Extension 
	{
		get { return controllerExtension; }
	}

	public virtual bool IsAlive
	{
		get { return !disposed; }
	}

	// Lifecycle

	public HidControllerSource( HidDevice hidDevice )
	{
		device = hidDevice;
		// Only the low 16 bits of the usage page and usage are kept before they are classified.
		rawDeviceType = HidControllerSource.GetDeviceType( (ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage );
		vendorId = hidDevice.Attributes.VendorId;
		productId = hidDevice.Attributes.ProductId;
		serialNumber = hidDevice.ReadSerialNumber();
		productGuid = MiscTools.CreateHIDProductGuid( vendorId, productId ); 
        // The hash GUID comes from the device instance ID, while the product GUID comes only from
        // the vendor and product IDs.
        hashGuid = MiscTools.CreateGuidHashSHA1( device.InstanceId );
	}

    public virtual void Update( Rewired.UpdateLoopType updateLoop )
    {
        if( driver != null )
            driver.Update( updateLoop );
    }

	// IDisposable

	public void Dispose()
	{
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	~HidControllerSource()
	{
		Dispose( false );
	}

	protected virtual void Dispose( bool disposing )
	{
		// Repeated calls, or the finalizer running after an explicit Dispose, do nothing.
		if( disposed )
			return;

		// The driver and device are released only on an explicit Dispose. A finalizer call just
		// sets the flag.
		if( disposing )
		{
			if( driver != null )
				driver.Dispose();

			if( device != null )
				device.Dispose();
		}

		disposed = true;
	}

	private static DeviceType GetDeviceType( ushort usagePage, ushort usage )
	{
		// Only the HID Generic Desktop page (0x01) is classified. For example, page 0x01 with
		// usage 0x05 gives Gamepad, and page 0x09 with any usage gives Unknown.
		if( usagePage != 0x01 )
			return DeviceType.Unknown;

		switch( usage )
		{
			case 0x02:
				return DeviceType.Mouse;
			case 0x04:
				return DeviceType.Joystick;
			case 0x05:
				return DeviceType.Gamepad;
			case 0x06:
				return DeviceType.Keyboard;
			case 0x08:
				return DeviceType.MultiAxisController;
		}

		return DeviceType.Unknown;
	}
}
