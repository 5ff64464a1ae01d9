/*
 * Motion bit flags; Acceleration (768) equals Position (256) plus Velocity (512), so flag checks
 * overlap.
 */
using System;

[Flags]
internal enum MotionComponents : int {
    None = 0,
    Acceleration = 768,
    Force = 1024,
    Position = 256,
    Velocity = 512,
}
