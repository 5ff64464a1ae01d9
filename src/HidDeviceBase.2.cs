/*
 * Declares the contract for one HID device: insertion and removal events, opening and closing a
 * native handle, and reading and writing reports synchronously, with a timeout or through a
 * callback. It also covers reading string descriptors, sending feature data, and exposing
 * capabilities plus hub, port and Bluetooth location details. Callers see only these members, so
 * every device type behind it must supply all of them.
 */
using System;

	internal interface HidDeviceBase : IDisposable {
		event InsertedHandler Inserted;
		event SimpleNotifyHandler Removed;
		nint Handle { get; }
		bool IsOpen { get; }
		bool IsConnected { get; }
		string Description { get; }
		DeviceCapabilities Capabilities { get; }
		DeviceAttributes Attributes { get; }
		string DevicePath { get; }
		bool MonitorDeviceEvents { get; set; }
		void Open();
		/// <summary>
		/// This overload lets the caller choose read and write toggle states and transfer options
		/// instead of using the parameterless defaults.
		/// </summary>
		void Open(ToggleState readMode, ToggleState writeMode, TransferOptions transferOptions);
		void Close();
		ReportData ReadReport();
		void ReadReport(DataReceivedHandler readCallback);
		ReportData ReadReport(int readTimeout);
		void WriteReport(ReportHandler reportHandler);
		DeviceReport WriteReport(int timeout);
		DeviceReport WriteReport();
		/// <summary>
		/// When reportId is omitted it is 0; the outcome comes back as a bool and the bytes through
		/// data.
		/// </summary>
		bool TryReadInputReport(out byte[] data, byte reportId = 0);
		string ReadStringDescriptor();
		bool ReadStringDescriptor(out byte[] result);
		string ReadProductString();
		bool ReadProductString(out byte[] result);
		string ReadSerialString();
		bool ReadSerialString(out byte[] result);
		string ReadIndexedString();
		bool ReadIndexedString(out byte[] result);
		void WriteData(byte[] buffer, WriteOptions writeOptions);
		bool TryWriteData(byte[] buffer);
		bool TryWriteData(byte[] buffer, int timeout);
		void SendReport(DeviceReport report, WriteOptions writeOptions);
		bool TrySendReport(DeviceReport report);
		bool TrySendReport(DeviceReport report, int timeout);
		bool SendOutputReport(Rewired.HID.OutputReport report);
		DeviceReport CreateReportChannel();
		bool SetFeatureData(byte[] buffer);
		HidValueCaps[] ButtonCapabilities { get; }
		HidReportItem[] ValueCapabilities { get; }
		string DevicePathStripped { get; }
		string InstanceId { get; }
		string Manufacturer { get; }
		int HubId { get; }
		int PortId { get; }
		bool IsBluetoothDevice { get; }
		string BluetoothDeviceName { get; }
		bool HasLocationInfo { get; }
	}
