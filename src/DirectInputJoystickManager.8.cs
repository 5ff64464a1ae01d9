/*
 * Tracks known joystick devices and works out per-update input changes. DeviceRegistry keeps one
 * entry per instance GUID: registering an already-known device overwrites its stored details in
 * place, and an unknown device gets a new entry. InputStateBlender subtracts PreviousState from
 * CurrentState2 field by field into DeltaState, then asks HasAnyChange whether anything moved.
 * Only when something changed does it stamp LastSeenTime and copy the current snapshot into
 * PreviousState. Merge takes another blender's timestamp and its previous and delta snapshots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Rewired.Utils;
using Rewired.Data;

internal partial class DirectInputJoystickManager : PlatformInputManager, IInputSource2 {
	
	private partial class DeviceRegistry {
		/// <summary>
		/// The list starts empty, and RegisterDevice is the only method here that adds to it.
		/// </summary>
		public DeviceRegistry() {
			Devices = new System.Collections.Generic.List<DeviceEntry>();
		}

		/// <summary>
		/// Adds a new device or updates a known one, matching only by instance GUID; a null device
		/// is ignored. For example, registering the same GUID twice leaves one entry holding the
		/// second call's values, while a new GUID appends a second entry.
		/// </summary>
		public void RegisterDevice(JoystickDevice a) {
			if (a == null) return;
			int count = Devices.Count;
			for(int i = 0; i < count; i++) {
				if (Devices[i].Matches(a, AssignmentMode.InstanceGuid)) {
					Devices[i].RewiredId = a.rewiredId;
					Devices[i].InstanceGuid = a.instanceGuid;
					Devices[i].TypeIdentifierGuid = a.hashGuid;
					Devices[i].LastInputManagerId = a.inputManagerId;
					Devices[i].HardwareAxisCount = a.vendorId;
					Devices[i].HardwareButtonCount = a.ControllerButtonCount;
					Devices[i].HardwareHatCount = a.ControllerHatCount;
					// Passes the rewired id, the instance GUID and the index of the entry just
					// updated, then returns so the device is not also appended.
					RemoveMatchingRecords(a.rewiredId, a.instanceGuid, i);
					return;
				}
			}
			Devices.Add(new DeviceEntry() {
				RewiredId = a.rewiredId, InstanceGuid = a.instanceGuid,
				TypeIdentifierGuid = a.hashGuid,
				LastInputManagerId = a.inputManagerId,
				HardwareAxisCount = a.vendorId,
				HardwareButtonCount = a.ControllerButtonCount,
				HardwareHatCount = a.ControllerHatCount
			});
			// Devices.Count - 1 is the index of the entry just appended, so the same follow-up
			// step runs as on the update path.
			RemoveMatchingRecords(a.rewiredId, a.instanceGuid, Devices.Count - 1);
		}

		/// <summary>
		/// Scans linearly and returns true at the first match, or false for an empty list. Unlike
		/// RegisterDevice, the caller chooses the matching mode.
		/// </summary>
		public bool ContainsDevice(JoystickDevice a, AssignmentMode b) {
			System.Int32 count = Devices.Count;
			for(int i = 0; i < count; i++) {
				if (Devices[i].Matches(a, b)) return true;
			}
			return false;
		}
		private System.Collections.Generic.List<DeviceEntry> Devices;
	}
	
	private partial class InputStateBlender {
		/// <summary>
		/// The argument is the time of this update. Timestamp is set on every call, but
		/// LastSeenTime only changes when some field differs. Each array loop runs to
		/// CurrentState2's length, so DeltaState and PreviousState need arrays at least that long.
		/// </summary>
		public void ComputeDelta(System.Double a) {
			Timestamp = a;
			DeltaState.AxisRightStickX = CurrentState2.AxisRightStickX - PreviousState.AxisRightStickX;
			DeltaState.AxisRightStickY = CurrentState2.AxisRightStickY - PreviousState.AxisRightStickY;
			DeltaState.AxisTriggerLeft = CurrentState2.AxisTriggerLeft - PreviousState.AxisTriggerLeft;
			DeltaState.AxisTriggerRight = CurrentState2.AxisTriggerRight - PreviousState.AxisTriggerRight;
			DeltaState.AxisLeftStickY = CurrentState2.AxisLeftStickY - PreviousState.AxisLeftStickY;
			DeltaState.AxisLeftStickX = CurrentState2.AxisLeftStickX - PreviousState.AxisLeftStickX;
			for(int i = 0; i < CurrentState2.AxisValues.Length; i++) {
				DeltaState.AxisValues[i] = CurrentState2.AxisValues[i] - PreviousState.AxisValues[i];
			}
			for(int i = 0; i < CurrentState2.ButtonBits.Length; i++) {
				// Button bits are subtracted as numbers. For example, a current value of 5 and a
				// previous value of 1 give a delta of 4.
				DeltaState.ButtonBits[i] = CurrentState2.ButtonBits[i] - PreviousState.ButtonBits[i];
			}
			for(int i = 0; i < CurrentState2.ButtonStates.Length; i++) {
				// Button states have no numeric difference. The delta is true when a button
				// flipped either way since the previous snapshot.
				DeltaState.ButtonStates[i] = (CurrentState2.ButtonStates[i] != PreviousState.ButtonStates[i]);
			}
			for(int i = 0; i < CurrentState2.DpadAxes.Length; i++) {
				DeltaState.DpadAxes[i] = CurrentState2.DpadAxes[i] - PreviousState.DpadAxes[i];
			}
			for(int i = 0; i < CurrentState2.SliderValues.Length; i++) {
				DeltaState.SliderValues[i] = CurrentState2.SliderValues[i] - PreviousState.SliderValues[i];
			}
			for(int i = 0; i < CurrentState2.HatValues.Length; i++) {
				DeltaState.HatValues[i] = CurrentState2.HatValues[i] - PreviousState.HatValues[i];
			}
			DeltaState.AxisFaceB = CurrentState2.AxisFaceB - PreviousState.AxisFaceB;
			DeltaState.AxisFaceC = CurrentState2.AxisFaceC - PreviousState.AxisFaceC;
			DeltaState.AxisFaceD = CurrentState2.AxisFaceD - PreviousState.AxisFaceD;
			DeltaState.AxisBumperLeft = CurrentState2.AxisBumperLeft - PreviousState.AxisBumperLeft;
			DeltaState.AxisBumperRight = CurrentState2.AxisBumperRight - PreviousState.AxisBumperRight;
			DeltaState.AxisFaceA = CurrentState2.AxisFaceA - PreviousState.AxisFaceA;
			DeltaState.AxisGyroY = CurrentState2.AxisGyroY - PreviousState.AxisGyroY;
			DeltaState.AxisGyroX = CurrentState2.AxisGyroX - PreviousState.AxisGyroX;
			DeltaState.AxisGyroZ = CurrentState2.AxisGyroZ - PreviousState.AxisGyroZ;
			DeltaState.AxisAccelX = CurrentState2.AxisAccelX - PreviousState.AxisAccelX;
			DeltaState.AxisAccelY = CurrentState2.AxisAccelY - PreviousState.AxisAccelY;
			DeltaState.AxisAccelZ = CurrentState2.AxisAccelZ - PreviousState.AxisAccelZ;
			DeltaState.AccelX = CurrentState2.AccelX - PreviousState.AccelX;
			DeltaState.AccelY = CurrentState2.AccelY - PreviousState.AccelY;
			DeltaState.AccelZ = CurrentState2.AccelZ - PreviousState.AccelZ;
			DeltaState.AccelW = CurrentState2.AccelW - PreviousState.AccelW;
			DeltaState.AxisMiscE = CurrentState2.AxisMiscE - PreviousState.AxisMiscE;
			DeltaState.AxisMiscF = CurrentState2.AxisMiscF - PreviousState.AxisMiscF;
			HasChanges = HasAnyChange();
			// When nothing changed, PreviousState already equals CurrentState2 in every compared
			// field. Skipping the copy therefore leaves the next delta measured from the same
			// baseline.
			if (HasChanges) {
				LastSeenTime = a;
				PreviousState.CopyFrom(CurrentState2);
			}
		}
		
		/// <summary>
		/// Copies the timestamp and the previous and delta snapshots from the other blender.
		/// CurrentState2, HasChanges and LastSeenTime keep their own values.
		/// </summary>
		public void Merge(DirectInputJoystickManager.InputStateBlender a) {
			Timestamp = a.Timestamp;
			PreviousState.CopyFrom(a.PreviousState);
			DeltaState.CopyFrom(a.DeltaState);
		}

		/// <summary>
		/// Checks the same fields that ComputeDelta writes and returns true at the first nonzero or
		/// true entry. The order of checks does not affect the result. Empty arrays add nothing,
		/// and if every check passes the result is false.
		/// </summary>
		private System.Boolean HasAnyChange() {
			if (DeltaState.AxisRightStickX != 0) return true;
			if (DeltaState.AxisRightStickY != 0) return true;
			if (DeltaState.AxisTriggerLeft != 0) return true;
			if (DeltaState.AxisTriggerRight != 0) return true;
			if (DeltaState.AxisLeftStickY != 0) return true;
			if (DeltaState.AxisLeftStickX != 0) return true;
			for (int i = 0; i < CurrentState2.AxisValues.Length; i++) {
				if (DeltaState.AxisValues[i] != 0) return true;
			}
			for (int i = 0; i < CurrentState2.ButtonBits.Length; i++) {
				if (DeltaState.ButtonBits[i] != 0) return true;
			}
			for (int i = 0; i < CurrentState2.ButtonStates.Length; i++) {
				if (DeltaState.ButtonStates[i]) return true;
			}
			if (DeltaState.AxisFaceA != 0) return true;
			if (DeltaState.AxisFaceB != 0) return true;
			if (DeltaState.AxisFaceC != 0) return true;
			if (DeltaState.AxisFaceD != 0) return true;
			if (DeltaState.AxisBumperLeft != 0) return true;
			if (DeltaState.AxisBumperRight != 0) return true;
			for (int i = 0; i < CurrentState2.SliderValues.Length; i++) {
				if (DeltaState.SliderValues[i] != 0) return true;
			}
			if (DeltaState.AccelX != 0) return true;
			if (DeltaState.AccelY != 0) return true;
			if (DeltaState.AccelZ != 0) return true;
			if (DeltaState.AccelW != 0) return true;
			if (DeltaState.AxisMiscE != 0) return true;
			if (DeltaState.AxisMiscF != 0) return true;
			for (int i = 0; i < CurrentState2.HatValues.Length; i++) {
				if (DeltaState.HatValues[i] != 0) return true;
			}
			if (DeltaState.AxisGyroX != 0) return true;
			if (DeltaState.AxisGyroY != 0) return true;
			if (DeltaState.AxisGyroZ != 0) return true;
			if (DeltaState.AxisAccelX != 0) return true;
			if (DeltaState.AxisAccelY != 0) return true;
			if (DeltaState.AxisAccelZ != 0) return true;
			for (int i = 0; i < CurrentState2.DpadAxes.Length; i++) {
				if (DeltaState.DpadAxes[i] != 0) return true;
			}
			return false;
		}
	}
}
