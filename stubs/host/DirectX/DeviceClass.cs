// Stand-in for the DirectX wrapper's device class filter (Libraries.SharpDX.DirectInput.DeviceClass).
namespace Rewired.Libraries.SharpDX.DirectInput {
    public enum DeviceClass {
        All = 0,
        Device = 1,
        Pointer = 2,
        Keyboard = 3,
        GameControl = 4,
    }
}
