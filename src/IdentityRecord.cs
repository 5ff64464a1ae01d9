/*
 * Holds an identifier and a display name with 1-byte packing, so there is no padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct IdentityRecord
{
    public UniqueId Identifier;

    public DisplayNameInfo DisplayName;
}
