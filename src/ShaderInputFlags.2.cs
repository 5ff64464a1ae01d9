/*
 * Shader input bits; TextureComponents 12 combines TextureComponent0 4 and TextureComponent1 8.
 */
using System;

[Flags()]
internal enum ShaderInputFlags : int {
	Userpacked = 1,
	ComparisonSampler = 2,
	TextureComponent0 = 4,
	TextureComponent1 = 8,
	TextureComponents = 12,
	Unused = 16,
	None = 0,
}
