using System;


[Flags]
internal enum ModifierFlags : int
{
    Shift = 1,
    Control = 2,
    Alt = 4,
    Super = 8,
    Menu = 16,
}
