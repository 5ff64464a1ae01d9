/*
 * Holds two nested helpers of the joystick input manager. DeltaCalculator turns a previous and a
 * current input snapshot into a per-field change record: ApplyDelta fills deltaState, asks
 * HasAnyDelta whether anything moved, and only then stamps pendingTime and moves previousState up
 * to the current snapshot. AccumulateFrom takes over another calculator's timing, baseline and
 * deltas. ControllerIdAllocator keeps a list of ControllerMatch records for controllers it has
 * seen. RecordMapping refreshes the first record that matches a controller by instance GUID, or
 * appends a new one, and then calls RemoveRecords with that record's index; ContainsMapping
 * reports whether any record matches under a chosen scope.
 */
using System.Collections.Generic;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource
{
    private partial class DeltaCalculator
    {
        /// <summary>
        /// Every delta is current minus previous. The loops take their bounds from currentState's
        /// arrays, so the matching arrays in deltaState and previousState must be at least as long,
        /// or indexing throws IndexOutOfRangeException.
        /// </summary>
        public void ApplyDelta(double time)
        {
            // lastUpdateTime is set on every call, even when nothing changed, unlike pendingTime
            // below.
            lastUpdateTime = time;
            // Example: with a previous PrimaryX of 0.25 and a current one of 0.75, the delta is
            // 0.5. The copy at the end then makes the previous value 0.75, so calling again with
            // unchanged input gives 0.
            deltaState.PrimaryX = currentState.PrimaryX - previousState.PrimaryX;
            deltaState.PrimaryY = currentState.PrimaryY - previousState.PrimaryY;
            deltaState.PrimaryZ = currentState.PrimaryZ - previousState.PrimaryZ;
            deltaState.SecondaryX = currentState.SecondaryX - previousState.SecondaryX;
            deltaState.SecondaryY = currentState.SecondaryY - previousState.SecondaryY;
            deltaState.SecondaryZ = currentState.SecondaryZ - previousState.SecondaryZ;
            for (int i = 0; i < currentState.Axes.Length; i++)
            {
                deltaState.Axes[i] = currentState.Axes[i] - previousState.Axes[i];
            }
            for (int i = 0; i < currentState.Hats.Length; i++)
            {
                deltaState.Hats[i] = currentState.Hats[i] - previousState.Hats[i];
            }
            for (int i = 0; i < currentState.ButtonStates.Length; i++)
            {
                // Buttons are booleans, so their delta is a changed flag rather than a difference.
                // Both released-to-pressed and pressed-to-released give true, and an unchanged
                // button gives false.
                deltaState.ButtonStates[i] = !(currentState.ButtonStates[i] == previousState.ButtonStates[i]);
            }
            deltaState.TouchX = currentState.TouchX - previousState.TouchX;
            deltaState.TouchY = currentState.TouchY - previousState.TouchY;
            deltaState.TiltX = currentState.TiltX - previousState.TiltX;
            deltaState.TiltY = currentState.TiltY - previousState.TiltY;
            deltaState.TiltZ = currentState.TiltZ - previousState.TiltZ;
            deltaState.GyroPitch = currentState.GyroPitch - previousState.GyroPitch;
            for (int i = 0; i < currentState.StickAxes.Length; i++)
            {
                deltaState.StickAxes[i] = currentState.StickAxes[i] - previousState.StickAxes[i];
            }
            deltaState.Extra1 = currentState.Extra1 - previousState.Extra1;
            deltaState.Extra2 = currentState.Extra2 - previousState.Extra2;
            deltaState.Extra3 = currentState.Extra3 - previousState.Extra3;
            deltaState.Extra4 = currentState.Extra4 - previousState.Extra4;
            deltaState.GyroX = currentState.GyroX - previousState.GyroX;
            deltaState.GyroY = currentState.GyroY - previousState.GyroY;
            for (int i = 0; i < currentState.AnalogAxes.Length; i++)
            {
                deltaState.AnalogAxes[i] = currentState.AnalogAxes[i] - previousState.AnalogAxes[i];
            }
            deltaState.AccelX = currentState.AccelX - previousState.AccelX;
            deltaState.AccelY = currentState.AccelY - previousState.AccelY;
            deltaState.AccelZ = currentState.AccelZ - previousState.AccelZ;
            deltaState.MagnetX = currentState.MagnetX - previousState.MagnetX;
            deltaState.MagnetY = currentState.MagnetY - previousState.MagnetY;
            deltaState.MagnetZ = currentState.MagnetZ - previousState.MagnetZ;
            for (int i = 0; i < currentState.TouchAxes.Length; i++)
            {
                deltaState.TouchAxes[i] = currentState.TouchAxes[i] - previousState.TouchAxes[i];
            }
            // Checks the deltas only after every field has been filled in, so the result covers
            // all sensors, axes and buttons.
            hasPendingDelta = HasAnyDelta();
            // When nothing changed, the previous and current snapshots already agree on every
            // field, so skipping the copy loses nothing, and pendingTime keeps the time of the
            // last real change.
            if (!hasPendingDelta)
            {
                return;
            }
            pendingTime = time;
            // The baseline moves only after the deltas are computed. Copying earlier would make
            // current minus previous zero everywhere, and the next call would measure change
            // against this snapshot's values twice.
            previousState.CopyFrom(currentState);
        }

        /// <summary>
        /// Overwrites rather than sums: this calculator takes the other's lastUpdateTime, baseline
        /// and deltas. Its own currentState, pendingTime and hasPendingDelta are left as they were.
        /// </summary>
        public void AccumulateFrom(JoystickInputManager.DeltaCalculator other)
        {
            lastUpdateTime = other.lastUpdateTime;
            previousState.CopyFrom(other.previousState);
            deltaState.CopyFrom(other.deltaState);
        }

        /// <summary>
        /// Checks fields in the same order ApplyDelta fills them and returns true at the first
        /// nonzero delta or set button flag. It returns false only when every scalar, array element
        /// and button flag is zero or false. Array loops are bounded by currentState's lengths, as
        /// in ApplyDelta.
        /// </summary>
        private bool HasAnyDelta()
        {
            if (deltaState.PrimaryX != 0)
            {
                return true;
            }
            if (deltaState.PrimaryY != 0)
            {
                return true;
            }
            if (deltaState.PrimaryZ != 0)
            {
                return true;
            }
            if (deltaState.SecondaryX != 0)
            {
                return true;
            }
            if (deltaState.SecondaryY != 0)
            {
                return true;
            }
            if (deltaState.SecondaryZ != 0)
            {
                return true;
            }
            for (int i = 0; i < currentState.Axes.Length; i++)
            {
                if (deltaState.Axes[i] != 0)
                {
                    return true;
                }
            }
            for (int i = 0; i < currentState.Hats.Length; i++)
            {
                if (deltaState.Hats[i] != 0)
                {
                    return true;
                }
            }
            for (int i = 0; i < currentState.ButtonStates.Length; i++)
            {
                if (deltaState.ButtonStates[i])
                {
                    return true;
                }
            }
            if (deltaState.TouchX != 0)
            {
                return true;
            }
            if (deltaState.TouchY != 0)
            {
                return true;
            }
            if (deltaState.TiltX != 0)
            {
                return true;
            }
            if (deltaState.TiltY != 0)
            {
                return true;
            }
            if (deltaState.TiltZ != 0)
            {
                return true;
            }
            if (deltaState.GyroPitch != 0)
            {
                return true;
            }
            for (int i = 0; i < currentState.StickAxes.Length; i++)
            {
                if (deltaState.StickAxes[i] != 0)
                {
                    return true;
                }
            }
            if (deltaState.Extra1 != 0)
            {
                return true;
            }
            if (deltaState.Extra2 != 0)
            {
                return true;
            }
            if (deltaState.Extra3 != 0)
            {
                return true;
            }
            if (deltaState.Extra4 != 0)
            {
                return true;
            }
            if (deltaState.GyroX != 0)
            {
                return true;
            }
            if (deltaState.GyroY != 0)
            {
                return true;
            }
            for (int i = 0; i < currentState.AnalogAxes.Length; i++)
            {
                if (deltaState.AnalogAxes[i] != 0)
                {
                    return true;
                }
            }
            if (deltaState.AccelX != 0)
            {
                return true;
            }
            if (deltaState.AccelY != 0)
            {
                return true;
            }
            if (deltaState.AccelZ != 0)
            {
                return true;
            }
            if (deltaState.MagnetX != 0)
            {
                return true;
            }
            if (deltaState.MagnetY != 0)
            {
                return true;
            }
            if (deltaState.MagnetZ != 0)
            {
                return true;
            }
            for (int i = 0; i < currentState.TouchAxes.Length; i++)
            {
                if (deltaState.TouchAxes[i] != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    private partial class ControllerIdAllocator
    {
        /// <summary>
        /// One ControllerMatch per remembered controller, searched linearly in insertion order by
        /// both public methods.
        /// </summary>
        private List<JoystickInputManager.ControllerIdAllocator.ControllerMatch> Records;

        public ControllerIdAllocator()
        {
            // Starts empty, so ContainsMapping returns false until RecordMapping has added
            // something.
            Records = new List<JoystickInputManager.ControllerIdAllocator.ControllerMatch>();
        }

        /// <summary>
        /// A null controller is ignored and leaves the list unchanged.
        /// </summary>
        public void RecordMapping(JoystickInputManager.JoystickController controller)
        {
            if (controller == null)
            {
                return;
            }
            int count = Records.Count;
            for (int i = 0; i < count; i++)
            {
                // Lookup here always uses the InstanceGuid scope. Only the first matching record
                // is refreshed, because the method returns right after it.
                if (!Records[i].Matches(controller, JoystickInputManager.ControllerIdAllocator.IdScope.InstanceGuid))
                {
                    continue;
                }
                // Overwrites every stored field with the controller's current values, including
                // its id and hardware counts. hashedGuid fills TypeIdentifierGuid and ButtonCount2
                // fills HardwareButtonCount.
                Records[i].RewiredId = controller.rewiredId;
                Records[i].InstanceGuid = controller.instanceGuid;
                Records[i].TypeIdentifierGuid = controller.hashedGuid;
                Records[i].LastInputManagerId = controller.inputManagerId;
                Records[i].HardwareAxisCount = controller.HardwareAxisCount;
                Records[i].HardwareButtonCount = controller.ButtonCount2;
                Records[i].HardwareHatCount = controller.HardwareHatCount;
                // Passes the controller's rewiredId and instanceGuid together with the index of
                // the record just refreshed.
                RemoveRecords(controller.rewiredId, controller.instanceGuid, i);
                return;
            }
            // No record matched by instance GUID, so a new one is built from the same controller
            // fields and appended.
            List<JoystickInputManager.ControllerIdAllocator.ControllerMatch> records = Records;
            ControllerMatch record = new ControllerMatch();
            record.RewiredId = controller.rewiredId;
            record.InstanceGuid = controller.instanceGuid;
            record.TypeIdentifierGuid = controller.hashedGuid;
            record.LastInputManagerId = controller.inputManagerId;
            record.HardwareAxisCount = controller.HardwareAxisCount;
            record.HardwareButtonCount = controller.ButtonCount2;
            record.HardwareHatCount = controller.HardwareHatCount;
            records.Add(record);
            // After Add, Records.Count - 1 is the new record's index; with three earlier records
            // it is 3.
            RemoveRecords(controller.rewiredId, controller.instanceGuid, Records.Count - 1);
        }

        /// <summary>
        /// The scope decides which identity Matches compares, so one controller can match under one
        /// scope and not another. The search stops at the first match and returns false for an
        /// empty list.
        /// </summary>
        public bool ContainsMapping(JoystickInputManager.JoystickController controller, JoystickInputManager.ControllerIdAllocator.IdScope scope)
        {
            int count = Records.Count;
            for (int i = 0; i < count; i++)
            {
                if (Records[i].Matches(controller, scope))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
