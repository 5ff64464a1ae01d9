/*
 * Tracks the input report state of DirectInput joysticks and turns successive snapshots of a
 * device's report into per-field changes. An InputReportSource holds a live report state supplied
 * by its owner. Each ComputeDelta call subtracts the last remembered snapshot from that state,
 * flags buttons that toggled, and records whether anything changed and when. The remembered
 * snapshot only moves forward when a change is seen. ButtonSampleLoop copies its state, source and
 * axis settings from another loop and rescales raw axis readings, while DeviceState starts with an
 * empty list of buffered events.
 */
using System.Collections.Generic;
using Rewired.Utils;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IHidInputHost {

    private partial class ButtonSampleLoop {

        /// <summary>
        /// Copies state and source into this loop's own objects through their CopyFrom methods,
        /// then copies the axis range, zero point and timeout by value, so the two loops end with
        /// matching settings without sharing those objects.
        /// </summary>
        public void CopyFrom(ButtonSampleLoop other) {
            state.CopyFrom(other.state);
            source.CopyFrom(other.source);
            axisMin = other.axisMin;
            axisMax = other.axisMax;
            axisZero = other.axisZero;
            eventTimeout = other.eventTimeout;
        }

        /// <summary>
        /// Hands the raw reading, this loop's axisMin..axisMax bounds and the fixed target bounds
        /// -65535..65535 to MathTools.ValueInNewRange, so the result is expressed on that signed
        /// scale.
        /// </summary>
        private int MapToFullRange(int value) {
            return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }
    }

    /// <summary>
    /// Compares a device report against the last snapshot at which a change was seen, and exposes
    /// the per-field differences along with a changed flag and the time of the last change.
    /// </summary>
    private class InputReportSource {

        private float frameTime;
        /// <summary>
        /// The constructor stores the caller's object here, not a copy, so values the owner writes
        /// into it are what the next ComputeDelta compares.
        /// </summary>
        private DeviceReportState currentState;
        private DeviceReportState previousState;
        /// <summary>
        /// Holds current minus previous for every numeric field after ComputeDelta; for buttons,
        /// true means the pressed state differs from the snapshot.
        /// </summary>
        private DeviceReportState deltaState;
        private bool hasChanged;
        /// <summary>
        /// Keeps the time passed to the last ComputeDelta that found a change, and stays 0 until
        /// the first change.
        /// </summary>
        private float lastChangeTime;

        public DeviceReportState CurrentState { get { return currentState; } }
        public DeviceReportState DeltaState { get { return deltaState; } }
        public bool HasChanged { get { return hasChanged; } }
        public float LastChangeTime { get { return lastChangeTime; } }

        public InputReportSource(DeviceReportState sourceState) {
            currentState = sourceState;
            previousState = new DeviceReportState();
            deltaState = new DeviceReportState();
        }

        /// <summary>
        /// Fills deltaState field by field, then asks HasAnyDelta whether anything moved. Callers
        /// read DeltaState, HasChanged and LastChangeTime only after this call.
        /// </summary>
        public void ComputeDelta(float time) {
            frameTime = time;

            deltaState.axisX = currentState.axisX - previousState.axisX;
            deltaState.axisY = currentState.axisY - previousState.axisY;
            deltaState.axisZ = currentState.axisZ - previousState.axisZ;
            deltaState.rotationX = currentState.rotationX - previousState.rotationX;
            deltaState.rotationY = currentState.rotationY - previousState.rotationY;
            deltaState.rotationZ = currentState.rotationZ - previousState.rotationZ;
            // Every loop takes its length from currentState, so the matching arrays in
            // previousState and deltaState must be at least as long or indexing throws.
            for(int i = 0; i < currentState.sliders.Length; i++) {
                deltaState.sliders[i] = currentState.sliders[i] - previousState.sliders[i];
            }
            for(int i = 0; i < currentState.povs.Length; i++) {
                deltaState.povs[i] = currentState.povs[i] - previousState.povs[i];
            }
            for(int i = 0; i < currentState.buttons.Length; i++) {
                // Buttons are compared rather than subtracted: true marks a press or a release
                // since the snapshot.
                deltaState.buttons[i] = currentState.buttons[i] != previousState.buttons[i];
            }

            deltaState.velocityX = currentState.velocityX - previousState.velocityX;
            deltaState.velocityY = currentState.velocityY - previousState.velocityY;
            deltaState.velocityZ = currentState.velocityZ - previousState.velocityZ;
            deltaState.angularVelocityX = currentState.angularVelocityX - previousState.angularVelocityX;
            deltaState.angularVelocityY = currentState.angularVelocityY - previousState.angularVelocityY;
            deltaState.angularVelocityZ = currentState.angularVelocityZ - previousState.angularVelocityZ;
            for(int i = 0; i < currentState.velocitySliders.Length; i++) {
                deltaState.velocitySliders[i] = currentState.velocitySliders[i] - previousState.velocitySliders[i];
            }

            deltaState.accelerationX = currentState.accelerationX - previousState.accelerationX;
            deltaState.accelerationY = currentState.accelerationY - previousState.accelerationY;
            deltaState.accelerationZ = currentState.accelerationZ - previousState.accelerationZ;
            deltaState.angularAccelerationX = currentState.angularAccelerationX - previousState.angularAccelerationX;
            deltaState.angularAccelerationY = currentState.angularAccelerationY - previousState.angularAccelerationY;
            deltaState.angularAccelerationZ = currentState.angularAccelerationZ - previousState.angularAccelerationZ;
            for(int i = 0; i < currentState.accelerationSliders.Length; i++) {
                deltaState.accelerationSliders[i] = currentState.accelerationSliders[i] - previousState.accelerationSliders[i];
            }

            deltaState.forceX = currentState.forceX - previousState.forceX;
            deltaState.forceY = currentState.forceY - previousState.forceY;
            deltaState.forceZ = currentState.forceZ - previousState.forceZ;
            deltaState.torqueX = currentState.torqueX - previousState.torqueX;
            deltaState.torqueY = currentState.torqueY - previousState.torqueY;
            deltaState.torqueZ = currentState.torqueZ - previousState.torqueZ;
            for(int i = 0; i < currentState.forceSliders.Length; i++) {
                deltaState.forceSliders[i] = currentState.forceSliders[i] - previousState.forceSliders[i];
            }

            // Example: if axisX goes from 100 in the snapshot to 300, its delta is 200, so
            // hasChanged is true and the snapshot becomes 300. If the next call still reads 300,
            // every delta is 0 and hasChanged is false.
            hasChanged = HasAnyDelta();
            if(!hasChanged) return;
            lastChangeTime = time;
            // The snapshot is copied only on change. When nothing differs, it already matches
            // currentState in every compared field, so skipping the copy leaves the next deltas
            // correct.
            previousState.CopyFrom(currentState);
        }

        /// <summary>
        /// Copies the frame time, snapshot and deltas from the other source. It leaves
        /// currentState, hasChanged and lastChangeTime as they were, so this source keeps its own
        /// live state.
        /// </summary>
        public void CopyFrom(InputReportSource other) {
            frameTime = other.frameTime;
            previousState.CopyFrom(other.previousState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Reads deltaState, so it must run after the deltas are filled. It returns at the first
        /// nonzero field or toggled button, and it returns false only when every field is zero.
        /// </summary>
        private bool HasAnyDelta() {
            if(deltaState.axisX != 0) return true;
            if(deltaState.axisY != 0) return true;
            if(deltaState.axisZ != 0) return true;
            if(deltaState.rotationX != 0) return true;
            if(deltaState.rotationY != 0) return true;
            if(deltaState.rotationZ != 0) return true;
            for(int i = 0; i < currentState.sliders.Length; i++) {
                if(deltaState.sliders[i] != 0) return true;
            }
            for(int i = 0; i < currentState.povs.Length; i++) {
                if(deltaState.povs[i] != 0) return true;
            }
            for(int i = 0; i < currentState.buttons.Length; i++) {
                if(deltaState.buttons[i]) return true;
            }

            if(deltaState.velocityX != 0) return true;
            if(deltaState.velocityY != 0) return true;
            if(deltaState.velocityZ != 0) return true;
            if(deltaState.angularVelocityX != 0) return true;
            if(deltaState.angularVelocityY != 0) return true;
            if(deltaState.angularVelocityZ != 0) return true;
            for(int i = 0; i < currentState.velocitySliders.Length; i++) {
                if(deltaState.velocitySliders[i] != 0) return true;
            }

            if(deltaState.accelerationX != 0) return true;
            if(deltaState.accelerationY != 0) return true;
            if(deltaState.accelerationZ != 0) return true;
            if(deltaState.angularAccelerationX != 0) return true;
            if(deltaState.angularAccelerationY != 0) return true;
            if(deltaState.angularAccelerationZ != 0) return true;
            for(int i = 0; i < currentState.accelerationSliders.Length; i++) {
                if(deltaState.accelerationSliders[i] != 0) return true;
            }

            if(deltaState.forceX != 0) return true;
            if(deltaState.forceY != 0) return true;
            if(deltaState.forceZ != 0) return true;
            if(deltaState.torqueX != 0) return true;
            if(deltaState.torqueY != 0) return true;
            if(deltaState.torqueZ != 0) return true;
            for(int i = 0; i < currentState.forceSliders.Length; i++) {
                if(deltaState.forceSliders[i] != 0) return true;
            }

            return false;
        }
    }

    private partial class DeviceState {

        private List<BufferedEvent> pendingEvents;

        /// <summary>
        /// The list is created empty here, so pendingEvents is never null after construction.
        /// </summary>
        public DeviceState() {
            pendingEvents = new List<BufferedEvent>();
        }
    }
}
