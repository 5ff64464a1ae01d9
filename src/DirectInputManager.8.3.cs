/*
 * Keeps a list of controller map entries keyed by device, and tracks how a controller's input
 * state changes from one sample to the next. AddOrUpdate finds an entry by instance GUID,
 * refreshes it or appends a new one, then passes that entry's index to RemoveRecords.
 * ContainsEntry reports whether any entry matches a device under a chosen match mode. ComputeDelta
 * subtracts the previous snapshot from the current one field by field and asks HasChanges whether
 * anything moved. Only when something moved does it advance the previous snapshot and the step
 * time, so callers must fill currentState before each call.
 */
using System.Collections.Generic;

internal partial class DirectInputManager : Rewired.PlatformInputManager
{
    private partial class ControllerMapRegistry
    {
        /// <summary>
        /// Entries are kept in insertion order, and every lookup scans the list linearly, so the
        /// first matching entry wins.
        /// </summary>
        private List<ControllerMapEntry> entries;

        public ControllerMapRegistry()
        {
            // The list starts empty, so ContainsEntry returns false for every device until
            // AddOrUpdate has added one.
            entries = new List<ControllerMapEntry>();
        }

        public void AddOrUpdate(JoystickDevice device)
        {
            // A null device is ignored and leaves the list unchanged.
            if (device == null)
                return;
            // The count is read only once, which holds because the loop returns as soon as it
            // modifies an entry.
            int count0 = entries.Count;
            for (int index0 = 0; index0 < count0; index0 = index0 + 1)
            {
                // Existing entries are looked up with ByInstanceGuid only, whatever mode
                // ContainsEntry callers use, and the first match is the one refreshed.
                if (!entries[index0].Matches(device, JoystickMatchMode.ByInstanceGuid))
                    continue;
                entries[index0].RewiredId = device.rewiredId;
                entries[index0].InstanceGuid = device.instanceGuid;
                // The type identifier comes from the device's name hash GUID and the axis count
                // from baseAxisCount, the same pairing used when appending below.
                entries[index0].TypeIdentifierGuid = device.nameHashGuid;
                entries[index0].LastInputManagerId = device.inputManagerId;
                entries[index0].HardwareAxisCount = device.baseAxisCount;
                entries[index0].HardwareButtonCount = device.ButtonCount;
                entries[index0].HardwareHatCount = device.HatCount;
                // RemoveRecords receives the IDs just written plus this entry's index, and the
                // method then returns, so at most one existing entry is updated per call.
                RemoveRecords(device.rewiredId, device.instanceGuid, index0);
                return;
            }
            // No entry matched, so a new one is built from the same device fields and appended at
            // the end.
            ControllerMapEntry entry = new ControllerMapEntry();
            entry.RewiredId = device.rewiredId;
            entry.InstanceGuid = device.instanceGuid;
            entry.TypeIdentifierGuid = device.nameHashGuid;
            entry.LastInputManagerId = device.inputManagerId;
            entry.HardwareAxisCount = device.baseAxisCount;
            entry.HardwareButtonCount = device.ButtonCount;
            entry.HardwareHatCount = device.HatCount;
            entries.Add(entry);
            // The new entry's index is Count - 1; for example, appending to a list of three
            // entries gives index 3.
            RemoveRecords(device.rewiredId, device.instanceGuid, entries.Count - 1);
        }

        public bool ContainsEntry(JoystickDevice device, JoystickMatchMode matchMode)
        {
            // Returns true at the first entry that matches under matchMode; an empty list yields
            // false.
            int count = entries.Count;
            for (int index = 0; index < count; index = index + 1)
            {
                if (entries[index].Matches(device, matchMode))
                    return true;
            }
            return false;
        }
    }

    private partial class InputDeltaTracker
    {
        /// <summary>
        /// Every call records the sample time. The arrays are walked by currentState's lengths, so
        /// the deltaState and previousState arrays must be at least as long or indexing throws.
        /// </summary>
        public void ComputeDelta(float time)
        {
            lastSampleTime = time;
            // For example, LeftStickY moving from 0.2 to 0.5 gives a delta of 0.3, and an
            // unchanged field gives 0.
            deltaState.LeftStickY = currentState.LeftStickY - previousState.LeftStickY;
            deltaState.DPadX = currentState.DPadX - previousState.DPadX;
            deltaState.RightStickX = currentState.RightStickX - previousState.RightStickX;
            deltaState.RightStickY = currentState.RightStickY - previousState.RightStickY;
            deltaState.LeftTrigger = currentState.LeftTrigger - previousState.LeftTrigger;
            deltaState.RightTrigger = currentState.RightTrigger - previousState.RightTrigger;
            for (int index0 = 0; index0 < currentState.SliderValues.Length; index0 = index0 + 1)
                deltaState.SliderValues[index0] = currentState.SliderValues[index0] - previousState.SliderValues[index0];
            for (int index1 = 0; index1 < currentState.ButtonMasks.Length; index1 = index1 + 1)
                deltaState.ButtonMasks[index1] = currentState.ButtonMasks[index1] - previousState.ButtonMasks[index1];
            for (int index2 = 0; index2 < currentState.ButtonStates.Length; index2 = index2 + 1)
                deltaState.ButtonStates[index2] = currentState.ButtonStates[index2] != previousState.ButtonStates[index2];
            deltaState.TouchX = currentState.TouchX - previousState.TouchX;
            deltaState.TouchY = currentState.TouchY - previousState.TouchY;
            deltaState.LeftStickX = currentState.LeftStickX - previousState.LeftStickX;
            deltaState.AccelerationZ = currentState.AccelerationZ - previousState.AccelerationZ;
            deltaState.AngularVelocityY = currentState.AngularVelocityY - previousState.AngularVelocityY;
            deltaState.AngularVelocityZ = currentState.AngularVelocityZ - previousState.AngularVelocityZ;
            for (int index3 = 0; index3 < currentState.HatValues.Length; index3 = index3 + 1)
                deltaState.HatValues[index3] = currentState.HatValues[index3] - previousState.HatValues[index3];
            deltaState.GravityX = currentState.GravityX - previousState.GravityX;
            deltaState.GravityY = currentState.GravityY - previousState.GravityY;
            deltaState.GravityZ = currentState.GravityZ - previousState.GravityZ;
            deltaState.AngularVelocityX = currentState.AngularVelocityX - previousState.AngularVelocityX;
            deltaState.AccelerationX = currentState.AccelerationX - previousState.AccelerationX;
            deltaState.AccelerationY = currentState.AccelerationY - previousState.AccelerationY;
            for (int index4 = 0; index4 < currentState.TriggerValues.Length; index4 = index4 + 1)
                deltaState.TriggerValues[index4] = currentState.TriggerValues[index4] - previousState.TriggerValues[index4];
            deltaState.MagnetometerX = currentState.MagnetometerX - previousState.MagnetometerX;
            deltaState.MagnetometerY = currentState.MagnetometerY - previousState.MagnetometerY;
            deltaState.OrientationX = currentState.OrientationX - previousState.OrientationX;
            deltaState.OrientationY = currentState.OrientationY - previousState.OrientationY;
            deltaState.OrientationZ = currentState.OrientationZ - previousState.OrientationZ;
            deltaState.OrientationW = currentState.OrientationW - previousState.OrientationW;
            for (int index5 = 0; index5 < currentState.ExtraAxisValues.Length; index5 = index5 + 1)
                deltaState.ExtraAxisValues[index5] = currentState.ExtraAxisValues[index5] - previousState.ExtraAxisValues[index5];
            // hasPendingDelta stays false only when every delta is zero and no button flipped.
            hasPendingDelta = HasChanges();
            if (!hasPendingDelta)
                return;
            // lastStep and previousState move forward only after a real change. When nothing
            // changed, previous already equals current on every compared field, so skipping the
            // copy loses nothing. For example, a second call with LeftStickY still at 0.5 yields
            // 0, returns early and keeps the earlier lastStep.
            lastStep = time;
            previousState.CopyFrom(currentState);
        }

        /// <summary>
        /// Copies the sample time and the previous and delta snapshots from other; currentState,
        /// lastStep and hasPendingDelta keep their own values.
        /// </summary>
        public void CopyFrom(InputDeltaTracker other)
        {
            lastSampleTime = other.lastSampleTime;
            previousState.CopyFrom(other.previousState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Scans the delta in the same field order as ComputeDelta and returns at the first nonzero
        /// value or flipped button; only an all-zero, all-false delta gives false.
        /// </summary>
        private bool HasChanges()
        {
            if (deltaState.LeftStickY != 0) return true;
            if (deltaState.DPadX != 0) return true;
            if (deltaState.RightStickX != 0) return true;
            if (deltaState.RightStickY != 0) return true;
            if (deltaState.LeftTrigger != 0) return true;
            if (deltaState.RightTrigger != 0) return true;
            // Loop bounds again come from currentState's array lengths while the values are read
            // from deltaState.
            for (int index0 = 0; index0 < currentState.SliderValues.Length; index0 = index0 + 1)
            {
                if (deltaState.SliderValues[index0] != 0) return true;
            }
            for (int index1 = 0; index1 < currentState.ButtonMasks.Length; index1 = index1 + 1)
            {
                if (deltaState.ButtonMasks[index1] != 0) return true;
            }
            for (int index2 = 0; index2 < currentState.ButtonStates.Length; index2 = index2 + 1)
            {
                if (deltaState.ButtonStates[index2]) return true;
            }
            if (deltaState.TouchX != 0) return true;
            if (deltaState.TouchY != 0) return true;
            if (deltaState.LeftStickX != 0) return true;
            if (deltaState.AccelerationZ != 0) return true;
            if (deltaState.AngularVelocityY != 0) return true;
            if (deltaState.AngularVelocityZ != 0) return true;
            for (int index3 = 0; index3 < currentState.HatValues.Length; index3 = index3 + 1)
            {
                if (deltaState.HatValues[index3] != 0) return true;
            }
            if (deltaState.GravityX != 0) return true;
            if (deltaState.GravityY != 0) return true;
            if (deltaState.GravityZ != 0) return true;
            if (deltaState.AngularVelocityX != 0) return true;
            if (deltaState.AccelerationX != 0) return true;
            if (deltaState.AccelerationY != 0) return true;
            for (int index4 = 0; index4 < currentState.TriggerValues.Length; index4 = index4 + 1)
            {
                if (deltaState.TriggerValues[index4] != 0) return true;
            }
            if (deltaState.MagnetometerX != 0) return true;
            if (deltaState.MagnetometerY != 0) return true;
            if (deltaState.OrientationX != 0) return true;
            if (deltaState.OrientationY != 0) return true;
            if (deltaState.OrientationZ != 0) return true;
            if (deltaState.OrientationW != 0) return true;
            for (int index5 = 0; index5 < currentState.ExtraAxisValues.Length; index5 = index5 + 1)
            {
                if (deltaState.ExtraAxisValues[index5] != 0) return true;
            }
            return false;
        }
    }
}
