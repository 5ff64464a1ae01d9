/*
 * Lifecycle helpers: attachment follows HidDeviceStatus.IsConnected, Acquire and Unacquire do
 * nothing, Dispose releases the adapter and data buffer once, and Create builds an instance
 * without opening the device.
 */
using System;

internal partial class HidJoystick {

    public override void Acquire() { }
    public override void Unacquire() { }

    public override bool IsAttached()
    {
        return HidDeviceStatus.IsConnected;
    }

    public void SetJoystickId(int id)
    {
        this.joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle)
    {
        this.sourceHandle = handle;
    }

    protected override void Dispose(bool disposing)
    {
        // The disposed flag makes repeated calls harmless and makes UpdateValue return
        // immediately.
        if(this.disposed) return;

        if(disposing) {
            if(this.sourceAdapter != null) this.sourceAdapter.Dispose();
            if(this.dataBuffer != null) this.dataBuffer.Dispose();
        }

        this.disposed = true;
        base.Dispose(disposing);
    }

    public static HidJoystick Create(int joystickId, InputSourceType joystickSourceType, HidDevice hidDevice)
    {
        return new HidJoystick(joystickId, joystickSourceType, hidDevice);
    }
}
