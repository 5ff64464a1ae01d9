// Stand-in for the framework core's update loop: its update rate and its input and output threads. Here the
// threads are not threads: each runs its ThreadUpdateEvent once at every frame of the host frame clock.
namespace Rewired {
    public static class UpdateLoop {
        public static int UpdateRate = 60;

        public static readonly Rewired.Utils.Classes.Utility.ThreadLoop InputThread = new Rewired.Utils.Classes.Utility.ThreadLoop();
        public static readonly Rewired.Utils.Classes.Utility.ThreadLoop OutputThread = new Rewired.Utils.Classes.Utility.ThreadLoop();

        static UpdateLoop() {
            StandIn.DeviceFile.FrameStarted += frame => { InputThread.Run(); OutputThread.Run(); };
        }
    }
}
