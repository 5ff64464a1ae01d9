/*
 * Holds one gamepad snapshot: the pressed buttons, X and Y for both thumbsticks, both triggers as
 * doubles, and a timestamp. The layout is sequential with 8-byte packing, so the fields keep their
 * declared order when marshaled. ToString prints one "Name = value" line per field.
 */
using System.Runtime.InteropServices;
using Rewired.Platforms.Microsoft.WindowsGamingInput;

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct DeviceSignature {

    public GamepadButtons Buttons;

    public double LeftThumbstickX;
    public double LeftThumbstickY;
        
    public double LeftTrigger;

    public double RightThumbstickX;
    public double RightThumbstickY;

    public double RightTrigger;

	public ulong Timestamp;

    public override string ToString() {
        return
            "Buttons = " + Buttons.ToString() + "\n" +
            "LeftThumbstickX = " + LeftThumbstickX.ToString() + "\n" +
            "LeftThumbstickY = " + LeftThumbstickY.ToString() + "\n" +
            "LeftTrigger = " + LeftTrigger.ToString() + "\n" +
            "RightThumbstickX = " + RightThumbstickX.ToString() + "\n" +
            "RightThumbstickY = " + RightThumbstickY.ToString() + "\n" +
            "RightTrigger = " + RightTrigger.ToString() + "\n" +
            "Timestamp = " + Timestamp.ToString() + "\n";
    }
}
