/// <summary>
/// Declares callback delegates, an input source interface, device type values and plain data
/// structs that carry data between callers.
/// </summary>
internal delegate void VoidCallback();

internal interface IInputSource {
    itPmbTADdNLWeHLjtyUgPSXcIlmF Source {
        get;
    }
    kXjsIDHAfMfVFnLZunhObdaxACGv[] Bindings {
        get;
    }

}

/// <summary>
/// The callback fills the value through an out parameter, so every implementation must assign value
/// before it returns.
/// </summary>
internal delegate void OutValueCallback<T0>(object obj, out T0 value);

/// <summary>
/// The in and out markers let a selector taking broader arguments, or returning a narrower result,
/// be assigned to this type.
/// </summary>
internal delegate T2 ResultSelector<in T0, in T1, out T2>(T0 arg1, T1 arg2);

internal enum InputDeviceType : int {
    Mouse = 0,
    Keyboard = 1,
    HumanInputDevice = 2,
}

internal struct NativeHandlePair {
    public nint Handle;
    public int Length;
}

internal struct DeviceInfoRecord {
    public TQpPDZXDxeUVzHDEwrqwhIZWtbhR Header;
    public int Value1;
    public int Value2;
    public int Value3;
}

/// <summary>
/// Two-byte packing aligns fields on at most 2-byte boundaries, so offsets can differ from default
/// packing.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct ControllerDescriptor {
    public Rewired.Libraries.SharpDX.XInput.DeviceType Kind;
    public jBojEVEVzyfXtuuHhmpUFHAapMmOB Header;
    public ZYiSkkUfCSEdOMBDWWemdOuiGhTCA Settings;
    public MFfmETWMWRHaWDHfHJTrOZgzaTSF Status;
    public nCifULHEhSNmIPlAYxhtCrFUukMkA Extra;
}

internal struct StateSnapshot {
    public int Primary;
    public int Secondary;
    public int Tertiary;
    public PMlTGXJWyjXAZdnjVnbbjJUjudTj Details;
}
