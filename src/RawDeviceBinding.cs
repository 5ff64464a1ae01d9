/*
 * Records a raw input device list entry and keeps a copy of its variable-size data in a slot owned
 * by a RawInputDevice. TryBind fills the fields and copies the data in, BindDevice moves that copy
 * to another instance, and Reset drops the link. DeviceHandle reads the slot through whichever
 * instance currently holds it.
 */
using System;

internal class RawDeviceBinding : InputEventBase {

    public int Type;
    public int Code;
    public IntPtr Device;
    public int Size;

    private RawInputDevice.RawDeviceSlot _deviceDataDetails;
    private RawInputDevice _instance;

    public IntPtr DeviceHandle {
        get {
            if(_instance == null) return IntPtr.Zero;
            return _instance.GetSlotPointer(_deviceDataDetails);
        }
    }

    public RawDeviceBinding() { }

    public bool TryBind(ref RawInputPacket deviceListEntry, RawInputDevice instance) {
        this.Type = (int)deviceListEntry.Type;
        this.Code = deviceListEntry.Code;
        this.Device = deviceListEntry.Handle;
        this.Size = deviceListEntry.Size;

        int nameByteSize = deviceListEntry.Size;

        // Oversized entries are refused before the instance is stored, so the earlier instance and
        // slot stay in place, though the public fields are already overwritten.
        if(nameByteSize > instance.MaxSlotSize) return false;

        _instance = instance;

        if(!instance.TryCopyToSlot(deviceListEntry.Data, nameByteSize, out _deviceDataDetails))
            return false;

        AssignEventId();
        return true;
    }

    public bool BindDevice(RawInputDevice instance) {
        if(instance != null && _instance != null) {
            RawInputDevice previous = _instance;
            _instance = instance;
            IntPtr ptr;
            if(previous.TryGetSlotPointer(_deviceDataDetails, out ptr) &&
                instance.TryCopyToSlot(ptr, _deviceDataDetails.Size, out _deviceDataDetails)) return true;
        }
        // Any failure, including a null argument or no existing binding, leaves the binding fully
        // unbound.
        _instance = null;
        _deviceDataDetails = default(RawInputDevice.RawDeviceSlot);
        return false;
    }

    public void Reset() {
        _instance = null;
        _deviceDataDetails = RawInputDevice.RawDeviceSlot.Empty;
    }
}
