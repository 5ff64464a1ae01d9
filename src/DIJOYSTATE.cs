/// <summary>
/// Byte offsets into a state block: three 4-byte axes at 0, 4 and 8, then one byte per button.
/// </summary>
internal enum JoystickOffset : int {
    AxisX = 0,
    AxisY = 4,
    AxisZ = 8,
    Buttons0 = 12,
    Buttons1 = 13,
    Buttons2 = 14,
    Buttons3 = 15,
    Buttons4 = 16,
    Buttons5 = 17,
    Buttons6 = 18,
    Buttons7 = 19,
}

/// <summary>
/// Sequential layout with 1-byte packing puts the four ints back to back in 16 bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct DeviceDataRecord {
    public int Field1;
    public int Field2;
    public int Field3;
    public int Field4;
}

internal struct SingleValueRecord {
    public int Value;
}
