/*
 * Declares the contracts the input layer codes against: a value sink, a disposable HID device with
 * string getters paired with raw byte readers, a disposable input source with a start, stop and
 * poll cycle, and small generic callback delegates. Both device interfaces extend IDisposable, so
 * whoever holds an instance must dispose of it.
 */
using System;
using Rewired;

/// <summary>
/// T1 must be a value type that implements the constraint interface, and it is contravariant, so a
/// sink for a wider type can be used where a narrower one is expected.
/// </summary>
internal interface IValueSink<T0, in T1> where T0 : struct where T1 : struct, OJOFHpWnHdfbgcCmaMdqBfCcVHeeb
{
	void Accept(T1 p0);

	void Submit(nint p0);
}
internal interface IHidDevice : IDisposable
{
	HidFeatureReport GetCapabilities();

	bool TryOpenDevice(bool p0, FileOpenMode p1, bool p2, FileOpenMode p3, FileShareMode p4);

	void Close();

	HidInputReport GetState();

	HidInputReport GetSlotState(int p0);

	bool SetState(HidInputReport p0, int p1);

	/// <summary>
	/// Callers that omit the third argument pass 0.
	/// </summary>
	bool ReadReport(out byte[] p0, int p1, byte p2 = 0);

	string GetProductName();

	/// <summary>
	/// Each Try method hands back the raw bytes behind its matching string getter and reports
	/// success as a bool.
	/// </summary>
	bool TryReadProductName(out byte[] p0);

	string GetManufacturerName();

	bool TryReadManufacturerName(out byte[] p0);

	string GetSerialNumber();

	bool TryReadSerialNumber(out byte[] p0);

	string GetDeviceVersion();

	bool TryReadDeviceVersion(out byte[] p0);

	bool SendFeatureReport(byte[] p0);

	bool SendOutputReport(byte[] p0, int p1);

	bool SetForceEffect(HidOutputReport p0, int p1);

	bool WriteRaw(byte[] p0, int p1);
}
internal interface IInputSource : IDisposable
{
	void SetUpdateLoop(UpdateLoopType p0);

	void Start();

	void Stop();

	void Reset();

	bool IsConnected();

	void SetVibration(int p0, float p1, bool p2);

	void Poll();

	void Flush();
}
internal delegate void VoidCallback();
internal delegate void ReportHandler();
internal delegate T1 ConverterFunc<in T0, out T1>(T0 paramT1);
internal delegate T2 CombinerFunc<in T0, in T1, out T2>(T0 paramT1, T1 paramT2);
