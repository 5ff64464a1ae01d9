/*
 * Tracks per-device input changes and remembers which joysticks were assigned.
 * InputStateDelta.Update2 subtracts the last recorded state from the current one, field by field,
 * and uses the result to decide whether anything changed. Only when something changed does it
 * advance its recorded state and change time. ControllerAssigner keeps a list of assignment
 * records built from joystick entries. UpdateCacheEntry refreshes or appends a record and then
 * calls RemoveRecords with the kept record's index, while ContainsMatch reports whether any record
 * matches under a given mode.
 */
using System.Collections.Generic;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IInputSource2 {

    private partial class InputStateDelta {

        /// <summary>
        /// Needs current already filled in before each poll, since every later step reads the
        /// deltas written here. startTime is set on every call, even when nothing changed.
        /// </summary>
        public void Update2(float time) {
            startTime = time;

            // Each delta is current minus pendingState; for example, pendingState.x 0.2 and
            // current.x 0.5 give delta.x 0.3.
            delta.x = current.x - pendingState.x;
            delta.y = current.y - pendingState.y;
            delta.z = current.z - pendingState.z;
            delta.rotationX = current.rotationX - pendingState.rotationX;
            delta.rotationY = current.rotationY - pendingState.rotationY;
            delta.rotationZ = current.rotationZ - pendingState.rotationZ;
            // These loops are bounded by the lengths of current's arrays, so the delta and
            // pendingState arrays must be at least as long.
            for(int i = 0; i < current.sliders.Length; i++) {
                delta.sliders[i] = current.sliders[i] - pendingState.sliders[i];
            }
            for(int i = 0; i < current.povs.Length; i++) {
                delta.povs[i] = current.povs[i] - pendingState.povs[i];
            }
            for(int i = 0; i < current.buttons.Length; i++) {
                // Buttons have no magnitude, so their delta only records whether the pressed state
                // differs from the recorded one.
                delta.buttons[i] = current.buttons[i] != pendingState.buttons[i];
            }

            delta.velocityX = current.velocityX - pendingState.velocityX;
            delta.velocityY = current.velocityY - pendingState.velocityY;
            delta.velocityZ = current.velocityZ - pendingState.velocityZ;
            delta.angularVelocityX = current.angularVelocityX - pendingState.angularVelocityX;
            delta.angularVelocityY = current.angularVelocityY - pendingState.angularVelocityY;
            delta.angularVelocityZ = current.angularVelocityZ - pendingState.angularVelocityZ;
            for(int i = 0; i < current.velocitySliders.Length; i++) {
                delta.velocitySliders[i] = current.velocitySliders[i] - pendingState.velocitySliders[i];
            }

            delta.accelerationX = current.accelerationX - pendingState.accelerationX;
            delta.accelerationY = current.accelerationY - pendingState.accelerationY;
            delta.accelerationZ = current.accelerationZ - pendingState.accelerationZ;
            delta.angularAccelerationX = current.angularAccelerationX - pendingState.angularAccelerationX;
            delta.angularAccelerationY = current.angularAccelerationY - pendingState.angularAccelerationY;
            delta.angularAccelerationZ = current.angularAccelerationZ - pendingState.angularAccelerationZ;
            for(int i = 0; i < current.accelerationSliders.Length; i++) {
                delta.accelerationSliders[i] = current.accelerationSliders[i] - pendingState.accelerationSliders[i];
            }

            delta.forceX = current.forceX - pendingState.forceX;
            delta.forceY = current.forceY - pendingState.forceY;
            delta.forceZ = current.forceZ - pendingState.forceZ;
            delta.torqueX = current.torqueX - pendingState.torqueX;
            delta.torqueY = current.torqueY - pendingState.torqueY;
            delta.torqueZ = current.torqueZ - pendingState.torqueZ;
            for(int i = 0; i < current.forceSliders.Length; i++) {
                delta.forceSliders[i] = current.forceSliders[i] - pendingState.forceSliders[i];
            }

            // Runs only after every delta above is written, because it reads all of them.
            hasPendingChanges = HasPendingChanges();
            // When nothing changed, lastTime and pendingState keep their values, so lastTime marks
            // the last poll that saw a difference.
            if(!hasPendingChanges) return;
            lastTime = time;
            // Copying current here makes the next call measure against this poll. In the 0.2 to
            // 0.5 example, a following poll that still reads 0.5 gives delta.x 0 and no change.
            pendingState.CopyFrom(current);
        }

        /// <summary>
        /// Copies only startTime, pendingState and delta; this instance's lastTime, current and
        /// hasPendingChanges are left as they were.
        /// </summary>
        public void CopyFrom(InputStateDelta other) {
            startTime = other.startTime;
            pendingState.CopyFrom(other.pendingState);
            delta.CopyFrom(other.delta);
        }

        /// <summary>
        /// Returns true at the first nonzero axis, slider, POV or motion delta, or at the first
        /// changed button. Returns false only when every delta is zero or unchanged.
        /// </summary>
        private bool HasPendingChanges() {
            if(delta.x != 0) return true;
            if(delta.y != 0) return true;
            if(delta.z != 0) return true;
            if(delta.rotationX != 0) return true;
            if(delta.rotationY != 0) return true;
            if(delta.rotationZ != 0) return true;
            for(int i = 0; i < current.sliders.Length; i++) {
                if(delta.sliders[i] != 0) return true;
            }
            for(int i = 0; i < current.povs.Length; i++) {
                if(delta.povs[i] != 0) return true;
            }
            for(int i = 0; i < current.buttons.Length; i++) {
                if(delta.buttons[i]) return true;
            }

            if(delta.velocityX != 0) return true;
            if(delta.velocityY != 0) return true;
            if(delta.velocityZ != 0) return true;
            if(delta.angularVelocityX != 0) return true;
            if(delta.angularVelocityY != 0) return true;
            if(delta.angularVelocityZ != 0) return true;
            for(int i = 0; i < current.velocitySliders.Length; i++) {
                if(delta.velocitySliders[i] != 0) return true;
            }

            if(delta.accelerationX != 0) return true;
            if(delta.accelerationY != 0) return true;
            if(delta.accelerationZ != 0) return true;
            if(delta.angularAccelerationX != 0) return true;
            if(delta.angularAccelerationY != 0) return true;
            if(delta.angularAccelerationZ != 0) return true;
            for(int i = 0; i < current.accelerationSliders.Length; i++) {
                if(delta.accelerationSliders[i] != 0) return true;
            }

            if(delta.forceX != 0) return true;
            if(delta.forceY != 0) return true;
            if(delta.forceZ != 0) return true;
            if(delta.torqueX != 0) return true;
            if(delta.torqueY != 0) return true;
            if(delta.torqueZ != 0) return true;
            for(int i = 0; i < current.forceSliders.Length; i++) {
                if(delta.forceSliders[i] != 0) return true;
            }
            return false;
        }
    }

    private partial class ControllerAssigner {

        /// <summary>
        /// Records are kept in insertion order, and the scans below are linear and stop at the
        /// first match.
        /// </summary>
        private List<AssignmentRequest> entries;

        public ControllerAssigner() {
            entries = new List<AssignmentRequest>();
        }

        /// <summary>
        /// A null joystick is ignored. Only the first record that matches in Strict mode is
        /// refreshed, and if none matches, a new record is appended.
        /// </summary>
        public void UpdateCacheEntry(JoystickEntry joystick) {
            if(joystick == null) return;
            int count = entries.Count;
            for(int i = 0; i < count; i++) {
                if(!entries[i].Matches(joystick, AssignmentMode.Strict)) continue;
                entries[i].RewiredId = joystick.rewiredId;
                entries[i].InstanceGuid = joystick.instanceGuid;
                entries[i].TypeIdentifierGuid = joystick.TypeIdentifierGuid;
                entries[i].LastInputManagerId = joystick.inputManagerId;
                entries[i].HardwareAxisCount = joystick.AxisCount;
                entries[i].HardwareButtonCount = joystick.ButtonCount;
                entries[i].HardwareHatCount = joystick.HatCount;
                // Passes the index of the record just refreshed, then returns so that no later
                // record is updated.
                RemoveRecords(joystick.rewiredId, joystick.instanceGuid, i);
                return;
            }
            AssignmentRequest request = new AssignmentRequest();
            request.RewiredId = joystick.rewiredId;
            request.InstanceGuid = joystick.instanceGuid;
            request.TypeIdentifierGuid = joystick.TypeIdentifierGuid;
            request.LastInputManagerId = joystick.inputManagerId;
            request.HardwareAxisCount = joystick.AxisCount;
            request.HardwareButtonCount = joystick.ButtonCount;
            request.HardwareHatCount = joystick.HatCount;
            entries.Add(request);
            // The new record was appended last, so its index is Count - 1.
            RemoveRecords(joystick.rewiredId, joystick.instanceGuid, entries.Count - 1);
        }

        /// <summary>
        /// Returns true as soon as one record matches under mode; an empty list gives false.
        /// </summary>
        public bool ContainsMatch(JoystickEntry joystick, AssignmentMode mode) {
            int count = entries.Count;
            for(int i = 0; i < count; i++) {
                if(entries[i].Matches(joystick, mode)) return true;
            }
            return false;
        }
    }
}
