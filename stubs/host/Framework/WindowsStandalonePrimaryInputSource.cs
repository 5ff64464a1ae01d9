// Stand-in for the framework core's enum of the primary input source on Windows.
namespace Rewired.Platforms {
    public enum WindowsStandalonePrimaryInputSource {
        Unity = 0,
        DirectInput = 1,
        XInput = 2,
        Raw = 3,
    }
}
