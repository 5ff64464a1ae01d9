/*
 * Native window-procedure callback signature that uses the stdcall convention from
 * DirectInputConstants.
 */
using System;
using System.Runtime.InteropServices;

[UnmanagedFunctionPointer(DirectInputConstants.NativeCallingConvention)]
internal delegate IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
