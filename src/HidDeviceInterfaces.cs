/*
 * Declares the contract a HID device wrapper exposes: open and close, descriptor strings, input
 * and output report field tables, and raw output-report writes. Alongside it are a native
 * window-procedure delegate and a sequential record holding a config kind and two integers.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.HID;

internal interface IHidDevice : IDisposable {
	IntPtr WindowHandle { get; }
	
	bool IsConnected { get; }
	
	HidDeviceCaps DeviceCaps { get; }
	
	HidConnectionInfo ConnectionInfo { get; }
	
	string DevicePath { get; }
	
	void OpenDevice();

	void CloseDevice();

	string ReadProductName();

	string ReadSerialNumber();
	
	bool WriteOutputReportRaw(OutputReport outputReport);
	HidInputReportField[] InputReportFields { get; }

	HidOutputReportField[] OutputReportFields { get; }
	
	string ManufacturerName { get; }

	int VendorId { get; }
	
	int ProductId { get; }

	bool IsOpen { get; }

	string FirmwareVersion { get; }

	bool HasForceFeedback { get; }
}

internal delegate void VoidCallback();

/// <summary>
/// StdCall matches the native window-procedure calling convention when the delegate is passed as a
/// function pointer.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceInfoRecord {
	public ConfigRecord Kind;
	public int FirstValue;
	public int SecondValue;
}
