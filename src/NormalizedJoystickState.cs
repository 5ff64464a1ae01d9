/*
 * Turns raw joystick snapshots into a normalized output state. A ControllerStateBuffer holds the
 * live source snapshot and a delta snapshot, and NormalizedJoystickState reads from it on each
 * UpdateAtTime call. When the buffer reports a change, the axis fields of the delta snapshot are
 * rescaled from the device's axisMin..axisMax range into -65535..65535 and written to a separate
 * output snapshot. Buttons are taken unscaled from the source snapshot. If no change arrives, the
 * output is cleared once eventTimeout has passed after the buffer's reported time.
 */
using Rewired;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputSource2 {
    private partial class NormalizedJoystickState {

        /// <summary>
        /// Returns null instead of throwing when either argument is missing, so callers must
        /// null-check the result.
        /// </summary>
        public static JoystickInputManager.NormalizedJoystickState Create(JoystickInputManager.NormalizedJoystickState source, ControllerSnapshot snapshotState) {
            if (source == null || snapshotState == null) {
                return null;
            }
            return new JoystickInputManager.NormalizedJoystickState(source, snapshotState);
        }

        /// <summary>
        /// The caller's snapshot becomes the buffer's live source by reference, while the output
        /// state starts as a fresh, separate snapshot.
        /// </summary>
        public NormalizedJoystickState(ControllerSnapshot state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            stateBuffer = new JoystickInputManager.ControllerStateBuffer(state);
            this.state = new ControllerSnapshot();
        }

        /// <summary>
        /// Chains to the public constructor with the source's range settings so the buffer and
        /// output state exist before CopyFrom writes into them.
        /// </summary>
        private NormalizedJoystickState(JoystickInputManager.NormalizedJoystickState source, ControllerSnapshot state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
            CopyFrom(source);
        }

        private NormalizedJoystickState(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            eventTimeout = axisTimeout;
        }

        /// <summary>
        /// ComputeDelta must run first, because IsReady, SnapshotState and TimeWindow are read from
        /// the buffer right after it.
        /// </summary>
        public void UpdateAtTime(double time) {
            stateBuffer.ComputeDelta(time);
            if (!stateBuffer.IsReady) {
                // With no change, the last output is kept until time reaches the reported time
                // plus eventTimeout. For example, a reported time of 10.0 and a timeout of 0.5
                // keep it until time 10.5, when it is reset.
                if (time >= stateBuffer.TimeWindow + eventTimeout) {
                    state.Reset();
                }
                return;
            }
            ControllerSnapshot snapshot = stateBuffer.SnapshotState;
            ControllerSnapshot source = stateBuffer.SourceState;
            // Each loop is bounded by the output array's length and indexes the snapshot arrays
            // with the same index, so both snapshots need arrays at least that long.
            for (int i = 0; i < state.PointOfView.Length; i++) state.PointOfView[i] = MapAxisValue(snapshot.PointOfView[i]);
            // Buttons come from the source snapshot rather than the delta snapshot and skip
            // MapAxisValue.
            for (int i = 0; i < state.Buttons.Length; i++) state.Buttons[i] = source.Buttons[i];
            state.RotationX = MapAxisValue(snapshot.RotationX);
            state.RotationY = MapAxisValue(snapshot.RotationY);
            state.RotationZ = MapAxisValue(snapshot.RotationZ);
            for (int i = 0; i < state.Sliders.Length; i++) state.Sliders[i] = MapAxisValue(snapshot.Sliders[i]);
            for (int i = 0; i < state.AccelerationSliders.Length; i++) state.AccelerationSliders[i] = MapAxisValue(
              snapshot.AccelerationSliders[i]);
            state.ForceX = MapAxisValue(snapshot.ForceX);
            state.ForceY = MapAxisValue(snapshot.ForceY);
            state.ForceZ = MapAxisValue(snapshot.ForceZ);
            state.TorqueX = MapAxisValue(snapshot.TorqueX);
            state.X = MapAxisValue(snapshot.X);
            state.AngularVelocityY = MapAxisValue(snapshot.AngularVelocityY);
            for (int i = 0; i < state.VelocitySliders.Length; i++) state.VelocitySliders[i] = MapAxisValue(snapshot.VelocitySliders[i]);
            state.AccelerationX = MapAxisValue(snapshot.AccelerationX);
            state.AccelerationY = MapAxisValue(snapshot.AccelerationY);
            state.AccelerationZ = MapAxisValue(snapshot.AccelerationZ);
            state.AngularAccelerationX = MapAxisValue(snapshot.AngularAccelerationX);
            state.VelocityY = MapAxisValue(snapshot.VelocityY);
            state.VelocityZ = MapAxisValue(snapshot.VelocityZ);
            state.AngularVelocityX = MapAxisValue(snapshot.AngularVelocityX);
            for (int i = 0; i < state.ForceSliders.Length; i++) state.ForceSliders[i] = MapAxisValue(snapshot.ForceSliders[i]);
            state.AngularAccelerationY = MapAxisValue(snapshot.AngularAccelerationY);
            state.AngularAccelerationZ = MapAxisValue(snapshot.AngularAccelerationZ);
            state.VelocityX = MapAxisValue(snapshot.VelocityX);
            state.TorqueY = MapAxisValue(snapshot.TorqueY);
            state.TorqueZ = MapAxisValue(snapshot.TorqueZ);
            state.Y = MapAxisValue(snapshot.Y);
            state.Z = MapAxisValue(snapshot.Z);
            state.AngularVelocityZ = MapAxisValue(snapshot.AngularVelocityZ);
        }

        /// <summary>
        /// Both objects must already own a state and a stateBuffer. The output is copied, and the
        /// other buffer's contents are applied to this one's buffer.
        /// </summary>
        public void CopyFrom(JoystickInputManager.NormalizedJoystickState other) {
            state.CopyFrom(other.state);
            stateBuffer.ApplyDelta(other.stateBuffer);
            axisMin = other.axisMin;
            axisMax = other.axisMax;
            axisZero = other.axisZero;
            eventTimeout = other.eventTimeout;
        }

        /// <summary>
        /// Passes the device's axisMin and axisMax as the input range and -65535..65535 as the
        /// output range. axisZero is not part of this mapping.
        /// </summary>
        private int MapAxisValue(int value) {
            return Rewired.Utils.MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }
    }

    private partial class ControllerStateBuffer {
        private double SampleTime;
        private ControllerSnapshot CurrentState;
        private ControllerSnapshot PreviousState;
        private ControllerSnapshot DeltaState;
        /// <summary>
        /// HasChanged backs IsReady and decides whether UpdateAtTime normalizes new values or
        /// checks the timeout.
        /// </summary>
        private bool HasChanged;
        /// <summary>
        /// ReportedTime backs TimeWindow, the base time that eventTimeout is added to.
        /// </summary>
        private double ReportedTime;

        public ControllerSnapshot SourceState {
            get {
                return CurrentState;
            }
        }

        public ControllerSnapshot SnapshotState {
            get {
                return DeltaState;
            }
        }

        public bool IsReady {
            get {
                return HasChanged;
            }
        }

        public double TimeWindow {
            get {
                return ReportedTime;
            }
        }

        public ControllerStateBuffer(ControllerSnapshot sourceState) {
            // Stores the reference and does not copy it, so changes made to the caller's snapshot
            // show up in SourceState.
            CurrentState = sourceState;
            PreviousState = new ControllerSnapshot();
            DeltaState = new ControllerSnapshot();
        }
    }
}
