/*
 * Gathers native device instances into DeviceHandle objects through a cdecl callback. The
 * constructor turns the static OnDeviceEnumerated into a function pointer. Each call gets an
 * instance pointer and a data value that names an enumerator in ObjectInstanceTracker.Default, and
 * the new handle goes into that enumerator's Items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;

internal class DeviceEnumerator
{
    private readonly IntPtr callbackPointer;

    private readonly DeviceEnumCallback callback;

    private List<DeviceHandle> items;

    public unsafe DeviceEnumerator()
    {
        callback = OnDeviceEnumerated;
        callbackPointer = Marshal.GetFunctionPointerForDelegate((Delegate)callback);
        Items = new List<DeviceHandle>();
    }

    public IntPtr CallbackPointer
    {
        get
        {
            return callbackPointer;
        }
    }

    public List<DeviceHandle> Items
    {
        get
        {
            return items;
        }
        private set
        {
            items = value;
        }
    }

    [MonoPInvokeCallback(typeof(DeviceEnumCallback))]
    private static unsafe int OnDeviceEnumerated(void* deviceInstance, IntPtr data)
    {
        // A static callback has no instance of its own, so the target enumerator is looked up by
        // this id.
        uint instanceId = (uint)data.ToInt32();
        DeviceEnumerator enumerator;
        if (!ObjectInstanceTracker.Default.TryGetInstance<DeviceEnumerator>(instanceId, out enumerator))
        {
            // An unknown id skips the device but still returns 1, the same result as a stored
            // device.
            return 1;
        }
        var device = new DeviceHandle((IntPtr)deviceInstance);
        enumerator.Items.Add(device);
        return 1;
    }

    [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private unsafe delegate int DeviceEnumCallback(void* deviceInstance, IntPtr data);
}
