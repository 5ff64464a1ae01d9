/// <summary>
/// Joystick snapshot holding packet, flags, timestamp, a button block and povs.
/// </summary>
internal struct JoystickState
{
    public int Packet;
    public int Flags;
    public int Timestamp;
    public ButtonBlock Buttons;
    public InputEventModifier Povs;
}
