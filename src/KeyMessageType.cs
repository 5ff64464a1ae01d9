/// <summary>
/// Key message kinds: key down and up, character variants, their system forms, and Unicode
/// characters.
/// </summary>
internal enum KeyMessageType
{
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
