/*
 * Tracks how controller input changes between polls, and keeps a list of known joystick devices.
 * ControllerStateBuffer.ComputeDelta subtracts the previous snapshot from the active one, field by
 * field, into a delta snapshot. It then scans that delta for any nonzero entry, and only when one
 * exists does it record the time and advance the previous snapshot. DeviceRegistry keeps device
 * entries: Register either refreshes the first entry that matches a device while ignoring the type
 * identifier or appends a new one, and in both cases passes that entry's index to
 * RemoveMatchingRecords. Contains tests the list under a policy the caller chooses.
 */
#pragma warning disable

using System.Collections.Generic;
using UnityEngine;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IDirectInputPlatform
{
    #region Private Classes

    private partial class ControllerStateBuffer
    {
        /// <summary>
        /// Expects activeState to hold the current poll. For example, LeftStickX going from 0.2 to
        /// 0.5 gives a delta of 0.3, so hasChanges becomes true and previousState takes 0.5. A
        /// following call that still reads 0.5 gives a delta of 0, and dataTimeout stays at the
        /// earlier time.
        /// </summary>
        public void ComputeDelta(float time)
        {
            elapsedTime = time;

            // Each array loop runs to the activeState length and uses the same index into
            // deltaState and previousState, so all three snapshots need arrays of the same size.
            for (int i = 0; i < activeState.ScalarValues.Length; i++)
                deltaState.ScalarValues[i] = activeState.ScalarValues[i] - previousState.ScalarValues[i];

            for (int i = 0; i < activeState.ButtonBits.Length; i++)
                deltaState.ButtonBits[i] = activeState.ButtonBits[i] - previousState.ButtonBits[i];

            // Button states are booleans, so the delta only says whether the button flipped: it is
            // true on both press and release.
            for (int i = 0; i < activeState.ButtonStates.Length; i++)
                deltaState.ButtonStates[i] = !(activeState.ButtonStates[i] == previousState.ButtonStates[i]);

            for (int i = 0; i < activeState.AxisValues.Length; i++)
                deltaState.AxisValues[i] = activeState.AxisValues[i] - previousState.AxisValues[i];

            for (int i = 0; i < activeState.TouchValues.Length; i++)
                deltaState.TouchValues[i] = activeState.TouchValues[i] - previousState.TouchValues[i];

            for (int i = 0; i < activeState.ExtraValues.Length; i++)
                deltaState.ExtraValues[i] = activeState.ExtraValues[i] - previousState.ExtraValues[i];

            deltaState.LeftStickX = activeState.LeftStickX - previousState.LeftStickX;
            deltaState.LeftStickY = activeState.LeftStickY - previousState.LeftStickY;
            deltaState.RightStickX = activeState.RightStickX - previousState.RightStickX;
            deltaState.RightStickY = activeState.RightStickY - previousState.RightStickY;
            deltaState.LeftTrigger = activeState.LeftTrigger - previousState.LeftTrigger;
            deltaState.RightTrigger = activeState.RightTrigger - previousState.RightTrigger;

            deltaState.Offset1 = activeState.Offset1 - previousState.Offset1;
            deltaState.Offset2 = activeState.Offset2 - previousState.Offset2;
            deltaState.Offset3 = activeState.Offset3 - previousState.Offset3;
            deltaState.Offset4 = activeState.Offset4 - previousState.Offset4;
            deltaState.Extra1 = activeState.Extra1 - previousState.Extra1;
            deltaState.Extra2 = activeState.Extra2 - previousState.Extra2;

            deltaState.Pressure = activeState.Pressure - previousState.Pressure;
            deltaState.RotationY = activeState.RotationY - previousState.RotationY;
            deltaState.RotationZ = activeState.RotationZ - previousState.RotationZ;
            deltaState.Velocity1 = activeState.Velocity1 - previousState.Velocity1;
            deltaState.Velocity2 = activeState.Velocity2 - previousState.Velocity2;
            deltaState.Velocity3 = activeState.Velocity3 - previousState.Velocity3;
            deltaState.Spin1 = activeState.Spin1 - previousState.Spin1;
            deltaState.Spin2 = activeState.Spin2 - previousState.Spin2;

            deltaState.PositionX = activeState.PositionX - previousState.PositionX;
            deltaState.PositionY = activeState.PositionY - previousState.PositionY;
            deltaState.PositionZ = activeState.PositionZ - previousState.PositionZ;
            deltaState.RotationX = activeState.RotationX - previousState.RotationX;

            // The scan stops at the first nonzero delta, so it adds little cost once a change is
            // found.
            hasChanges = HasPendingChanges();
            if (!hasChanges)
                return;

            // dataTimeout moves only when something changed, so it holds the time of the most
            // recent change, not of the latest poll.
            dataTimeout = time;
            // Skipping this copy when nothing changed loses nothing, because a zero delta means
            // the previous values already equal the active ones.
            previousState.CopyFrom(activeState);
        }

        /// <summary>
        /// Copies the elapsed time and the previous and delta snapshots only; this buffer's
        /// activeState, hasChanges and dataTimeout keep their own values.
        /// </summary>
        public void CopyFrom(DirectInputPlatformManager.ControllerStateBuffer other)
        {
            elapsedTime = other.elapsedTime;
            previousState.CopyFrom(other.previousState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Reads only deltaState, so its answer is meaningful only right after ComputeDelta has
        /// filled it. Float fields are compared against exact zero, so any tiny movement counts as
        /// a change.
        /// </summary>
        private bool HasPendingChanges()
        {
            for (int i = 0; i < activeState.ScalarValues.Length; i++)
                if (deltaState.ScalarValues[i] != 0)
                    return true;
            
            for (int i = 0; i < activeState.ButtonBits.Length; i++)
                if (deltaState.ButtonBits[i] != 0)
                    return true;

            for (int i = 0; i < activeState.ButtonStates.Length; i++)
                if (deltaState.ButtonStates[i])
                    return true;

            for (int i = 0; i < activeState.AxisValues.Length; i++)
                if (deltaState.AxisValues[i] != 0)
                    return true;

            for (int i = 0; i < activeState.TouchValues.Length; i++)
                if (deltaState.TouchValues[i] != 0)
                    return true;

            for (int i = 0; i < activeState.ExtraValues.Length; i++)
                if (deltaState.ExtraValues[i] != 0)
                    return true;

            if (deltaState.LeftStickX != 0) return true;
            if (deltaState.LeftStickY != 0) return true;
            if (deltaState.RightStickX != 0) return true;
            if (deltaState.RightStickY != 0) return true;
            if (deltaState.LeftTrigger != 0) return true;
            if (deltaState.RightTrigger != 0) return true;

            if (deltaState.Offset1 != 0) return true;
            if (deltaState.Offset2 != 0) return true;
            if (deltaState.Offset3 != 0) return true;
            if (deltaState.Offset4 != 0) return true;
            if (deltaState.Extra1 != 0) return true;
            if (deltaState.Extra2 != 0) return true;

            if (deltaState.Pressure != 0) return true;
            if (deltaState.Velocity1 != 0) return true;

            if (deltaState.Velocity2 != 0) return true;
            if (deltaState.Velocity3 != 0) return true;
            if (deltaState.Spin1 != 0) return true;
            if (deltaState.Spin2 != 0) return true;
            if (deltaState.RotationZ != 0) return true;
            if (deltaState.RotationY != 0) return true;
            if (deltaState.RotationX != 0) return true;
            if (deltaState.PositionX != 0) return true;
            if (deltaState.PositionY != 0) return true;
            if (deltaState.PositionZ != 0) return true;

            return false;
        }
    }
    
    private partial class DeviceRegistry
    {
        private List<DeviceEntry> entries;
        
        public DeviceRegistry()
        {
            entries = new List<DeviceEntry>();
        }

        /// <summary>
        /// A null device is ignored. Otherwise the device updates at most one existing entry (the
        /// first match) or adds exactly one new entry.
        /// </summary>
        public void Register(JoystickDevice device)
        {
            if (device == null)
                return;

            var count = entries.Count;
            for (var i = 0; i < count; i++)
            {
                // Matching ignores the type identifier, so a device whose persistentGuidHash
                // differs can still claim an existing entry, and that entry's TypeIdentifierGuid
                // is then overwritten with the new hash.
                if (!entries[i].Matches(device, AssignPolicy.IgnoreTypeIdentifier))
                    continue;

                entries[i].RewiredId = device.rewiredId;
                entries[i].InstanceGuid = device.instanceGuid;
                entries[i].TypeIdentifierGuid = device.persistentGuidHash;
                entries[i].LastInputManagerId = device.inputManagerId;
                entries[i].HardwareAxisCount = device.HardwareAxisCount;
                entries[i].HardwareButtonCount = device.ControllerButtonCount;
                entries[i].HardwareHatCount = device.HardwareHatCount;

                // Runs after the entry is refreshed and is given the index of the entry just
                // written, together with the device's ids.
                RemoveMatchingRecords(device.rewiredId, device.instanceGuid, i);

                return;
            }

            // Reached when no entry matches, which includes an empty list, so the first registered
            // device always lands here.
            entries.Add(new DeviceEntry
            {
                RewiredId = device.rewiredId,
                InstanceGuid = device.instanceGuid,
                TypeIdentifierGuid = device.persistentGuidHash,
                LastInputManagerId = device.inputManagerId,
                HardwareAxisCount = device.HardwareAxisCount,
                HardwareButtonCount = device.ControllerButtonCount,
                HardwareHatCount = device.HardwareHatCount
            });

            // The new entry sits at the end of the list, so its index is Count - 1.
            RemoveMatchingRecords(device.rewiredId, device.instanceGuid, entries.Count - 1);
        
        }

        /// <summary>
        /// Returns true on the first entry that matches under the given policy, and false for an
        /// empty list. Unlike Register, it takes no null check of its own.
        /// </summary>
        public bool Contains(JoystickDevice device, AssignPolicy policy)
        {
            var count = entries.Count;
            for (var i = 0; i < count; i++)
                if (entries[i].Matches(device, policy))
                    return true;
            return false;
        }
    }
    #endregion
}
