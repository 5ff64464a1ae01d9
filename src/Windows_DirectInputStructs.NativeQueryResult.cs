using System;

internal struct NativeQueryResult
{
	/// <summary>
	/// When marshalled, each bool defaults to a four-byte Win32 BOOL, making this eight bytes
	/// natively.
	/// </summary>
	public bool IsPressed;

	public bool IsHeld;
}
