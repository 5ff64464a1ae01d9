/// <summary>
/// Reflection data kinds numbered 0 to 3 in declaration order.
/// </summary>
internal enum ReflectionDataKind : int {
	ConstantBuffer = 0,
	TextureBuffer = 1,
	InterfacePointers = 2,
	ResourceBindInformation = 3,
}
