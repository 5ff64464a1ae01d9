/// <summary>
/// Adds disposal to IInputDevice and exposes a controller's native handle, button and axis arrays,
/// counts, state flags, mapping and source, plus entry points for pushing raw axis values and
/// setting a poll rate.
/// </summary>
internal interface IInputController : System.IDisposable, IInputDevice
{
	int SlotCount { get; }

	DeviceDescriptor Descriptor { get; }

	nint NativeHandle { get; }

	bool[] ButtonStates { get; }

	int[] AxisValues { get; }

	int MaxAxes { get; }

	int ButtonCount { get; }

	int AxisCount { get; }

	bool IsConnected2 { get; }

	bool IsEnabled { get; }

	int Priority { get; }

	ReportSinkBase Mapping { get; }

	Rewired.InputSource Source { get; }

	void UpdateAxis(nint handle, int axis, int rawValue, int flags, double timestamp);

	void SetPollRate(int rate);
}
