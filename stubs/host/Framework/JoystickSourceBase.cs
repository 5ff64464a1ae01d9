// Stand-in for the framework core's base of a platform's joystick source: it holds what the core hands the
// source (configuration, hardware map lookup, controller id supplier, and the core's own rule for ids it
// supports itself) and answers that rule.
using System;

namespace Rewired {
    public abstract class JoystickSourceBase {
        protected readonly Rewired.Data.ConfigVars configVars;
        protected readonly Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
        protected readonly Func<int> getNextId;
        private readonly Func<PidVid, bool> isPidVidSupported;

        protected JoystickSourceBase(Rewired.Data.ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap, Func<int> getNextId, Func<PidVid, bool> isPidVidSupported) {
            this.configVars = configVars;
            this.getHardwareMap = getHardwareMap;
            this.getNextId = getNextId;
            this.isPidVidSupported = isPidVidSupported;
        }

        // ids the core already handles through a source of its own
        protected bool IsSupportedPidVid(PidVid pidVid) {
            return isPidVidSupported != null && isPidVidSupported(pidVid);
        }
    }
}
