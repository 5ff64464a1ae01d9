// Stand-in for the framework core's configuration (Rewired.Data.ConfigVars): the read fields only.
namespace Rewired.Data {
    public class ConfigVars {
        public Rewired.Config.UpdateLoopSetting updateLoop = Rewired.Config.UpdateLoopSetting.Update;
        public bool useXInput;
    }
}
