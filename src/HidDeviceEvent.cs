/*
 * Holds one HID input event tied to a device element. TryBind copies the usage and handle fields
 * from a report and checks the element index against the device's Capacity. It then looks up the
 * element info and assigns an event id only on success. TryRebind moves the binding to another
 * device, and NativeHandle resolves through whichever device is bound.
 */
using System;

internal class HidDeviceEvent : InputEventBase
{
	public int UsagePage;

	public int Usage;

	public IntPtr DeviceHandle;

	public int ElementIndex;

	private HidDevice2.HidElementInfo elementInfo;

	private HidDevice2 device;

	public IntPtr NativeHandle
	{
		get
		{
			if (device == null)
			{
				return IntPtr.Zero;
			}
			return device.GetHandle(elementInfo);
		}
	}

	public bool TryBind(ref RawHidInputReport a, HidDevice2 b)
	{
		UsagePage = a.mTRhRoDdzpRIvpiEiGGQuGsFmlV;
		Usage = a.TfNhpvgNPzughqRzsPwTGQWETFi;
		DeviceHandle = a.DeviceHandle;
		ElementIndex = a.DataLength;
		// The report's DataLength serves as the element index.
		int elementIndex = a.DataLength;
		if (elementIndex > b.Capacity)
		{
			return false;
		}
		device = b;
		if (!b.TryGetNode(a.Data, elementIndex, out elementInfo))
		{
			return false;
		}
		AssignNextEventId();
		return true;
	}

	public bool TryRebind(HidDevice2 a)
	{
		HidDevice2 previousDevice = default(HidDevice2);
		if (a != null && device != null)
		{
			previousDevice = device;
			device = a;
			// The address after the current element on the old device is used to find the matching
			// node on the new one.
			if (previousDevice.TryGetNextAddress(elementInfo, out IntPtr handle) && a.TryGetNode(handle, elementInfo.Length, out elementInfo))
			{
				return true;
			}
		}
		// After any failure the binding is emptied, so NativeHandle returns IntPtr.Zero.
		device = null;
		elementInfo = default(HidDevice2.HidElementInfo);
		return false;
	}

	public void Reset()
	{
		device = null;
		elementInfo = HidDevice2.HidElementInfo.Empty;
	}
}
