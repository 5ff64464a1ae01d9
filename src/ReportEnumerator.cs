/*
 * Makes a cdecl native function pointer from a managed callback and exposes an
 * IControllerDescriptor list beside it, both created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class ReportEnumerator
{
    private readonly IntPtr callbackPointer;

    private readonly ReportEnumCallback callback;

    private List<IControllerDescriptor> reports;

    public unsafe ReportEnumerator()
    {
        // The delegate is stored in a field so it is not collected while native code may still
        // hold CallbackPointer.
        callback = OnReportEnumerated;
        callbackPointer = Marshal.GetFunctionPointerForDelegate((Delegate)callback);
        Reports = new List<IControllerDescriptor>();
    }

    public IntPtr CallbackPointer
    {
        get
        {
            return callbackPointer;
        }
    }

    public List<IControllerDescriptor> Reports
    {
        get
        {
            return reports;
        }
        private set
        {
            reports = value;
        }
    }

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private unsafe delegate int ReportEnumCallback(void* deviceInstance, IntPtr data);
}
