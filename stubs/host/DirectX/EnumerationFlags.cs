// Stand-in for the DirectX wrapper's enumeration flags (Libraries.SharpDX.DirectInput.EnumerationFlags).
namespace Rewired.Libraries.SharpDX.DirectInput {
    [System.Flags]
    public enum EnumerationFlags {
        AllDevices = 0,
        AttachedOnly = 1,
    }
}
