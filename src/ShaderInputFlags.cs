/*
 * Shader input bits, where TextureComponents is 12, the two component bits (4 and 8) combined.
 */
using System;

[Flags]
internal enum ShaderInputFlags
{
    Userpacked = 1,
    ComparisonSampler = 2,
    TextureComponent0 = 4,
    TextureComponent1 = 8,
    TextureComponents = 12, // 0x0000000C
    Unused = 16, // 0x00000010
    None = 0
}
