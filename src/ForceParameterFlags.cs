/*
 * Acceleration (768) is Position (256) OR Velocity (512), so testing either bit also matches
 * Acceleration.
 */
using System;

[Flags]
internal enum ForceParameterFlags
{
    None = 0,
    Acceleration = 768,
    Force = 1024,
    Position = 256,
    Velocity = 512,
}
