/// <summary>
/// Struct fields use default sequential layout, and nint fields are pointer-sized, so the size
/// differs between 32-bit and 64-bit processes.
/// </summary>
internal struct NativeDeviceState
{
	public nint BufferAddress;
	public uint BufferLength;
	public nint OwnerHandle;
	public nint ContextHandle;
	public uint StateFlags;
	public NativeBufferInfo StateInfo;
}
