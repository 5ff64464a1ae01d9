/*
 * Wraps a managed callback as a cdecl native function pointer and exposes a RecordMarshaler list
 * with it; both are ready once the constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class HandleEnumerator
{
    private readonly IntPtr callbackPointer;

    private readonly HandleEnumCallback callback;

    private List<RecordMarshaler> handles;

    public unsafe HandleEnumerator()
    {
        // The delegate is kept in a field because the pointer from GetFunctionPointerForDelegate
        // does not keep the delegate alive.
        callback = OnHandleEnumerated;
        callbackPointer = Marshal.GetFunctionPointerForDelegate((Delegate)callback);
        Handles = new List<RecordMarshaler>();
    }

    public IntPtr CallbackPointer
    {
        get
        {
            return callbackPointer;
        }
    }

    public List<RecordMarshaler> Handles
    {
        get
        {
            return handles;
        }
        private set
        {
            handles = value;
        }
    }

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private unsafe delegate int HandleEnumCallback(void* deviceInstance, IntPtr data);
}
