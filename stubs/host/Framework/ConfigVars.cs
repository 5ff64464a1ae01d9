// Stand-in for the framework core's configuration values (Data.ConfigVars): a data holder the host fills.
namespace Rewired.Data {
    public class ConfigVars {
        public Rewired.Config.UpdateLoopSetting updateLoop = Rewired.Config.UpdateLoopSetting.Update;
        public bool useXInput;
        public int joystickRefreshRate = 60;
        public Rewired.Platforms.WindowsStandalonePrimaryInputSource windowsStandalonePrimaryInputSource;
        // unknown controllers: treat their hats as four-way
        public bool force4WayHatsOnUnknownControllers;

        public int GetPlatformVar_joystickRefreshRate() { return joystickRefreshRate; }
    }
}
