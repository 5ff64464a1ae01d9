/*
 * Shader resource bit flags, including a two-bit field for texture components.
 */
using System;

[Flags]
internal enum ShaderResourceFlags {
    Userpacked          = 0x00000001,
    ComparisonSampler   = 0x00000002,
    TextureComponent0   = 0x00000004,
    TextureComponent1   = 0x00000008,
    /// <summary>
    /// 0x0C combines TextureComponent0 and TextureComponent1, so it masks both component bits
    /// together.
    /// </summary>
    TextureComponents   = 0x0000000c,
    Unused              = 0x00000010,
    None                = 0x00000000
}
