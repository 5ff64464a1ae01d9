/// <summary>
/// An enum rather than an event-args class, giving released, pressed or held states.
/// </summary>
internal enum DeviceChangeEventArgs
{
    Released = 0,
    Pressed = 1,
    Held = 2
}
