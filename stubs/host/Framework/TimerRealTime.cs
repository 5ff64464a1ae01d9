// Stand-in for the framework core's real-time timer (Utils.Classes.Utility.TimerRealTime): runs for a
// period of seconds on the host's clock (ReInput.realTime).
namespace Rewired.Utils.Classes.Utility {
    public class TimerRealTime {
        readonly float period;
        float startTime;
        public bool running;

        public TimerRealTime(float seconds) { period = seconds; }

        public void Start() {
            startTime = ReInput.realTime;
            running = true;
        }

        // true once, when the period has passed; the timer then stops
        public bool Update() {
            if (!running) return false;
            if (ReInput.realTime - startTime < period) return false;
            running = false;
            return true;
        }
    }
}
