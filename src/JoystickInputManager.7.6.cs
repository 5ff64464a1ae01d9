/*
 * Detects frame-to-frame changes in joystick input. InputStateDelta compares the source state it
 * was given against its own stored baseline. It writes a per-field difference into a delta state
 * and flags whether anything moved. The baseline and the change time advance only when a
 * difference is found, so deltas are always measured from the last state that differed. AxisFilter
 * copies another filter and rescales raw axis readings. ChangeLog starts with an empty list of
 * records.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Rewired.Utils;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {
    private partial class AxisFilter {
        /// <summary>
        /// Snapshot and Delta are filled in place through their own CopyFrom rather than by
        /// swapping references, so both filters must already have them. The two filters never end
        /// up sharing those objects.
        /// </summary>
        public void CopyFrom(AxisFilter other) {
            this.Snapshot.CopyFrom(other.Snapshot);
            this.Delta.CopyFrom(other.Delta);
            this.RawMin = other.RawMin;
            this.RawMax = other.RawMax;
            this.Index = other.Index;
            this.Value = other.Value;
        }
        /// <summary>
        /// The target range is fixed at -65535 to 65535, symmetric around zero, whatever the device
        /// reports as RawMin and RawMax.
        /// </summary>
        private int RescaleAxis(int value) {
            return MathTools.ValueInNewRange(value, this.RawMin, this.RawMax, -65535, 65535);
        }
    }
    private class InputStateDelta {
        /// <summary>
        /// Holds the time passed to the latest ComputeDelta call, whether or not that call found a
        /// change.
        /// </summary>
        private float deltaTime;
        private ControllerState2 sourceState;
        /// <summary>
        /// Baseline the source is compared against. ComputeDelta overwrites it only when a
        /// difference is found.
        /// </summary>
        private ControllerState2 previousState;
        /// <summary>
        /// Holds the result of the last ComputeDelta: numeric fields hold source minus baseline,
        /// and button entries are true where the state flipped.
        /// </summary>
        private ControllerState2 deltaState;
        private bool hasChanges;
        /// <summary>
        /// Time of the most recent ComputeDelta call that found a change. Calls that find none
        /// leave it unchanged.
        /// </summary>
        private float changeTime;
        public ControllerState2 SourceState {
            get { return this.sourceState; }
        }
        public ControllerState2 DeltaState {
            get { return this.deltaState; }
        }
        public bool HasChanges {
            get { return this.hasChanges; }
        }
        public float ChangeTime {
            get { return this.changeTime; }
        }
        /// <summary>
        /// The baseline and delta start as freshly constructed states, so the first ComputeDelta
        /// measures the source against that initial state.
        /// </summary>
        public InputStateDelta(ControllerState2 sourceState) {
            this.sourceState = sourceState;
            this.previousState = new ControllerState2();
            this.deltaState = new ControllerState2();
        }
        /// <summary>
        /// Every loop is bounded by the source array's length but indexes the baseline and delta
        /// arrays too, so those must be at least as long as the source's. Example with AxisX:
        /// baseline 100 and source 150 give a delta of 50, set changeTime to time and make 150 the
        /// new baseline. A following call with the source still at 150 gives 0, clears hasChanges
        /// and keeps the earlier changeTime.
        /// </summary>
        public void ComputeDelta(float time) {
            this.deltaTime = time;
            for (int i = 0; i < this.sourceState.Sliders.Length; i++) {
                this.deltaState.Sliders[i] = this.sourceState.Sliders[i] - this.previousState.Sliders[i];
            }
            for (int i = 0; i < this.sourceState.Povs.Length; i++) {
                this.deltaState.Povs[i] = this.sourceState.Povs[i] - this.previousState.Povs[i];
            }
            for (int i = 0; i < this.sourceState.Buttons.Length; i++) {
                // A button delta records a flip in either direction, press or release, not whether
                // the button is currently down.
                this.deltaState.Buttons[i] = this.sourceState.Buttons[i] != this.previousState.Buttons[i];
            }
            for (int i = 0; i < this.sourceState.AccelerationSliders.Length; i++) {
                this.deltaState.AccelerationSliders[i] = this.sourceState.AccelerationSliders[i] - this.previousState.AccelerationSliders[i];
            }
            for (int i = 0; i < this.sourceState.ForceSliders.Length; i++) {
                this.deltaState.ForceSliders[i] = this.sourceState.ForceSliders[i] - this.previousState.ForceSliders[i];
            }
            for (int i = 0; i < this.sourceState.VelocitySliders.Length; i++) {
                this.deltaState.VelocitySliders[i] = this.sourceState.VelocitySliders[i] - this.previousState.VelocitySliders[i];
            }
            // The scalar fields are subtracted one by one. HasDifference checks each of these same
            // fields, so a field added here also needs a check there.
            this.deltaState.ForceRotationY = this.sourceState.ForceRotationY - this.previousState.ForceRotationY;
            this.deltaState.ForceRotationZ = this.sourceState.ForceRotationZ - this.previousState.ForceRotationZ;
            this.deltaState.AccelerationZ = this.sourceState.AccelerationZ - this.previousState.AccelerationZ;
            this.deltaState.AccelerationRotationX = this.sourceState.AccelerationRotationX - this.previousState.AccelerationRotationX;
            this.deltaState.AccelerationX = this.sourceState.AccelerationX - this.previousState.AccelerationX;
            this.deltaState.AccelerationY = this.sourceState.AccelerationY - this.previousState.AccelerationY;
            this.deltaState.ForceY = this.sourceState.ForceY - this.previousState.ForceY;
            this.deltaState.ForceRotationX = this.sourceState.ForceRotationX - this.previousState.ForceRotationX;
            this.deltaState.ForceZ = this.sourceState.ForceZ - this.previousState.ForceZ;
            this.deltaState.VelocityX = this.sourceState.VelocityX - this.previousState.VelocityX;
            this.deltaState.VelocityY = this.sourceState.VelocityY - this.previousState.VelocityY;
            this.deltaState.VelocityZ = this.sourceState.VelocityZ - this.previousState.VelocityZ;
            this.deltaState.VelocityRotationX = this.sourceState.VelocityRotationX - this.previousState.VelocityRotationX;
            this.deltaState.VelocityRotationY = this.sourceState.VelocityRotationY - this.previousState.VelocityRotationY;
            this.deltaState.VelocityRotationZ = this.sourceState.VelocityRotationZ - this.previousState.VelocityRotationZ;
            this.deltaState.ForceX = this.sourceState.ForceX - this.previousState.ForceX;
            this.deltaState.AxisY = this.sourceState.AxisY - this.previousState.AxisY;
            this.deltaState.AxisZ = this.sourceState.AxisZ - this.previousState.AxisZ;
            this.deltaState.AxisRotationX = this.sourceState.AxisRotationX - this.previousState.AxisRotationX;
            this.deltaState.AxisRotationY = this.sourceState.AxisRotationY - this.previousState.AxisRotationY;
            this.deltaState.AxisX = this.sourceState.AxisX - this.previousState.AxisX;
            this.deltaState.AxisRotationZ = this.sourceState.AxisRotationZ - this.previousState.AxisRotationZ;
            this.deltaState.AccelerationRotationY = this.sourceState.AccelerationRotationY - this.previousState.AccelerationRotationY;
            this.deltaState.AccelerationRotationZ = this.sourceState.AccelerationRotationZ - this.previousState.AccelerationRotationZ;
            // This is decided only after every delta is written, because HasDifference reads
            // deltaState.
            this.hasChanges = this.HasDifference();
            // With no difference, the baseline is left alone, so slow drift is not lost: it keeps
            // accumulating against the last changed state until it shows up as a nonzero delta.
            if (!this.hasChanges) {
                return;
            }
            this.changeTime = time;
            // Copying after the change time is set makes the next call's deltas relative to this
            // state.
            this.previousState.CopyFrom(this.sourceState);
        }
        /// <summary>
        /// Only the timing, the baseline and the delta are copied. hasChanges, changeTime and this
        /// object's source state keep their current values.
        /// </summary>
        public void CopyFrom(InputStateDelta other) {
            this.deltaTime = other.deltaTime;
            this.previousState.CopyFrom(other.previousState);
            this.deltaState.CopyFrom(other.deltaState);
        }
        /// <summary>
        /// Returns true at the first nonzero numeric delta or flipped button. It returns false only
        /// when every checked field is zero and no button flipped. Arrays are bounded by the source
        /// lengths, as in ComputeDelta.
        /// </summary>
        private bool HasDifference() {
            if (this.deltaState.AxisX != 0) {
                return true;
            }
            if (this.deltaState.AxisY != 0) {
                return true;
            }
            if (this.deltaState.AxisZ != 0) {
                return true;
            }
            if (this.deltaState.AxisRotationX != 0) {
                return true;
            }
            if (this.deltaState.AxisRotationY != 0) {
                return true;
            }
            if (this.deltaState.AxisRotationZ != 0) {
                return true;
            }
            for (int i = 0; i < this.sourceState.Sliders.Length; i++) {
                if (this.deltaState.Sliders[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < this.sourceState.Povs.Length; i++) {
                if (this.deltaState.Povs[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < this.sourceState.Buttons.Length; i++) {
                // Button deltas are booleans, so a single press or release alone is enough to
                // count as a change.
                if (this.deltaState.Buttons[i]) {
                    return true;
                }
            }
            for (int i = 0; i < this.sourceState.AccelerationSliders.Length; i++) {
                if (this.deltaState.AccelerationSliders[i] != 0) {
                    return true;
                }
            }
            if (this.deltaState.ForceX != 0) {
                return true;
            }
            if (this.deltaState.ForceY != 0) {
                return true;
            }
            if (this.deltaState.ForceZ != 0) {
                return true;
            }
            if (this.deltaState.ForceRotationX != 0) {
                return true;
            }
            if (this.deltaState.VelocityX != 0) {
                return true;
            }
            if (this.deltaState.VelocityY != 0) {
                return true;
            }
            if (this.deltaState.VelocityZ != 0) {
                return true;
            }
            if (this.deltaState.VelocityRotationX != 0) {
                return true;
            }
            if (this.deltaState.VelocityRotationY != 0) {
                return true;
            }
            if (this.deltaState.VelocityRotationZ != 0) {
                return true;
            }
            if (this.deltaState.ForceRotationY != 0) {
                return true;
            }
            if (this.deltaState.ForceRotationZ != 0) {
                return true;
            }
            if (this.deltaState.AccelerationZ != 0) {
                return true;
            }
            if (this.deltaState.AccelerationX != 0) {
                return true;
            }
            if (this.deltaState.AccelerationY != 0) {
                return true;
            }
            if (this.deltaState.AccelerationRotationX != 0) {
                return true;
            }
            if (this.deltaState.AccelerationRotationY != 0) {
                return true;
            }
            if (this.deltaState.AccelerationRotationZ != 0) {
                return true;
            }
            for (int i = 0; i < this.sourceState.ForceSliders.Length; i++) {
                if (this.deltaState.ForceSliders[i] != 0) {
                    return true;
                }
            }
            for (int i = 0; i < this.sourceState.VelocitySliders.Length; i++) {
                if (this.deltaState.VelocitySliders[i] != 0) {
                    return true;
                }
            }
            // Reached only when every axis, slider, POV, button, force, velocity and acceleration
            // delta checked above is unchanged.
            return false;
        }
    }
    private partial class ChangeLog {
        /// <summary>
        /// Created empty by the constructor, so it is never null once the log exists.
        /// </summary>
        private List<ChangeLog.ChangeRecord> records;
        public ChangeLog() {
            this.records = new List<ChangeLog.ChangeRecord>();
        }
    }
}
