/*
 * Callback delegate types; WindowProcedure uses StdCall so it can be passed to native code.
 */
using System;
using System.Runtime.InteropServices;

    internal delegate void SimpleNotifyHandler();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate nint WindowProcedure(nint hWnd, uint msg, nint wParam, nint lParam);

    internal delegate void DataReceivedHandler(ReportData data);
