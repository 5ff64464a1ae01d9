// Stand-in for the framework core's static entry (Rewired.ReInput): the read members and the events the
// plug-in listens to. The frame and time follow the device file's frame clock (60 frames a second).
namespace Rewired {
    public static class ReInput {
        public static Rewired.Data.ConfigVars configVars = new Rewired.Data.ConfigVars();
        public static bool isEditor;
        public static bool isAllowedEditorWindowFocused = true;
        public static uint absFrame { get { return (uint)StandIn.DeviceFile.Frame; } }
        public static double realTime { get { return StandIn.DeviceFile.Frame / 60.0; } }
        public static bool IsInputAllowed(ControllerType controllerType) { return true; }

        public static event System.Action<UpdateLoopType> UpdateEndedEvent;
        public static event System.Action<bool> TimeScalePauseChangedEvent;
        public static event System.Action<bool> EditorPauseChangedEvent;
        public static event System.Action<bool> ApplicationFocusChangedEvent;
        public static event System.Action<bool> ApplicationIsFullScreenChangedEvent;

        // the host ends an update loop: the plug-in's sources drop that loop's one-frame values
        public static void EndUpdate(UpdateLoopType updateLoop) {
            if (UpdateEndedEvent != null) UpdateEndedEvent(updateLoop);
        }
    }
}
