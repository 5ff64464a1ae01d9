using System;


/// <summary>
/// The GUID is the well-known IID of COM's IUnknown, so this contract must keep QueryInterface,
/// AddRef, Release in that order.
/// </summary>
[System.Runtime.InteropServices.Guid("00000000-0000-0000-C000-000000000046")]
internal interface IComUnknown {
	ComInterfacePointer QueryInterface(ref Guid interfaceId, out IntPtr pointer);
	int AddRef();
	/// <summary>
	/// Every successful AddRef or QueryInterface must be paired with one Release, or the native
	/// object leaks.
	/// </summary>
	int Release();
}
