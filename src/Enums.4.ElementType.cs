using System;


/// <summary>
/// Stored as a byte so it fits compact element records.
/// </summary>
internal enum ElementType : byte
{
    Button = 0,
    Axis = 1,
    Hat = 2,
    Ball = 3
}
