using System;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;

/// <summary>
/// The keyboard record of one WM_INPUT message, as RawInputBridge.KeyboardInput hands it on.
/// </summary>
internal struct DeviceArrivalInfo
{
    public IntPtr DeviceHandle;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlags ScanCodeFlags;
    public KeyState KeyState;
}
