/*
 * Computes per-poll differences between joystick state snapshots and keeps a list of known
 * devices. StateDelta subtracts previousBuffer from currentBuffer field by field into
 * pendingBuffer, then uses HasChanges to set hasPendingDiff. Only when that flag is set does it
 * record pendingValue and call previousBuffer.CopyFrom(currentBuffer). DeviceRegistry updates the
 * entry whose instance guid matches an incoming device, or appends a new one, and then calls
 * RemoveRecords with that entry's index. currentBuffer must hold the new readings before
 * ComputeDelta is called.
 */
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Types;
using Rewired.Utils.Interfaces;
using System.Collections.Generic;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickSource {
	private partial class StateDelta {
		/// <summary>
		/// lastValue is set on every call, but pendingValue only when HasChanges reports a
		/// difference. Numeric fields get the signed difference: current Axis1 of 5 against a
		/// previous 3 gives 2, and the reverse gives -2. The loops are bounded by currentBuffer's
		/// array lengths, so the matching arrays in pendingBuffer and previousBuffer must be at
		/// least as long, or indexing throws.
		/// </summary>
		public void ComputeDelta(double value) {
			lastValue = value;
			pendingBuffer.Axis1 = currentBuffer.Axis1 - previousBuffer.Axis1;
			pendingBuffer.Axis2 = currentBuffer.Axis2 - previousBuffer.Axis2;
			pendingBuffer.Axis24 = currentBuffer.Axis24 - previousBuffer.Axis24;
			pendingBuffer.Axis13 = currentBuffer.Axis13 - previousBuffer.Axis13;
			pendingBuffer.Axis14 = currentBuffer.Axis14 - previousBuffer.Axis14;
			pendingBuffer.Axis15 = currentBuffer.Axis15 - previousBuffer.Axis15;
			for (int i = 0; i < currentBuffer.ButtonStates.Length; i++) {
				// Buttons store a changed flag, not a difference. A button held in both snapshots
				// gives false, and one pressed since the previous snapshot gives true.
				pendingBuffer.ButtonStates[i] = (currentBuffer.ButtonStates[i] != previousBuffer.ButtonStates[i]);
			}
			pendingBuffer.Axis19 = currentBuffer.Axis19 - previousBuffer.Axis19;
			pendingBuffer.Axis20 = currentBuffer.Axis20 - previousBuffer.Axis20;
			pendingBuffer.Axis21 = currentBuffer.Axis21 - previousBuffer.Axis21;
			pendingBuffer.Axis07 = currentBuffer.Axis07 - previousBuffer.Axis07;
			pendingBuffer.Axis08 = currentBuffer.Axis08 - previousBuffer.Axis08;
			pendingBuffer.Axis09 = currentBuffer.Axis09 - previousBuffer.Axis09;
			for (int j = 0; j < currentBuffer.AxisPairs.Length; j++) {
				pendingBuffer.AxisPairs[j] = currentBuffer.AxisPairs[j] - previousBuffer.AxisPairs[j];
			}
			pendingBuffer.Axis01 = currentBuffer.Axis01 - previousBuffer.Axis01;
			pendingBuffer.Axis02 = currentBuffer.Axis02 - previousBuffer.Axis02;
			pendingBuffer.Axis03 = currentBuffer.Axis03 - previousBuffer.Axis03;
			pendingBuffer.Axis04 = currentBuffer.Axis04 - previousBuffer.Axis04;
			for (int k = 0; k < currentBuffer.AxisGroupB.Length; k++) {
				pendingBuffer.AxisGroupB[k] = currentBuffer.AxisGroupB[k] - previousBuffer.AxisGroupB[k];
			}
			pendingBuffer.Axis10 = currentBuffer.Axis10 - previousBuffer.Axis10;
			pendingBuffer.Axis11 = currentBuffer.Axis11 - previousBuffer.Axis11;
			pendingBuffer.Axis12 = currentBuffer.Axis12 - previousBuffer.Axis12;
			pendingBuffer.Axis16 = currentBuffer.Axis16 - previousBuffer.Axis16;
			pendingBuffer.Axis17 = currentBuffer.Axis17 - previousBuffer.Axis17;
			pendingBuffer.Axis18 = currentBuffer.Axis18 - previousBuffer.Axis18;
			for (int l = 0; l < currentBuffer.SecondaryAxisValues.Length; l++) {
				pendingBuffer.SecondaryAxisValues[l] = currentBuffer.SecondaryAxisValues[l] - previousBuffer.SecondaryAxisValues[l];
			}
			for (int m = 0; m < currentBuffer.ButtonWords.Length; m++) {
				pendingBuffer.ButtonWords[m] = currentBuffer.ButtonWords[m] - previousBuffer.ButtonWords[m];
			}
			pendingBuffer.Axis05 = currentBuffer.Axis05 - previousBuffer.Axis05;
			pendingBuffer.Axis06 = currentBuffer.Axis06 - previousBuffer.Axis06;
			for (int n = 0; n < currentBuffer.AxisGroupC.Length; n++) {
				pendingBuffer.AxisGroupC[n] = currentBuffer.AxisGroupC[n] - previousBuffer.AxisGroupC[n];
			}
			// The flag is overwritten on every call, so a difference found earlier does not carry
			// over to a call that finds none.
			hasPendingDiff = HasChanges();
			// An early return leaves pendingValue and previousBuffer as they were after the last
			// detected change.
			if (!hasPendingDiff) {
				return;
			}
			pendingValue = value;
			// previousBuffer moves forward only after a detected change, so the next call is
			// measured against this state.
			previousBuffer.CopyFrom(currentBuffer);
		}

		/// <summary>
		/// Copies lastValue plus the previous and pending buffers from the other instance.
		/// pendingValue, hasPendingDiff and currentBuffer are not copied here.
		/// </summary>
		public void CopyFrom(DirectInputJoystickManager.StateDelta other) {
			lastValue = other.lastValue;
			previousBuffer.CopyFrom(other.previousBuffer);
			pendingBuffer.CopyFrom(other.pendingBuffer);
		}

		/// <summary>
		/// Returns true at the first non-zero difference or set button flag, and false only after
		/// every check fails. The order of the checks changes how soon it stops, not the result.
		/// The array checks are bounded by currentBuffer's lengths.
		/// </summary>
		private bool HasChanges() {
			for (int i = 0; i < currentBuffer.SecondaryAxisValues.Length; i++) {
				if (pendingBuffer.SecondaryAxisValues[i] != 0) {
					return true;
				}
			}
			for (int j = 0; j < currentBuffer.AxisPairs.Length; j++) {
				if (pendingBuffer.AxisPairs[j] != 0) {
					return true;
				}
			}
			for (int k = 0; k < currentBuffer.ButtonWords.Length; k++) {
				if (pendingBuffer.ButtonWords[k] != 0) {
					return true;
				}
			}
			for (int l = 0; l < currentBuffer.AxisGroupC.Length; l++) {
				if (pendingBuffer.AxisGroupC[l] != 0) {
					return true;
				}
			}
			if (pendingBuffer.Axis2 != 0) {
				return true;
			}
			if (pendingBuffer.Axis24 != 0) {
				return true;
			}
			if (pendingBuffer.Axis13 != 0) {
				return true;
			}
			if (pendingBuffer.Axis14 != 0) {
				return true;
			}
			if (pendingBuffer.Axis15 != 0) {
				return true;
			}
			for (int m = 0; m < currentBuffer.ButtonStates.Length; m++) {
				if (pendingBuffer.ButtonStates[m]) {
					return true;
				}
			}
			for (int n = 0; n < currentBuffer.AxisGroupB.Length; n++) {
				if (pendingBuffer.AxisGroupB[n] != 0) {
					return true;
				}
			}
			if (pendingBuffer.Axis08 != 0) {
				return true;
			}
			if (pendingBuffer.Axis16 != 0) {
				return true;
			}
			if (pendingBuffer.Axis07 != 0) {
				return true;
			}
			if (pendingBuffer.Axis01 != 0) {
				return true;
			}
			if (pendingBuffer.Axis02 != 0) {
				return true;
			}
			if (pendingBuffer.Axis03 != 0) {
				return true;
			}
			if (pendingBuffer.Axis04 != 0) {
				return true;
			}
			if (pendingBuffer.Axis10 != 0) {
				return true;
			}
			if (pendingBuffer.Axis11 != 0) {
				return true;
			}
			if (pendingBuffer.Axis12 != 0) {
				return true;
			}
			if (pendingBuffer.Axis17 != 0) {
				return true;
			}
			if (pendingBuffer.Axis18 != 0) {
				return true;
			}
			if (pendingBuffer.Axis09 != 0) {
				return true;
			}
			if (pendingBuffer.Axis05 != 0) {
				return true;
			}
			if (pendingBuffer.Axis06 != 0) {
				return true;
			}
			if (pendingBuffer.Axis19 != 0) {
				return true;
			}
			if (pendingBuffer.Axis20 != 0) {
				return true;
			}
			if (pendingBuffer.Axis21 != 0) {
				return true;
			}
			return false;
		}
	}

	private partial class DeviceRegistry {
		/// <summary>
		/// Entries stay in insertion order. Their positions are the indices passed to
		/// RemoveRecords.
		/// </summary>
		private List<DeviceEntry> entries = new List<DeviceEntry>();

		/// <summary>
		/// A null device is ignored. The scan stops at the first entry whose Matches call with
		/// ByInstanceGuid succeeds, so each call updates at most one existing entry. If none
		/// matches, a new entry is appended.
		/// </summary>
		public void AddOrUpdate(DeviceInfo device) {
			if (device == null) {
				return;
			}
			int count = entries.Count;
			for (int i = 0; i < count; i++) {
				if (entries[i].Matches(device, MatchMode.ByInstanceGuid)) {
					entries[i].RewiredId = device.rewiredId;
					entries[i].InstanceGuid = device.instanceGuid;
					entries[i].TypeIdentifierGuid = device.persistentGuidHash;
					entries[i].LastInputManagerId = device.inputManagerId;
					// The counts are filled from the fields shown here: hardwareAxisCount goes into
					// HardwareAxisCount and HatCount into HardwareHatCount. The new-entry path
					// below uses the same mapping, so both paths store the same values.
					entries[i].HardwareAxisCount = device.hardwareAxisCount;
					entries[i].HardwareButtonCount = device.ButtonCount;
					entries[i].HardwareHatCount = device.HatCount;
					// RemoveRecords receives the matched entry's index i, along with the device's
					// id and instance guid.
					RemoveRecords(device.rewiredId, device.instanceGuid, i);
					return;
				}
			}
			List<DeviceEntry> list = entries;
			DeviceEntry entry = new DeviceEntry();
			entry.RewiredId = device.rewiredId;
			entry.InstanceGuid = device.instanceGuid;
			entry.TypeIdentifierGuid = device.persistentGuidHash;
			entry.LastInputManagerId = device.inputManagerId;
			entry.HardwareAxisCount = device.hardwareAxisCount;
			entry.HardwareButtonCount = device.ButtonCount;
			entry.HardwareHatCount = device.HatCount;
			list.Add(entry);
			// Add places the new entry last, so its index is Count - 1. For example, with 3
			// existing entries the new one sits at index 3.
			RemoveRecords(device.rewiredId, device.instanceGuid, entries.Count - 1);
		}
	}
}
