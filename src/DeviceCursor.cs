/*
 * Wraps one raw HID report as an event. Update copies the header fields and asks the owning
 * RawInputDevice to store the payload bytes, keeping only the returned handle. CurrentHandle later
 * turns that handle back into a pointer through the same device. TrySetDevice copies the stored
 * payload into another device, so a cursor and its device must stay paired, and ResetDevice drops
 * the pairing.
 */
using System;

internal class DeviceCursor : RawInputEvent
{
    public int RawType;
    public int RawCode;
    public IntPtr DeviceHandle;
    public int ItemIndex;

    private RawInputDevice.DataHandle dataHandle;
    private RawInputDevice device;

    public IntPtr CurrentHandle
    {
        get
        {
            if (device == null)
            {
                return IntPtr.Zero;
            }
            else
            {
                return device.GetDataPointer(dataHandle);
            }
        }
    }

    public bool Update(ref RawHidData info, RawInputDevice owner)
    {
        RawType = info.Type;
        RawCode = info.Code;
        DeviceHandle = info.DeviceHandle;
        ItemIndex = info.Size;
        int size = info.Size;
        // Payloads larger than the owner allows are rejected before anything is stored, so device
        // and dataHandle keep their earlier values.
        if (size > owner.MaxDataSize)
            return false;
        device = owner;
        if (!owner.TryStoreData(info.Data, size, out dataHandle))
        {
            return false;
        }
        MarkUpdated();
        return true;
    }

    public bool TrySetDevice(RawInputDevice newDevice)
    {
        if (newDevice != null && device != null)
        {
            RawInputDevice previousDevice = device;
            device = newDevice;

            IntPtr data;

            if (previousDevice.TryGetData(dataHandle, out data) &&
                newDevice.TryStoreData(data, dataHandle.Size, out dataHandle))
            {
                return true;
            }
        }

        device = null;
        dataHandle = default(RawInputDevice.DataHandle);
        return false;
    }

    public void ResetDevice()
    {
        device = null;
        dataHandle = RawInputDevice.DataHandle.Invalid;
    }
}
