// Stand-in for the framework core's worker thread helper: raises ThreadUpdateEvent fixedTimeStepFPS times a
// second until disposed. The input it serves only changes from one frame of the device file to the next, so
// the ticks run on the host's frame clock: when a frame starts, fixedTimeStepFPS / 60 ticks (at least one),
// in order, which keeps every run the same. No actions are queued to it by the built code, so
// WaitForActionQueueToFinish has nothing to wait for.
using System;

namespace Rewired.Utils.Classes.Utility {
    public class ThreadHelper : IDisposable {
        bool started;
        bool stop;

        public int fixedTimeStepFPS;
        public bool isRunning { get { return started && !stop; } }
        public event Action ThreadUpdateEvent;

        ThreadHelper(int fps) { fixedTimeStepFPS = fps; }

        public static ThreadHelper CreateFixedTimeStep(int fps, bool unused1, int unused2) {
            return new ThreadHelper(fps);
        }

        public void Start(bool isBackground) {
            started = true;
            StandIn.DeviceFile.FrameStarted += OnFrame;
        }

        void OnFrame(int frame) {
            if (stop) return;
            int ticks = Math.Max(1, fixedTimeStepFPS / 60);
            for (int i = 0; i < ticks; i++) {
                Action handler = ThreadUpdateEvent;
                if (handler != null) handler();
            }
        }

        public void WaitForActionQueueToFinish() { }

        public void Dispose() {
            stop = true;
            StandIn.DeviceFile.FrameStarted -= OnFrame;
        }
    }
}
