/*
 * Groups device type, state, feedback, axes and buttons; Pack = 2 aligns fields to at most two
 * bytes instead of their natural alignment.
 */
using System.Runtime.InteropServices;

[StructLayout (LayoutKind.Sequential, Pack = 2)]
internal struct XInputDeviceInfo {
    public Rewired.Libraries.SharpDX.XInput.DeviceType Kind;
    public JoystickSubType State;
    public EffectParams Feedback;
    public ButtonState Axes;
    public WordPair Buttons;
}
