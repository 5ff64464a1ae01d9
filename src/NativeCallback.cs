using System;

/// <summary>
/// Window procedure signature that RawInputBridge hands out for the message window to forward to.
/// </summary>
internal delegate IntPtr NativeCallback(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
