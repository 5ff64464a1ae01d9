/*
 * A delegate shaped like a Win32 window procedure: handle, message, two parameters, pointer-sized
 * result.
 */
using System;

internal delegate IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
