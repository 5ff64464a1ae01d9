/*
 * Reads device events either directly or through delegate BeginInvoke, turning any exception from
 * ReadDevice into a ReadError result. The async methods pair a delegate with the caller's callback
 * in an InvocationState, which the base class's completion handlers receive.
 */
using System;

internal class AsyncFileReader : AsyncCommandBase {
	internal AsyncFileReader(string deviceName, string devicePath, string manufacturer, string serialNumber, int vendorId, int productId, bool isWireless, string systemId) : base(deviceName, devicePath, manufacturer, serialNumber, vendorId, productId, isWireless, systemId) {
	}

	public DeviceEventData Read() {
		return Read(0);
	}
	public DeviceEventData Read(int type) {
		try {
			return ReadDevice(type);
		} catch {
			return new DeviceEventData(DeviceEventData.StatusCode.ReadError);
		}
	}

	public void ReadAsync(DataCallback callback) {
		ReadAsync(callback, 0);
	}

	public void ReadAsync(DataCallback callback, int type) {
		AsyncCommandBase.ReadDelegate eventHandler = new AsyncCommandBase.ReadDelegate(Read);
		InvocationState df = new InvocationState(eventHandler, callback);
		eventHandler.BeginInvoke(type, new AsyncCallback(AsyncCommandBase.OnReadCompleted), df);
		return;
	}
	public DataResponse Fetch() {
		return Fetch(0);
	}
	public DataResponse Fetch(int type) {
		return new DataResponse((int)ResultKind.DeviceEvent, Read(type));
	}
	public void WriteAsync(ReportSettings callback) {
		WriteAsync(callback, 0);
	}
	public void WriteAsync(ReportSettings callback, int type) {
		// The delegate is bound to Fetch, so this runs a read of the given type and hands its
		// DataResponse to OnWriteCompleted.
		AsyncCommandBase.WriteDelegate eventHandler = new AsyncCommandBase.WriteDelegate(Fetch);
		InvocationState df = new InvocationState(eventHandler, callback);
		eventHandler.BeginInvoke(type, new AsyncCallback(AsyncCommandBase.OnWriteCompleted), df);
		return;
	}
}
