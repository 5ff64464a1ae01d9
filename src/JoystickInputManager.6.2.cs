/*
 * Tracks joystick devices and the changes in their input between samples. DeviceRegistry keeps one
 * entry per device instance. It refreshes or appends that entry when a device registers and
 * answers membership queries under a chosen match mode. InputStateDelta compares a current input
 * snapshot with a baseline and fills a delta snapshot field by field. It moves the baseline
 * forward only when some field changed, so each delta is measured from the last change rather than
 * from the last sample.
 */
using System.Collections.Generic;
using Rewired;
using Rewired.Utils.Interfaces;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform {
    private partial class DeviceRegistry {
		/// <summary>
		/// Searched linearly in insertion order; the index of the kept entry is handed to
		/// RemoveRecords.
		/// </summary>
		System.Collections.Generic.List<DeviceEntry> entries;
		public DeviceRegistry() {
			entries = new System.Collections.Generic.List<DeviceEntry>();
		}
		/// <summary>
		/// Updates or inserts, keyed on instance GUID. The first matching entry has its ids and
		/// hardware counts overwritten; otherwise a new entry is appended. Either way RemoveRecords
		/// gets that entry's index, so it can tell the kept entry apart from others sharing the
		/// ids. A null identity is ignored.
		/// </summary>
		public void Register(DeviceIdentity identity) {
			if (identity == null) return;
			int count = entries.Count;
			for (int i = 0; i < count; i++) {
				if (!entries[i].Matches(identity, MatchMode.ByInstanceGuid))
					continue;
				entries[i].RewiredId = identity.rewiredId;
				entries[i].InstanceGuid = identity.instanceGuid;
				entries[i].TypeIdentifierGuid = identity.IdentityHash;
				entries[i].LastInputManagerId = identity.inputManagerId;
				entries[i].HardwareAxisCount = identity.HardwareAxisCount;
				entries[i].HardwareButtonCount = identity.ButtonCount2;
				entries[i].HardwareHatCount = identity.HatCount;
				RemoveRecords(identity.rewiredId, identity.instanceGuid, i);
				// Returning here keeps a matched device from also being appended as a second
				// entry.
				return;
			}
			entries.Add(new DeviceEntry {
				RewiredId = identity.rewiredId,
				InstanceGuid = identity.instanceGuid,
				TypeIdentifierGuid = identity.IdentityHash,
				LastInputManagerId = identity.inputManagerId,
				HardwareAxisCount = identity.HardwareAxisCount,
				HardwareButtonCount = identity.ButtonCount2,
				HardwareHatCount = identity.HatCount
			});
			RemoveRecords(identity.rewiredId, identity.instanceGuid, entries.Count - 1);
		}
		/// <summary>
		/// Returns true at the first entry that matches under mode, and false for an empty
		/// registry. Unlike Register, the identity is passed to Matches without a null check.
		/// </summary>
		public bool Contains(DeviceIdentity identity, MatchMode mode) {
			int count = entries.Count;
			for (int i = 0; i < count; i++) {
				if (entries[i].Matches(identity, mode)) return true;
			}
			return false;
		}
	}
	private partial class InputStateDelta {
		/// <summary>
		/// sampleTime is set on every call, but lastSampleTime only when something changed. The
		/// loops are bounded by the lengths of current's arrays, so delta's and previous's arrays
		/// must be at least as long.
		/// </summary>
		public void ComputeDelta(double time) {
			sampleTime = time;
			delta.AxisValue1 = current.AxisValue1 - previous.AxisValue1;
			delta.AxisValue2 = current.AxisValue2 - previous.AxisValue2;
			delta.AxisValue3 = current.AxisValue3 - previous.AxisValue3;
			delta.AxisValue4 = current.AxisValue4 - previous.AxisValue4;
			for (int i = 0; i < current.HatValues.Length; i++) {
				delta.HatValues[i] = current.HatValues[i] - previous.HatValues[i];
			}
			for (int i = 0; i < current.ButtonStates.Length; i++) {
				delta.ButtonStates[i] = current.ButtonStates[i] - previous.ButtonStates[i];
			}
			for (int i = 0; i < current.ButtonPressed.Length; i++) {
				// Pressed flags are compared rather than subtracted: the delta is true wherever
				// the flag flipped, in either direction.
				delta.ButtonPressed[i] = !(current.ButtonPressed[i] == previous.ButtonPressed[i]);
			}
			delta.AxisValue7 = current.AxisValue7 - previous.AxisValue7;
			delta.AxisValue8 = current.AxisValue8 - previous.AxisValue8;
			delta.AxisValue9 = current.AxisValue9 - previous.AxisValue9;
			delta.AxisValue10 = current.AxisValue10 - previous.AxisValue10;
			delta.AxisValue11 = current.AxisValue11 - previous.AxisValue11;
			delta.AxisValue12 = current.AxisValue12 - previous.AxisValue12;
			for (int i = 0; i < current.Rotations.Length; i++) {
				delta.Rotations[i] = current.Rotations[i] - previous.Rotations[i];
			}
			for (int i = 0; i < current.Axes.Length; i++) {
				delta.Axes[i] = current.Axes[i] - previous.Axes[i];
			}
			for (int i = 0; i < current.Sliders.Length; i++) {
				delta.Sliders[i] = current.Sliders[i] - previous.Sliders[i];
			}
			delta.AccelX = current.AccelX - previous.AccelX;
			delta.AccelY = current.AccelY - previous.AccelY;
			delta.AccelZ = current.AccelZ - previous.AccelZ;
			delta.AxisValue16 = current.AxisValue16 - previous.AxisValue16;
			delta.AxisValue17 = current.AxisValue17 - previous.AxisValue17;
			delta.AxisValue18 = current.AxisValue18 - previous.AxisValue18;
			delta.AxisValue5 = current.AxisValue5 - previous.AxisValue5;
			delta.AxisValue6 = current.AxisValue6 - previous.AxisValue6;
			delta.AxisValue23 = current.AxisValue23 - previous.AxisValue23;
			delta.AxisValue19 = current.AxisValue19 - previous.AxisValue19;
			delta.AxisValue20 = current.AxisValue20 - previous.AxisValue20;
			delta.AxisValue21 = current.AxisValue21 - previous.AxisValue21;
			delta.AxisValue22 = current.AxisValue22 - previous.AxisValue22;
			delta.AxisValue24 = current.AxisValue24 - previous.AxisValue24;
			changed = HasPendingChanges();
			// Copying current into previous only on change keeps the baseline at the last
			// differing snapshot. For example, AxisValue1 moving from 0.2 to 0.5 gives a delta of
			// 0.3 and a previous value of 0.5, so an unchanged next sample yields 0 and changed
			// stays false.
			if (changed) {
				lastSampleTime = time;
				previous.CopyFrom(current);
			}
		}
		/// <summary>
		/// Copies sampleTime, the baseline and the delta from other; current, changed and
		/// lastSampleTime keep their own values.
		/// </summary>
		public void CopyFrom(InputStateDelta other) {
			sampleTime = other.sampleTime;
			previous.CopyFrom(other.previous);
			delta.CopyFrom(other.delta);
		}
		/// <summary>
		/// Returns true at the first nonzero delta or flipped flag. It checks the same fields
		/// ComputeDelta fills, in a different order, which does not alter the result. A field added
		/// to ComputeDelta must be checked here too, or its changes will never move the baseline.
		/// </summary>
		private bool HasPendingChanges() {
			if (delta.AxisValue1 != 0) return true;
			if (delta.AxisValue2 != 0) return true;
			if (delta.AxisValue3 != 0) return true;
			if (delta.AxisValue4 != 0) return true;
			for (int i = 0; i < current.HatValues.Length; i++) {
				if (delta.HatValues[i] != 0)
					return true;
			}
			for (int i = 0; i < current.ButtonStates.Length; i++) {
				if (delta.ButtonStates[i] != 0)
					return true;
			}
			for (int i = 0; i < current.ButtonPressed.Length; i++) {
				if (delta.ButtonPressed[i])
					return true;
			}
			if (delta.AxisValue7 != 0) return true;
			if (delta.AxisValue8 != 0) return true;
			if (delta.AxisValue9 != 0) return true;
			if (delta.AxisValue10 != 0) return true;
			if (delta.AxisValue11 != 0) return true;
			if (delta.AxisValue12 != 0) return true;
			for (int i = 0; i < current.Sliders.Length; i++) {
				if (delta.Sliders[i] != 0)
					return true;
			}
			if (delta.AccelX != 0) return true;
			if (delta.AccelZ != 0) return true;
			if (delta.AxisValue16 != 0) return true;
			if (delta.AxisValue17 != 0) return true;
			if (delta.AxisValue18 != 0) return true;
			for (int i = 0; i < current.Rotations.Length; i++) {
				if (delta.Rotations[i] != 0)
					return true;
			}
			if (delta.AxisValue5 != 0) return true;
			if (delta.AxisValue6 != 0) return true;
			if (delta.AccelY != 0) return true;
			for (int i = 0; i < current.Axes.Length; i++) {
				if (delta.Axes[i] != 0)
					return true;
			}
			if (delta.AxisValue23 != 0) return true;
			if (delta.AxisValue19 != 0) return true;
			if (delta.AxisValue20 != 0) return true;
			if (delta.AxisValue21 != 0) return true;
			if (delta.AxisValue22 != 0) return true;
			if (delta.AxisValue24 != 0) return true;
			return false;
		}
	}
}
