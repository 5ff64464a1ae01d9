/*
 * Sampler bit flags, where TextureComponents is 12, the union of the component bits 4 and 8.
 */
using System;

[Flags]
internal enum SamplerFlags
{
	Userpacked = 1,
	ComparisonSampler = 2,
	TextureComponent0 = 4,
	TextureComponent1 = 8,
	TextureComponents = 12,
	Unused = 16,
	None = 0
}
