// Stand-in for the framework core's static entry point ReInput: the settings, clock and events the plug-in
// reads. The host (example, tests) sets the fields and raises the events.
namespace Rewired {
    public static class ReInput {
        public static Rewired.Data.ConfigVars configVars = new Rewired.Data.ConfigVars();

        // whether the host lets controllers of a type give input (the host's focus/pause rules)
        public static bool inputAllowed = true;

        public static bool IsInputAllowed(ControllerType controllerType) { return inputAllowed; }

        // seconds since start: the host frame clock at 60 frames a second
        public static double realTime { get { return StandIn.DeviceFile.Frame / 60.0; } }

        public static event System.Action<bool> ApplicationFocusChangedEvent;
        public static event System.Action<bool> ApplicationPauseChangedEvent;

        public static void RaiseApplicationFocusChanged(bool isInForeground) {
            if (ApplicationFocusChangedEvent != null) ApplicationFocusChangedEvent(isInForeground);
        }

        public static void RaiseApplicationPauseChanged(bool isPaused) {
            if (ApplicationPauseChangedEvent != null) ApplicationPauseChangedEvent(isPaused);
        }
    }
}
