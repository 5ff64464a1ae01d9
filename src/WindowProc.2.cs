/*
 * Window-procedure delegate with Win32-style parameters, marshalled as an unmanaged stdcall
 * function pointer.
 */
using System;
using System.Runtime.InteropServices;

[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
