// Stand-in for the framework core's configuration values (Rewired.Data.ConfigVars): a data holder the host fills.
namespace Rewired.Data {
    public class ConfigVars {
        public bool useXInput;
        public int joystickRefreshRate = 60;
        public Rewired.Platforms.WindowsStandalonePrimaryInputSource windowsStandalonePrimaryInputSource;

        public int GetPlatformVar_joystickRefreshRate() { return joystickRefreshRate; }
    }
}
