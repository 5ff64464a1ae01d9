/*
 * Turns a managed callback into a cdecl native function pointer and exposes a ControllerHandle
 * list next to it; the constructor sets up both, so CallbackPointer can be used as soon as the
 * object exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class ControllerEnumerator
{
    private readonly IntPtr callbackPointer;

    private readonly ControllerEnumCallback callback;

    private List<ControllerHandle> controllers;

    public unsafe ControllerEnumerator()
    {
        // The delegate is kept in a field because GetFunctionPointerForDelegate does not keep it
        // alive, so the pointer stays callable only while this object holds it.
        callback = OnControllerEnumerated;
        callbackPointer = Marshal.GetFunctionPointerForDelegate((Delegate)callback);
        Controllers = new List<ControllerHandle>();
    }

    public IntPtr CallbackPointer
    {
        get
        {
            return callbackPointer;
        }
    }

    public List<ControllerHandle> Controllers
    {
        get
        {
            return controllers;
        }
        private set
        {
            controllers = value;
        }
    }

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private unsafe delegate int ControllerEnumCallback(void* deviceInstance, IntPtr data);
}
