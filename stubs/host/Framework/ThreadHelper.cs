// Stand-in for the framework core's worker thread helper: a background thread that raises ThreadUpdateEvent
// at a fixed rate (fixedTimeStepFPS ticks per second) until disposed. No actions are queued to it by the
// built code, so WaitForActionQueueToFinish only waits for a running tick to end.
using System;
using System.Threading;

namespace Rewired.Utils.Classes.Utility {
    public class ThreadHelper : IDisposable {
        readonly object tickLock = new object();
        Thread thread;
        volatile bool stop;

        public int fixedTimeStepFPS;
        public bool isRunning { get { return thread != null && !stop; } }
        public event Action ThreadUpdateEvent;

        ThreadHelper(int fps) { fixedTimeStepFPS = fps; }

        public static ThreadHelper CreateFixedTimeStep(int fps, bool unused1, int unused2) {
            return new ThreadHelper(fps);
        }

        public void Start(bool isBackground) {
            thread = new Thread(Run);
            thread.IsBackground = isBackground;
            thread.Start();
        }

        void Run() {
            while (!stop) {
                lock (tickLock) {
                    Action handler = ThreadUpdateEvent;
                    if (handler != null) handler();
                }
                Thread.Sleep(1000 / Math.Max(1, fixedTimeStepFPS));
            }
        }

        public void WaitForActionQueueToFinish() {
            lock (tickLock) { }
        }

        public void Dispose() {
            stop = true;
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }
    }
}
