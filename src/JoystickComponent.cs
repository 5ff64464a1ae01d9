/// <summary>
/// Axis values step by four, and button values run consecutively from 12 to 19.
/// </summary>
internal enum JoystickComponent {
    X         = 0,
    Y         = 4,
    Z         = 8,
    Button0   = 12,
    Button1   = 13,
    Button2   = 14,
    Button3   = 15,
    Button4   = 16,
    Button5   = 17,
    Button6   = 18,
    Button7   = 19
}
