/*
 * Abstract base whose only member returns a native handle that subclasses supply.
 */
using System;

internal abstract class NativeObjectBase
{
	public abstract IntPtr GetHandle();
}
