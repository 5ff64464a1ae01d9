/// <summary>
/// Shader buffer kinds with implicit values from zero to three.
/// </summary>
internal enum ShaderBufferType
{
    ConstantBuffer,
    TextureBuffer,
    InterfacePointers,
    ResourceBindInformation,
}
