/*
 * Callback shaped like a window procedure, marshalled as a StdCall unmanaged function pointer.
 */
using System.Runtime.InteropServices;

[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate nint WindowMessageHandler(nint hWnd, uint msg, nint wParam, nint lParam);
