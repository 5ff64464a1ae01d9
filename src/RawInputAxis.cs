/// <summary>
/// The axis slots of a generic HID joystick: the Generic Desktop axes X to Rz, two sliders, the
/// velocity axes, and Other (read by index) for any axis without a slot.
/// </summary>
internal enum RawInputAxis
{
    X = 0,
    Y = 1,
    Z = 2,
    RotationX = 3,
    RotationY = 4,
    RotationZ = 5,
    Slider0 = 6,
    Slider1 = 7,
    VelocityX = 8,
    VelocityY = 9,
    VelocityZ = 10,
    Other = 11,
}
