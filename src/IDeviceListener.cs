/// <summary>
/// Contract with a single parameterless Run method that implementers supply.
/// </summary>
internal interface IDeviceListener {
	void Run();
}
