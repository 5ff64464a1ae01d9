/*
 * Contract for a disposable controller device exposing identity strings, connection state, two
 * change events, and read and write operations on buttons, axes and raw byte reports. Many
 * operations come in pairs: a method returning a value or string, and a Try variant that returns a
 * bool and hands bytes back through an out array or takes an index.
 */
using System;
internal interface IControllerDevice : IDisposable
{
	bool IsEnabled { get; set; }

	event ConnectionChangedHandler ConnectionChanged;

	event StatusChangedHandler StatusChanged;

	IntPtr NativeHandle { get; }

	bool IsConnected { get; }

	PortInfo[] Ports { get; }

	ChannelInfo[] Channels { get; }

	string Manufacturer { get; }

	string Product { get; }

	string DevicePath { get; }

	string SerialNumber { get; }

	int VersionMajor { get; }

	int VersionMinor { get; }

	bool IsOnline { get; }

	bool IsReady { get; }

	string HardwareName { get; }

	bool IsSupported { get; }

	string DisplayName { get; }

	DeviceFeatures Capabilities { get; }

	LayoutMap Layout { get; }

	void ResetState();

	void SendReport(ToggleMode firstMode, ToggleMode secondMode, ReportOptions options);

	void Refresh();

	ButtonState ReadButtons();

	void WriteButtons(ButtonSet buttons);

	ButtonState ReadButtonAt(int index);

	void WriteAxes(AxisSet axes);

	PayloadCodec ReadAxisAt(int index);

	PayloadCodec ReadAxes();

	/// <summary>
	/// reportId is optional and defaults to 0; the default is compiled into each call site that
	/// omits it.
	/// </summary>
	bool TryReadRaw(out byte[] data, byte reportId = 0);

	string GetLabel();

	bool TryGetLabel(out byte[] data);

	string GetVendor();

	bool TryGetVendor(out byte[] data);

	string GetProduct();

	bool TryGetProduct(out byte[] data);

	string GetRevision();

	bool TryGetRevision(out byte[] data);

	/// <summary>
	/// Takes a CompletionCallback instead of returning success, unlike TryWriteBytes below.
	/// </summary>
	void WriteBytes(byte[] data, CompletionCallback callback);

	bool TryWriteBytes(byte[] data);

	bool TryWriteBytesAt(byte[] data, int index);

	void WriteBuffer(PayloadCodec payload, CompletionCallback callback);

	bool TryWriteBuffer(PayloadCodec payload);

	bool TryWriteBufferAt(PayloadCodec payload, int index);

	bool SubmitOutputReport(Rewired.HID.OutputReport report);

	PayloadCodec ReadInputReport();

	bool SendFeatureReport(byte[] data);
}
