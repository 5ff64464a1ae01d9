using System;


/// <summary>
/// Combined is Plain | Shifted, so testing for it needs both bits set.
/// </summary>
[Flags]
internal enum ModifierFlags : int
{
    None = 0,
    Combined = 768,
    Wide = 1024,
    Plain = 256,
    Shifted = 512,
}
