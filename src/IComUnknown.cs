/*
 * Declares the COM base calls for interface lookup by GUID and reference counting.
 */
using System;
using System.Runtime.InteropServices;

[GuidAttribute("00000000-0000-0000-C000-000000000046")]
internal interface IComUnknown {
	ComResult QueryInterface(ref Guid guid, out IntPtr comObject);

	int AddRef();

	int Release();
}
