// Stand-in for the framework core's static entry point (ReInput): the settings, clock and events the
// plug-in reads. The host (example, tests) sets the fields and raises the events. Time follows the device
// file's frame clock (60 frames a second).
namespace Rewired {
    public static class ReInput {
        public static Rewired.Platforms.EditorPlatform editorPlatform;
        public static Rewired.Data.ConfigVars configVars = new Rewired.Data.ConfigVars();
        public static Rewired.Data.ConfigVars configuration = configVars;
        public static Rewired.Platforms.Platform currentPlatform = Rewired.Platforms.Platform.Windows;
        // the update loop the host is running now
        public static UpdateLoopType currentUpdateLoop = UpdateLoopType.Update;
        public static bool isEditor { get { return editorPlatform != Rewired.Platforms.EditorPlatform.None; } }
        public static bool isAllowedEditorWindowFocused = true;

        // whether the host lets controllers of a type give input (the host's focus/pause rules)
        public static bool inputAllowed = true;

        public static bool IsInputAllowed(ControllerType controllerType) { return inputAllowed; }

        public static uint absFrame { get { return (uint)StandIn.DeviceFile.Frame; } }
        public static float realTime { get { return StandIn.DeviceFile.Frame / 60f; } }

        public static event System.Action<UpdateLoopType> UpdateStartedEvent;
        public static event System.Action<UpdateLoopType> UpdateEndedEvent;
        public static event System.Action<bool> TimeScalePauseChangedEvent;
        public static event System.Action<bool> EditorPauseChangedEvent;
        public static event System.Action<bool> ApplicationFocusChangedEvent;
        public static event System.Action<bool> ApplicationPauseChangedEvent;
        public static event System.Action<bool> ApplicationIsFullScreenChangedEvent;

        // the host calls this at the start of each update loop
        public static void RaiseUpdateStarted(UpdateLoopType updateLoop) {
            currentUpdateLoop = updateLoop;
            if (UpdateStartedEvent != null) UpdateStartedEvent(updateLoop);
        }

        // the host calls this at the end of each update loop
        public static void RaiseUpdateEnded(UpdateLoopType updateLoop) {
            if (UpdateEndedEvent != null) UpdateEndedEvent(updateLoop);
        }

        public static void RaiseApplicationFocusChanged(bool isInForeground) {
            if (ApplicationFocusChangedEvent != null) ApplicationFocusChangedEvent(isInForeground);
        }

        public static void RaiseApplicationPauseChanged(bool isPaused) {
            if (ApplicationPauseChangedEvent != null) ApplicationPauseChangedEvent(isPaused);
        }

        public static void RaiseApplicationIsFullScreenChanged(bool isFullScreen) {
            if (ApplicationIsFullScreenChangedEvent != null) ApplicationIsFullScreenChangedEvent(isFullScreen);
        }
    }
}
