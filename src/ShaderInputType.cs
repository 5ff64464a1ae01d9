/// <summary>
/// Shader input binding kinds numbered 0 to 11 with no gaps; ConstantBuffer is zero and so the
/// default.
/// </summary>
internal enum ShaderInputType : int
{
	ConstantBuffer = 0,

	TextureBuffer = 1,

	Texture = 2,

	Sampler = 3,
	UnorderedAccessViewRWTyped = 4,

	Structured = 5,

	UnorderedAccessViewRWStructured = 6,

	ByteAddress = 7,
	UnorderedAccessViewRWByteAddress = 8,

	UnorderedAccessViewAppendStructured = 9,

	UnorderedAccessViewConsumeStructured = 10,

	UnorderedAccessViewRWStructuredWithCounter = 11
}
