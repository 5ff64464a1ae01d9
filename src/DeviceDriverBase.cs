/*
 * Abstract contract that a device driver subclass fills in, covering the native handle, counts,
 * names, ranges, buffers, timeouts, polling, effects and enable state. The class holds no state or
 * logic of its own, so every behavior comes from the implementing subclass.
 */
using System;

internal abstract class DeviceDriverBase
{
    public abstract System.IntPtr GetNativeHandle();

    public abstract uint GetFlags();

    public abstract uint GetVersion();

    public abstract int GetDeviceCount();

    public abstract uint GetCapacity();

    public abstract string GetDeviceName();

    /// <summary>
    /// Returns success as a bool and passes the range back through the two ref parameters.
    /// </summary>
    public abstract bool TryGetRange(int index, ref uint minimum, ref uint maximum);

    public abstract bool SetBuffer(int index, IntPtr buffer, int size);

    /// <summary>
    /// Because position is passed by ref, an implementation can advance it between calls.
    /// </summary>
    public abstract bool TryReadChar(ref uint position, ref char value);

    public abstract byte ReadByte();

    public abstract uint GetOffset();

    public abstract void SetTimeout(uint timeout);

    public abstract bool TryGetState(ulong id, ref bool state);

    public abstract int GetIndex(ulong id);

    /// <summary>
    /// The bool return and the ref created flag are two separate outputs.
    /// </summary>
    public abstract bool TryCreateEffect(ulong id, IntPtr data, int type, int size, ref bool created);

    public abstract uint GetStatus();

    public abstract void ReleaseHandle(IntPtr handle);

    public abstract bool IsConnected();

    public abstract bool IsEnabled();

    public abstract ulong GetIdFromPath(string path);

    public abstract bool SetProperty(int index, int type, string name, uint value, string text);

    public abstract uint GetSize();

    public abstract bool TrySetName(string name, uint index);

    public abstract string GetProductName();

    public abstract bool Poll();

    public abstract void SetRange(int minimum, int maximum);

    public abstract bool IsAcquired();

    public abstract void ResetState();

    public abstract bool IsRunning();

    public abstract void SetEnabled(bool enabled);
}
