/*
 * Tracks per-poll changes in a joystick's input state and keeps a list of known device entries.
 * StateDelta.ComputeDelta subtracts the previous snapshot from the current one field by field,
 * turning button states into changed flags, and then HasAnyChange scans those results. Only when
 * something differs are the change time recorded and the previous snapshot advanced to the current
 * one. DeviceRegistry holds DeviceEntry records in a list. AddOrUpdate refreshes the first entry
 * that matches a device in Instance mode or appends a new one, and FindMatches lazily yields the
 * entries that match under a mode the caller chooses.
 */
using System.Collections.Generic;
using Rewired;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager {
    private partial class StateDelta {
        /// <summary>
        /// Stores time as elapsed on every call and fills delta with current minus previous for
        /// each field and array slot. For example, a stick axis going from 100 to 140 gives 40. The
        /// previous and delta arrays must be at least as long as current's, or the loops throw
        /// IndexOutOfRangeException.
        /// </summary>
        public void ComputeDelta(double time) {
            elapsed = time;
            delta.LeftTrigger = current.LeftTrigger - previous.LeftTrigger;
            delta.DenaryAxisX = current.DenaryAxisX - previous.DenaryAxisX;
            delta.RightStickX = current.RightStickX - previous.RightStickX;
            delta.RightStickY = current.RightStickY - previous.RightStickY;
            for (int i = 0; i < current.StickAxes.Length; i++) {
                delta.StickAxes[i] = current.StickAxes[i] - previous.StickAxes[i];
            }
            for (int i = 0; i < current.ButtonWords.Length; i++) {
                delta.ButtonWords[i] = current.ButtonWords[i] - previous.ButtonWords[i];
            }
            for (int i = 0; i < current.ButtonStates.Length; i++) {
                // Buttons get a changed flag instead of a difference. A press and a release both
                // give true, so the direction has to be read from current.
                delta.ButtonStates[i] = !(current.ButtonStates[i] == previous.ButtonStates[i]);
            }
            for (int i = 0; i < current.DpadAxes.Length; i++) {
                delta.DpadAxes[i] = current.DpadAxes[i] - previous.DpadAxes[i];
            }
            delta.SeptenaryAxisY = current.SeptenaryAxisY - previous.SeptenaryAxisY;
            delta.SeptenaryAxisZ = current.SeptenaryAxisZ - previous.SeptenaryAxisZ;
            delta.Dial = current.Dial - previous.Dial;
            delta.QuaternaryAxisY = current.QuaternaryAxisY - previous.QuaternaryAxisY;
            delta.Brake = current.Brake - previous.Brake;
            delta.Clutch = current.Clutch - previous.Clutch;
            delta.QuinaryAxisY = current.QuinaryAxisY - previous.QuinaryAxisY;
            delta.Handbrake = current.Handbrake - previous.Handbrake;
            for (int i = 0; i < current.HatValues.Length; i++) {
                delta.HatValues[i] = current.HatValues[i] - previous.HatValues[i];
            }
            delta.Pitch = current.Pitch - previous.Pitch;
            delta.Roll = current.Roll - previous.Roll;
            delta.SenaryAxisZ = current.SenaryAxisZ - previous.SenaryAxisZ;
            delta.SeptenaryAxisX = current.SeptenaryAxisX - previous.SeptenaryAxisX;
            delta.Gas = current.Gas - previous.Gas;
            delta.OctonaryAxisY = current.OctonaryAxisY - previous.OctonaryAxisY;
            delta.Lift = current.Lift - previous.Lift;
            delta.NonaryAxisY = current.NonaryAxisY - previous.NonaryAxisY;
            delta.NonaryAxisZ = current.NonaryAxisZ - previous.NonaryAxisZ;
            for (int i = 0; i < current.SampleValues.Length; i++) {
                delta.SampleValues[i] = current.SampleValues[i] - previous.SampleValues[i];
            }
            delta.PrimaryAxisY = current.PrimaryAxisY - previous.PrimaryAxisY;
            delta.LeftStickX = current.LeftStickX - previous.LeftStickX;
            delta.LeftStickY = current.LeftStickY - previous.LeftStickY;
            // HasAnyChange reads only delta, so it must run after every delta field above has been
            // written.
            hasChange = HasAnyChange();
            // previous advances only on a change, so lastElapsed keeps the time of the last change
            // while elapsed keeps the time of the last call. Calls at 1.0 with a change and at 2.0
            // without one leave elapsed at 2.0 and lastElapsed at 1.0. With no change, every
            // compared field is already equal in both snapshots, so skipping the copy loses
            // nothing there.
            if (hasChange) {
                lastElapsed = time;
                previous.CopyFrom(current);
            }
        }
        /// <summary>
        /// Copies elapsed, the previous snapshot and the delta from another instance. current,
        /// hasChange and lastElapsed keep their own values.
        /// </summary>
        public void CopyFrom(StateDelta other) {
            elapsed = other.elapsed;
            previous.CopyFrom(other.previous);
            delta.CopyFrom(other.delta);
        }
        /// <summary>
        /// Returns true at the first nonzero delta or set button flag, and false only if every
        /// check passes, so the order of the checks does not change the result. Loop bounds come
        /// from current's array lengths, so the delta arrays must be at least that long.
        /// </summary>
        private bool HasAnyChange() {
            for (int i = 0; i < current.StickAxes.Length; i++) {
                if (delta.StickAxes[i] != 0) return true;
            }
            for (int i = 0; i < current.ButtonWords.Length; i++) {
                if (delta.ButtonWords[i] != 0) return true;
            }
            for (int i = 0; i < current.ButtonStates.Length; i++) {
                if (delta.ButtonStates[i]) return true;
            }
            // This loop tests the dpad deltas, so a dpad-only change by itself makes this return
            // true.
            for (int i = 0; i < current.DpadAxes.Length; i++) {
                if (delta.DpadAxes[i] != 0) return true;
            }
            if (delta.SeptenaryAxisY != 0) return true;
            if (delta.SeptenaryAxisZ != 0) return true;
            if (delta.Dial != 0) return true;
            if (delta.QuaternaryAxisY != 0) return true;
            if (delta.Brake != 0) return true;
            if (delta.Clutch != 0) return true;
            if (delta.QuinaryAxisY != 0) return true;
            if (delta.Handbrake != 0) return true;
            for (int i = 0; i < current.HatValues.Length; i++) {
                if (delta.HatValues[i] != 0) return true;
            }
            if (delta.Pitch != 0) return true;
            if (delta.Roll != 0) return true;
            if (delta.SenaryAxisZ != 0) return true;
            if (delta.SeptenaryAxisX != 0) return true;
            if (delta.Gas != 0) return true;
            if (delta.OctonaryAxisY != 0) return true;
            if (delta.Lift != 0) return true;
            if (delta.NonaryAxisY != 0) return true;
            if (delta.NonaryAxisZ != 0) return true;
            for (int i = 0; i < current.SampleValues.Length; i++) {
                if (delta.SampleValues[i] != 0) return true;
            }
            if (delta.PrimaryAxisY != 0) return true;
            if (delta.LeftStickX != 0) return true;
            if (delta.LeftStickY != 0) return true;
            if (delta.DenaryAxisX != 0) return true;
            if (delta.RightStickX != 0) return true;
            if (delta.RightStickY != 0) return true;
            return false;
        }
    }
    private partial class DeviceRegistry {
        /// <summary>
        /// Starts with an empty list, so FindMatches yields nothing until AddOrUpdate has stored an
        /// entry.
        /// </summary>
        public DeviceRegistry() {
            entries = new List<DeviceEntry>();
        }
        public void AddOrUpdate(JoystickDevice joystick) {
            // A null device is ignored and the registry is left unchanged.
            if(joystick == null) {
                return;
            }
            int count = entries.Count;
            // Linear scan in which only the first entry that matches in Instance mode is
            // refreshed. The method returns right after that entry, so later entries that also
            // match are not touched by this loop.
            for(int i = 0; i < count; i++) {
                if(entries[i].Matches(joystick, AssignmentMode.Instance)) {
                    entries[i].RewiredId = joystick.rewiredId;
                    entries[i].InstanceGuid = joystick.instanceGuid;
                    entries[i].TypeIdentifierGuid = joystick.layoutHash;
                    entries[i].LastInputManagerId = joystick.inputManagerId;
                    entries[i].HardwareAxisCount = joystick.productVendor;
                    entries[i].HardwareButtonCount = joystick.buttonCount;
                    entries[i].HardwareHatCount = joystick.hatCount;
                    // Passes the device's rewiredId and instanceGuid together with the index of
                    // the entry just refreshed.
                    RemoveMatchingRecords(joystick.rewiredId, joystick.instanceGuid, i);
                    return;
                }
            }
            // No entry matched, so a new one is appended using the same field mapping as the
            // update branch.
            entries.Add(new DeviceEntry() {
                RewiredId = joystick.rewiredId,
                InstanceGuid = joystick.instanceGuid,
                TypeIdentifierGuid = joystick.layoutHash,
                LastInputManagerId = joystick.inputManagerId,
                HardwareAxisCount = joystick.productVendor,
                HardwareButtonCount = joystick.buttonCount,
                HardwareHatCount = joystick.hatCount
            });
            // entries.Count - 1 is the index of the entry appended just above.
            RemoveMatchingRecords(joystick.rewiredId, joystick.instanceGuid, entries.Count - 1);
        }
        /// <summary>
        /// Iterator method: nothing runs until the caller enumerates, and the list is read live.
        /// Appending to entries, for example through AddOrUpdate, while the result is still being
        /// enumerated makes List's enumerator throw InvalidOperationException.
        /// </summary>
        public System.Collections.Generic.IEnumerable<DeviceEntry> FindMatches(JoystickDevice joystick, AssignmentMode autoAssignMode) {
            foreach(DeviceEntry element in entries) {
                if(element.Matches(joystick, autoAssignMode)) yield return element;
            }
        }
        /// <summary>
        /// Device records in insertion order, created empty in the constructor and appended to by
        /// AddOrUpdate.
        /// </summary>
        private List<DeviceEntry> entries;
    }
}
