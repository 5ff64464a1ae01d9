// Stand-in for the framework core's static entry point ReInput: the settings and events the plug-in reads.
// The host (example, tests) sets the fields and raises the update event.
namespace Rewired {
    public static class ReInput {
        public static Rewired.Platforms.EditorPlatform editorPlatform;
        public static Rewired.Data.ConfigVars configVars = new Rewired.Data.ConfigVars();
        public static Rewired.Data.ConfigVars configuration = configVars;

        public static event System.Action<UpdateLoopType> UpdateStartedEvent;

        // the host calls this at the start of each update loop
        public static void RaiseUpdateStarted(UpdateLoopType updateLoop) {
            if (UpdateStartedEvent != null) UpdateStartedEvent(updateLoop);
        }
    }
}
