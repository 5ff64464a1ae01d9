/*
 * InputStateBuffer subtracts the previous joystick snapshot from the current one, field by field,
 * into Delta. It flags whether any difference is non-zero and moves the baseline to the current
 * snapshot only in that case. CopyFrom mirrors another buffer's timestamp, baseline and delta.
 * ControllerAssigner keeps a list of records describing known devices. Register refreshes the
 * record whose instance guid matches, or appends one, and then hands that record's index to
 * RemoveRecords. Contains scans the same list with a caller-chosen matching strategy.
 */
using System.Collections.Generic;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputPlatform
{
	private partial class InputStateBuffer {

		#region Update Methods

		/// <summary>
		/// Computes the delta between the current and previous states and keeps the current state when anything changed.
		/// </summary>
		public void Compute(double timestamp) {
			// Timestamp advances on every call, but PreviousTimestamp moves only when a change is
			// found, so the gap between them measures the time since the last change.
			this.Timestamp = timestamp;

			Delta.Pitch = Current.Pitch - Previous.Pitch;
			Delta.Roll = Current.Roll - Previous.Roll;
			Delta.Yaw = Current.Yaw - Previous.Yaw;
			Delta.Throttle = Current.Throttle - Previous.Throttle;
			Delta.Rudder = Current.Rudder - Previous.Rudder;
			Delta.Brake = Current.Brake - Previous.Brake;

			// Each array loop is bounded by Current's length, so Previous and Delta arrays must be
			// at least as long as Current's or indexing throws IndexOutOfRangeException.
			for(int i = 0; i < Current.Axes.Length; i++) {
				Delta.Axes[i] = Current.Axes[i] - Previous.Axes[i];
			}
			for(int i = 0; i < Current.ButtonBits.Length; i++) {
				// Button bits are subtracted numerically (current 5, previous 4 gives 1), and only
				// zero versus non-zero matters to the change check.
				Delta.ButtonBits[i] = Current.ButtonBits[i] - Previous.ButtonBits[i];
			}
			for(int i = 0; i < Current.ButtonStates.Length; i++) {
				// Inequality marks a button true whether it was pressed or released since the
				// baseline.
				Delta.ButtonStates[i] = Current.ButtonStates[i] != Previous.ButtonStates[i];
			}

			Delta.LeftStickX = Current.LeftStickX - Previous.LeftStickX;
			Delta.LeftStickY = Current.LeftStickY - Previous.LeftStickY;
			Delta.RightStickX = Current.RightStickX - Previous.RightStickX;
			Delta.RightStickY = Current.RightStickY - Previous.RightStickY;
			Delta.TriggerLeft = Current.TriggerLeft - Previous.TriggerLeft;
			Delta.TriggerRight = Current.TriggerRight - Previous.TriggerRight;

			for(int i = 0; i < Current.SliderValues.Length; i++) {
				Delta.SliderValues[i] = Current.SliderValues[i] - Previous.SliderValues[i];
			}

			Delta.HatX = Current.HatX - Previous.HatX;
			Delta.HatY = Current.HatY - Previous.HatY;
			Delta.DPadX = Current.DPadX - Previous.DPadX;
			Delta.DPadY = Current.DPadY - Previous.DPadY;
			Delta.AccelX = Current.AccelX - Previous.AccelX;
			Delta.AccelY = Current.AccelY - Previous.AccelY;

			for(int i = 0; i < Current.GyroValues.Length; i++) {
				Delta.GyroValues[i] = Current.GyroValues[i] - Previous.GyroValues[i];
			}

			Delta.MotionA = Current.MotionA - Previous.MotionA;
			Delta.MotionB = Current.MotionB - Previous.MotionB;
			Delta.MotionC = Current.MotionC - Previous.MotionC;
			Delta.MotionD = Current.MotionD - Previous.MotionD;
			Delta.FaceX = Current.FaceX - Previous.FaceX;
			Delta.FaceY = Current.FaceY - Previous.FaceY;

			for(int i = 0; i < Current.ExtraValues.Length; i++) {
				Delta.ExtraValues[i] = Current.ExtraValues[i] - Previous.ExtraValues[i];
			}

			// Unchanged frames leave Previous alone. For example, throttle 0.5 then 0.5 gives
			// delta 0 and no copy. A later 0.7 gives delta 0.2, and Previous becomes 0.7.
			HasChanges = HasNonZeroDelta();
			if(!HasChanges) return;

			PreviousTimestamp = timestamp;
			Previous.CopyFrom(Current);
		}

		#endregion Update Methods

		#region Copy Methods

		/// <summary>
		/// Copies the timestamp, previous state and delta from source.
		/// </summary>
		public void CopyFrom(JoystickInputManager.InputStateBuffer source) {
			// Current, PreviousTimestamp and HasChanges of this buffer are left untouched, so a
			// later Compute here diffs this buffer's own Current against the copied baseline.
			this.Timestamp = source.Timestamp;
			this.Previous.CopyFrom(source.Previous);
			this.Delta.CopyFrom(source.Delta);
		}

		#endregion Copy Methods

		#region Differs Methods

		/// <summary>
		/// Checks whether any delta value is non-zero.
		/// </summary>
		private bool HasNonZeroDelta() {
			// Returns at the first non-zero field, so the order of checks affects only speed, not
			// the result.
			if(Delta.Pitch != 0) return true;
			if(Delta.Roll != 0) return true;
			if(Delta.Yaw != 0) return true;
			if(Delta.Throttle != 0) return true;
			if(Delta.Rudder != 0) return true;
			if(Delta.Brake != 0) return true;

			// Array bounds again come from Current, matching the loops in Compute.
			for(int i = 0; i < Current.Axes.Length; i++) {
				if(Delta.Axes[i] != 0) return true;
			}
			for(int i = 0; i < Current.ButtonBits.Length; i++) {
				if(Delta.ButtonBits[i] != 0) return true;
			}
			for(int i = 0; i < Current.ButtonStates.Length; i++) {
				if(Delta.ButtonStates[i]) return true;
			}

			if(Delta.LeftStickX != 0) return true;
			if(Delta.LeftStickY != 0) return true;
			if(Delta.RightStickX != 0) return true;
			if(Delta.RightStickY != 0) return true;
			if(Delta.TriggerLeft != 0) return true;
			if(Delta.TriggerRight != 0) return true;

			for(int i = 0; i < Current.SliderValues.Length; i++) {
				if(Delta.SliderValues[i] != 0) return true;
			}

			if(Delta.HatX != 0) return true;
			if(Delta.HatY != 0) return true;
			if(Delta.DPadX != 0) return true;
			if(Delta.DPadY != 0) return true;
			if(Delta.AccelX != 0) return true;
			if(Delta.AccelY != 0) return true;

			for(int i = 0; i < Current.GyroValues.Length; i++) {
				if(Delta.GyroValues[i] != 0) return true;
			}

			if(Delta.MotionA != 0) return true;
			if(Delta.MotionB != 0) return true;
			if(Delta.MotionC != 0) return true;
			if(Delta.MotionD != 0) return true;
			if(Delta.FaceX != 0) return true;
			if(Delta.FaceY != 0) return true;

			for(int i = 0; i < Current.ExtraValues.Length; i++) {
				if(Delta.ExtraValues[i] != 0) return true;
			}
			return false;
		}

		#endregion Differs Methods

	}

	private partial class ControllerAssigner 
	{
		/// <summary>
		/// Records of known controllers.
		/// </summary>
		private List<AssignmentCandidate> mapEntries = new List<AssignmentCandidate>();

		#region Init Methods

		/// <summary>
		/// Updates the record matching the device by instance guid, or adds a new record for it.
		/// </summary>
		public void Register(JoystickInputManager.JoystickDevice device) {
			// A null device is ignored, and nothing is added or removed.
			if(device == null) return;

			// Check if device is in list
			int modifiedControllersCount = mapEntries.Count;
			for(int i = 0; i < modifiedControllersCount; i++) {
				// Matching here always uses the instance guid, whatever strategy other callers
				// use, and the first matching record wins.
				if(mapEntries[i].Matches(device, JoystickInputManager.ControllerAssigner.AssignmentStrategy.ByInstanceGuid)) {
					// Found it - Update with latest data
					mapEntries[i].RewiredId = device.rewiredId;
					mapEntries[i].InstanceGuid = device.instanceGuid;
					mapEntries[i].TypeIdentifierGuid = device.identityHash;
					mapEntries[i].LastInputManagerId = device.inputManagerId;
					mapEntries[i].HardwareAxisCount = device.hardwareAxisCount;
					mapEntries[i].HardwareButtonCount = device.ButtonCount;
					mapEntries[i].HardwareHatCount = device.HatCount;
					// The index of the record just refreshed is passed along with its ids, and the
					// method returns at once, so the cached count is never used after the list
					// changes.
					RemoveRecords(device.rewiredId, device.instanceGuid, i);
					return;
				}
			}
			// New device - add to list
			mapEntries.Add(new AssignmentCandidate() {
				RewiredId = device.rewiredId,
				InstanceGuid = device.instanceGuid,
				TypeIdentifierGuid = device.identityHash,
				LastInputManagerId = device.inputManagerId,
				HardwareAxisCount = device.hardwareAxisCount,
				HardwareButtonCount = device.ButtonCount,
				HardwareHatCount = device.HatCount
			});
			// The new record was appended last, so its index is Count - 1.
			RemoveRecords(device.rewiredId, device.instanceGuid, mapEntries.Count - 1);
		}

		#endregion Init Methods

		#region Differs Methods

		/// <summary>
		/// Checks whether any record matches the device using the given strategy.
		/// </summary>
		public bool Contains(JoystickInputManager.JoystickDevice device, JoystickInputManager.ControllerAssigner.AssignmentStrategy strategy) {
			// An empty list yields false. Otherwise this is a linear scan that stops at the first
			// record matching under the given strategy.
			int modifiedControllersCount = mapEntries.Count;
			for(int i = 0; i < modifiedControllersCount; i++) {
				if(mapEntries[i].Matches(device, strategy)) return true;

			}
			return false;
		}

		#endregion Differs Methods
	}
}
