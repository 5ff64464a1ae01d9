/*
 * Flags marking whether a constant buffer is user-packed, with zero meaning none.
 */
using System;

[Flags]
internal enum ParameterFlags
{
    ConstantBufferUserpacked = 1,
    None = 0,
}
