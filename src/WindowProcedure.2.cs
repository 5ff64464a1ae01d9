/// <summary>
/// Stdcall signature matching a native window procedure: a handle, a message, two pointer-sized
/// parameters and a pointer-sized result.
/// </summary>
[System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.StdCall)]
internal delegate nint WindowProcedure(nint hWnd, uint msg, nint wParam, nint lParam);
