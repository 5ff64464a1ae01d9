/// <summary>
/// Key event kinds numbered 0 to 8, with the system variants following the four plain ones.
/// </summary>
internal enum AcceleratorKeyEventType {
    KeyDown = 0,
    KeyUp = 1,
    Character = 2,
    DeadCharacter = 3,
    SystemKeyDown = 4,
    SystemKeyUp = 5,
    SystemCharacter = 6,
    SystemDeadCharacter = 7,
    UnicodeCharacter = 8,
}
