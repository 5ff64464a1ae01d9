/*
 * A stdcall window procedure callback that takes a window handle, a message and its two
 * parameters, and returns a result.
 */
using System;
using System.Runtime.InteropServices;

[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
