/*
 * Private P/Invoke bindings to the Win32 Raw Input functions in user32.dll, taking raw pointers,
 * so any caller must run in an unsafe context.
 */
using System.Runtime.InteropServices;

internal static class RawInputNative
{
	/// <summary>
	/// Fills a caller-supplied buffer with attached raw input devices; entrySize gives the byte
	/// size of each entry.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetRawInputDeviceList", CallingConvention = CallingConvention.StdCall)]
	private static unsafe extern int GetRawInputDeviceList(void* deviceList, void* deviceCount, int entrySize);

	/// <summary>
	/// Binds the wide-character entry point, so device name strings come back as UTF-16.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", CallingConvention = CallingConvention.StdCall)]
	private static unsafe extern int GetRawInputDeviceInfo(void* device, int command, void* data, void* size);

	/// <summary>
	/// The native result is read directly as a RegistrationResult value.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices", CallingConvention = CallingConvention.StdCall)]
	private static unsafe extern RegistrationResult RegisterRawInputDevices(void* devices, int count, int entrySize);

	/// <summary>
	/// headerSize must match the byte size of the raw input header structure.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetRawInputData", CallingConvention = CallingConvention.StdCall)]
	private static unsafe extern int GetRawInputData(void* rawInput, int command, void* data, void* size, int headerSize);
}
