using System.Runtime.InteropServices;

/// <summary>
/// A native BOOL (four bytes, nonzero is true) as the user32 and XInput imports pass and return it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct RawInputRegistration {
    public int Value;
}
