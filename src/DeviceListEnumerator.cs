/*
 * Turns a managed callback into a cdecl native function pointer and exposes a DeviceItem list
 * beside it; the constructor builds both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class DeviceListEnumerator
{
    private readonly IntPtr callbackPointer;

    private readonly DeviceListEnumCallback callback;

    private List<DeviceItem> devices;

    public unsafe DeviceListEnumerator()
    {
        // The delegate is held in a field so that the function pointer made from it on the next
        // line stays valid for this object's lifetime.
        callback = OnDeviceListEnumerated;
        callbackPointer = Marshal.GetFunctionPointerForDelegate((Delegate)callback);
        Devices = new List<DeviceItem>();
    }

    public IntPtr CallbackPointer
    {
        get
        {
            return callbackPointer;
        }
    }

    public List<DeviceItem> Devices
    {
        get
        {
            return devices;
        }
        private set
        {
            devices = value;
        }
    }

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private unsafe delegate int DeviceListEnumCallback(void* deviceInstance, IntPtr data);
}
