#pragma warning disable CS0169
#pragma warning disable CS1591

/// <summary>
/// Every member is abstract, so a subclass must override all twenty before it can be instantiated.
/// </summary>
abstract class NativeInputApi
{
    public abstract nint GetHandle();
    public abstract bool IsOpen();
    public abstract bool IsConnected();
    public abstract void Shutdown();
    /// <summary>
    /// The caller supplies the states array, so an override fills an existing buffer rather than
    /// allocating one.
    /// </summary>
    public abstract int ReadStates(ulong[] states);
    public abstract int CloseDevice(nint handle);
    public abstract bool HasDevice(ulong deviceId);
    public abstract ulong OpenByPath(string path);
    public abstract void SetPair(ulong first, ulong second);
    public abstract ulong GetIdFor(ulong deviceId);
    public abstract ulong GetIdByName(string name);
    public abstract NativeQueryResult QueryDeviceInfo(ulong deviceId, ulong index);
    /// <summary>
    /// The value is passed by ref, so an override can read the caller's value and write a result
    /// back into it, separately from the int return.
    /// </summary>
    public abstract int ReadValue(ulong deviceId, ulong index, ulong key, ref uint value);
    public abstract int ReadHatStates(ulong deviceId, ulong index, ulong count, NativeHatState[] states);
    public abstract ulong ResolveId(string name);
    public abstract NativeDeviceInfo OpenDeviceInfo(ulong deviceId, ulong index);
    public abstract int ReadValueChecked(ulong deviceId, ulong index, ulong key, ref uint value);
    public abstract int ReadHatStatesChecked(ulong deviceId, ulong index, ulong count, NativeHatState[] states);
    public abstract void SetDeviceMapping(ulong deviceId, ulong mapping);
    public abstract void SetAxisValue(ulong deviceId, uint axis, ushort value);
}

/// <summary>
/// All thirty members are abstract and must be overridden.
/// </summary>
abstract class NativeJoystickApiBase
{
    public abstract nint GetBaseHandle();
    public abstract uint GetFlags();
    public abstract uint GetVersion();
    public abstract int GetIndex();
    public abstract uint GetCount();
    public abstract string GetName();
    /// <summary>
    /// The min and max are passed by ref, while the bool return is separate from them.
    /// </summary>
    public abstract bool TryGetRange(int index, ref uint min, ref uint max);
    public abstract bool SetBinding(int index, nint handle, int value);
    public abstract bool TryReadChar(ref uint index, ref char value);
    public abstract byte GetByteValue();
    public abstract uint GetTimestamp();
    public abstract void SetTimeout(uint timeout);
    public abstract bool TryGetFlag(ulong id, ref bool flag);
    public abstract int GetSlot(ulong id);
    public abstract bool TryPoll(ulong id, nint handle, int x, int y, ref bool result);
    public abstract uint GetStatusCode();
    public abstract void FreeHandle(nint handle);
    public abstract bool IsValid();
    public abstract bool IsRunning();
    public abstract ulong GetIdFromPath(string path);
    public abstract bool WriteDescriptor(int first, int second, string name, uint value, string text);
    public abstract uint GetLastError();
    public abstract bool HasStringValue(string value, uint length);
    public abstract string GetDescription();
    public abstract bool IsEnabled();
    public abstract void SetRange(int min, int max);
    public abstract bool IsActive();
    public abstract void Flush();
    public abstract bool IsReady();
    public abstract void SetEnabledFlag(bool enabled);
}

/// <summary>
/// A subclass only has to override GetNativePointer, which returns a native-sized integer (nint).
/// </summary>
abstract class NativeHandleProvider
{
    public abstract nint GetNativePointer();
}
