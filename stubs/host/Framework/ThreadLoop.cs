// Stand-in for the framework core's looping worker thread: the update event its loop raises. Run() is one
// turn of the loop, called by the host frame clock (see UpdateLoop).
namespace Rewired.Utils.Classes.Utility {
    public sealed class ThreadLoop {
        public event System.Action ThreadUpdateEvent;

        public void Run() {
            System.Action handler = ThreadUpdateEvent;
            if (handler != null) handler();
        }
    }
}
