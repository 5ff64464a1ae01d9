/// <summary>
/// One input event: the source device, its sequence number, timestamp and integer value.
/// </summary>
internal struct DeviceEvent {
	public SourceDescriptor Device;
	public int Sequence;
	public int Timestamp;
	public int Value;
};
