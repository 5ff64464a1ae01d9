/*
 * Abstract contract for an object with a native handle that reports flags and strides, sets a
 * range, and creates, opens or compiles resources from numeric and string arguments.
 */
using System;

internal abstract class ResourceFactoryBase
{
	public abstract IntPtr GetHandle();

	public abstract uint GetFlags();

	public abstract bool IsSupported(uint p0);

	public abstract uint GetStride(uint p0);

	/// <summary>
	/// The first argument is passed by ref, so an implementation can change the caller's variable.
	/// </summary>
	public abstract uint ComputeOffset(ref uint p0, uint p1);

	public abstract void SetRange(uint p0, uint p1);

	public abstract ResourceHandle CreateResource(uint p0, uint p1, string p2);

	public abstract ResourceView OpenResource(uint p0, string p1);

	public abstract ShaderBlob CompileShader(uint p0, uint p1, string p2);
}
