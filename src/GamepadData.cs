/// <summary>
/// Defines sequential, 8-byte-packed structs that mirror native gamepad vibration and state
/// records, so field order must match the native layout. Each struct has a ToString that prints one
/// labelled field per line.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
internal struct GamepadVibration {
    public double LeftMotor;
    public double LeftTrigger;
    public double RightMotor;
    public double RightTrigger;
    /// <summary>
    /// The parameters come in motor-then-trigger order, but the fields are declared
    /// left-then-right. Assignment is by name, so only the declared field order sets the native
    /// layout.
    /// </summary>
    public GamepadVibration(double leftMotor, double rightMotor, double leftTrigger, double rightTrigger) {
        LeftMotor = leftMotor;
        RightMotor = rightMotor;
        LeftTrigger = leftTrigger;
        RightTrigger = rightTrigger;
    }
    public override string ToString() {
        return string.Concat(string.Concat(string.Concat("LeftMotor = " + LeftMotor.ToString() + "\n", "LeftTrigger = ", LeftTrigger.ToString(), "\n"), "RightMotor = ", RightMotor.ToString(), "\n"), "RightTrigger = ", RightTrigger.ToString());
    }
}
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
internal struct GamepadState {
    public Rewired.Platforms.Microsoft.WindowsGamingInput.GamepadButtons Buttons;
    public double LeftThumbstickX;
    public double LeftThumbstickY;
    public double LeftTrigger;
    public double RightThumbstickX;
    public double RightThumbstickY;
    public double RightTrigger;
    public ulong Timestamp;
    /// <summary>
    /// This ToString ends with a newline after Timestamp, whereas the vibration ToString ends
    /// without one.
    /// </summary>
    public override string ToString() {
        return string.Concat(string.Concat(string.Concat(string.Concat(string.Concat(string.Concat(string.Concat("Buttons = " + Buttons.ToString() + "\n", "LeftThumbstickX = ", LeftThumbstickX.ToString(), "\n"), "LeftThumbstickY = ", LeftThumbstickY.ToString(), "\n"), "LeftTrigger = ", LeftTrigger.ToString(), "\n"), "RightThumbstickX = ", RightThumbstickX.ToString(), "\n"), "RightThumbstickY = ", RightThumbstickY.ToString(), "\n"), "RightTrigger = ", RightTrigger.ToString(), "\n"), "Timestamp = ", Timestamp.ToString(), "\n");
    }
}
