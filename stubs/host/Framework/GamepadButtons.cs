// Stand-in for the framework core's copy of the Windows Gaming Input gamepad button flags (the bits of a
// gamepad reading's Buttons field).
namespace Rewired.Platforms.Microsoft.WindowsGamingInput {
    [System.Flags]
    public enum GamepadButtons : uint {
        None = 0,
        Menu = 0x1,
        View = 0x2,
        A = 0x4,
        B = 0x8,
        X = 0x10,
        Y = 0x20,
        DPadUp = 0x40,
        DPadDown = 0x80,
        DPadLeft = 0x100,
        DPadRight = 0x200,
        LeftShoulder = 0x400,
        RightShoulder = 0x800,
        LeftThumbstick = 0x1000,
        RightThumbstick = 0x2000,
        Paddle1 = 0x4000,
        Paddle2 = 0x8000,
        Paddle3 = 0x10000,
        Paddle4 = 0x20000,
    }
}
