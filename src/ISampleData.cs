/// <summary>
/// Four read-write integer properties: raw offset, value, timestamp and sequence.
/// </summary>
internal interface ISampleData
{
	int RawOffset { get; set; }
	int Value { get; set; }
	int Timestamp { get; set; }
	int Sequence { get; set; }
}
