using System;
using System.Runtime.InteropServices;


/// <summary>
/// StdCall matches the native window procedure calling convention; a delegate passed to native code
/// must stay referenced while native code can call it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
