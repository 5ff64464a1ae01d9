/*
 * Packed 48-byte record: a NativeBufferHeader followed by a RawValueUnion payload.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 48)]
internal struct NativeContext
{
  public NativeBufferHeader Descriptor;
  public RawValueUnion Details;
}
