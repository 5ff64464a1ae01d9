/*
 * Moves controller state from the ThreadUpdateEvent handler to the reading side through a queue
 * guarded by syncRoot. UpdateInputState reads the source on each tick and queues an event only
 * when the state differs from the last one written. ReadNewEvents drains the queue and replays
 * each event's button flags, with that event's timestamp, into buttonLoop. ResetState clears both
 * sides, and disposal unsubscribes the handler.
 */
using Rewired;

partial class DirectInputPlatformManager : PlatformInputManager, IDirectInputPlatform {
	partial class ControllerEventWriter : System.IDisposable {

	    void UpdateInputState() {
	        if (!isEnabled) return;

	        float now;
	        // A failed read or clock lookup skips the whole tick, so nothing is queued from a
	        // partly read state.
	        try {
	            Source.ReadState(axisEventStore);
	            now = ReInput.realTime;
	        } catch {
	            return;
	        }

	        lock (syncRoot) {
                if (pendingUpdate != null) {
                    pendingUpdate.Process2(now);
                }

                // buttonEventStore holds the last state written to the queue, so an unchanged read
                // adds no event.
                if (axisEventStore.Equals(buttonEventStore)) return;
                using (var newEvent = inputEventQueue.T_CreateEvent()) {
                    ControllerState.WriteEvent(axisEventStore, now, newEvent.Event);
                }
                buttonEventStore.CopyFrom(axisEventStore);
            }
        }

        void ReadNewEvents() {
            while (inputEventQueue.ProcessNewEvents()) {
                eventBuffer.ParseEvent(ref inputEventQueue.currentEvent);
                for (int i = 0; i < buttonCount; i++) {
                    buttonLoop.SetValue(i, eventBuffer.ButtonStates[i], inputEventQueue.currentEvent.GetTimestamp());
                }
            }
        }

        void ResetState() {
            eventBuffer.Reset();
            lock (syncRoot) {
                axisEventStore.Clear();
                buttonEventStore.Clear();
                inputEventQueue.Clear();
            }
            buttonLoop.Clear();
        }

        public void Dispose() {
            DisposeCore(true);
            System.GC.SuppressFinalize(this);
        }

        ~ControllerEventWriter() {
            DisposeCore(false);
        }

        protected virtual void DisposeCore(bool a) {
            if (isDisposed) return;
            // Only explicit disposal touches other objects; when the finalizer runs, it only
            // unsubscribes the handler and marks the instance disposed.
            if (a) {
                Resume();
                inputEventQueue.Dispose();
            }
            if (InputThreadManager.InputThreadReference != null) {
                InputThreadManager.InputThreadReference.ThreadUpdateEvent -= UpdateInputState;
            }
            isDisposed = true;
        }

        /// <summary>
        /// Scales a signed count by 1/65535 and clamps the result to [-1, 1]; 32767 gives about
        /// 0.5, -65535 gives -1, and 70000 clamps to 1.
        /// </summary>
        static float NormalizeAxis(int a) {
            if (a == 0) return 0.0f;
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(a) / 65535.0f * Rewired.Utils.MathTools.Sign(a), -1.0f, 1.0f);
        }
    }
}
