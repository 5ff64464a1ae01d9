// Stand-in for the DirectX wrapper's object type flags (Libraries.SharpDX.DirectInput.DeviceObjectTypeFlags).
namespace Rewired.Libraries.SharpDX.DirectInput {
    [System.Flags]
    public enum DeviceObjectTypeFlags {
        RelativeAxis = 1,
        AbsoluteAxis = 2,
        Axis = 3,
        PushButton = 4,
        ToggleButton = 8,
        Button = 12,
        PointOfViewController = 16,
    }
}
