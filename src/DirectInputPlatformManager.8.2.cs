/*
 * Holds nested helpers for the platform manager. A joystick state snapshot can copy another one
 * and report whether any current input is non-zero. A record pairs a joystick entry with a device
 * instance. An id allocator keeps per-joystick identity records that incoming joysticks are
 * matched against, by id, hardware counts and a chosen GUID. A tracker polls a native device-state
 * call through structures built once in its constructor and reports when the returned value
 * changes.
 */
using Rewired;
using Rewired.Utils.Classes.Data;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class DirectInputPlatformManager :
    PlatformInputManager,
    IInputStateSink
{

    private partial class JoystickState
    {

        /// <summary>
        /// Calls CopyFrom on Previous and Current instead of reassigning those references, so this
        /// state keeps its own Previous and Current objects.
        /// </summary>
        public void CopyFrom(JoystickState other)
        {
            Timestamp = other.Timestamp;
            Previous.CopyFrom(other.Previous);
            Current.CopyFrom(other.Current);
        }

        /// <summary>
        /// Returns true on the first non-zero value or pressed button in Current, so false means
        /// every checked field is zero and no button is down; Previous is never consulted. Loop
        /// bounds come from the Sample arrays' lengths, so Current's arrays must be at least that
        /// long or indexing throws.
        /// </summary>
        private bool HasPendingInput()
        {
            if (Current.AxisX != 0) return true;
            if (Current.AxisY != 0) return true;
            if (Current.AxisZ != 0) return true;
            if (Current.RotationX != 0) return true;
            if (Current.RotationY != 0) return true;

            for (int i = 0; i < Sample.Sliders.Length; i++)
            {
                if (Current.Sliders[i] != 0) return true;
            }
            for (int i = 0; i < Sample.PointOfViewControllers.Length; i++)
            {
                if (Current.PointOfViewControllers[i] != 0) return true;
            }
            for (int i = 0; i < Sample.Buttons.Length; i++)
            {
                if (Current.Buttons[i]) return true;
            }

            if (Current.VelocityX != 0) return true;
            if (Current.VelocityY != 0) return true;
            if (Current.VelocityZ != 0) return true;
            if (Current.AngularVelocityX != 0) return true;
            if (Current.AngularVelocityY != 0) return true;
            if (Current.AngularVelocityZ != 0) return true;

            for (int i = 0; i < Sample.VelocitySliders.Length; i++)
            {
                if (Current.VelocitySliders[i] != 0) return true;
            }

            if (Current.AccelerationX != 0) return true;
            if (Current.AccelerationY != 0) return true;
            if (Current.AccelerationZ != 0) return true;
            if (Current.AngularAccelerationX != 0) return true;
            if (Current.AngularAccelerationY != 0) return true;
            if (Current.AngularAccelerationZ != 0) return true;

            for (int i = 0; i < Sample.AccelerationSliders.Length; i++)
            {
                if (Current.AccelerationSliders[i] != 0) return true;
            }

            if (Current.ForceX != 0) return true;
            if (Current.ForceY != 0) return true;
            if (Current.ForceZ != 0) return true;
            if (Current.TorqueX != 0) return true;
            if (Current.TorqueY != 0) return true;
            if (Current.TorqueZ != 0) return true;

            for (int i = 0; i < Sample.ForceSliders.Length; i++)
            {
                if (Current.ForceSliders[i] != 0) return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Wraps one HardwareController reference passed in at construction.
    /// </summary>
    private class JoystickHolder
    {

        public HardwareController Joystick;

        public JoystickHolder(HardwareController sdxJoystick)
        {
            Joystick = sdxJoystick;
        }

    }

    private class DeviceRecord
    {

        public JoystickEntry Joystick;
        public IDeviceInstance DeviceInstance;

        /// <summary>
        /// True only when both halves are set; ExtractDeviceInstances relies on it as its filter.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return Joystick != null && DeviceInstance != null;
            }
        }

        public DeviceRecord(JoystickEntry joystick, IDeviceInstance deviceInstance)
        {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// A null list gives an empty list, not null, and incomplete records are skipped in order.
        /// For example, [A complete, B with no device instance, C complete] yields [A's instance,
        /// C's instance].
        /// </summary>
        public static List<IDeviceInstance> ExtractDeviceInstances(List<DeviceRecord> records)
        {
            if (records == null) return new List<IDeviceInstance>();
            List<IDeviceInstance> result = new List<IDeviceInstance>();
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i].IsComplete) result.Add(records[i].DeviceInstance);
            }
            return result;
        }

    }

    private class IdAllocator
    {

        /// <summary>
        /// Chooses which GUID Matches compares once the hardware counts agree.
        /// </summary>
        public enum IdentifierMatchKind
        {
            InstanceGuid = 0,
            TypeGuid
        }

        public class JoystickRecord
        {

            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal rewiredId matches at once, whatever the hardware. Otherwise the axis,
            /// button and hat counts must all agree before any GUID is compared. For example, a
            /// record with 4 axes, 12 buttons and 1 hat matches a joystick with the same counts and
            /// the same instanceGuid under InstanceGuid, but fails at once if the joystick reports
            /// 6 axes. An enum value outside the two cases throws.
            /// </summary>
            public bool Matches(JoystickEntry joystick, IdentifierMatchKind matchKind)
            {
                if (joystick.rewiredId == this.RewiredId) return true;

                if (this.HardwareAxisCount != joystick.hardwareAxisCount)
                {
                    return false;
                }
                if (this.HardwareButtonCount != joystick.ButtonCount)
                {
                    return false;
                }

                if (this.HardwareHatCount != joystick.HatCount) return false;

                if (matchKind == IdentifierMatchKind.InstanceGuid) return this.InstanceGuid == joystick.instanceGuid;
                else if (matchKind == IdentifierMatchKind.TypeGuid) return this.TypeGuid == joystick.hashGuid;
                else throw new NotImplementedException();
            }

            public override string ToString()
            {
                // Produces one "name = value" line per field for diagnostic output.
                string text =
                "" +
                "rewiredId = " + RewiredId + "\n" +
                "instanceGuid = " + InstanceGuid + "\n" +
                "typeIdentifierGuid = " + TypeGuid + "\n" +
                "lastInputManagerId = " + LastInputManagerId + "\n" +
                "hardwareAxisCount = " + HardwareAxisCount + "\n" +
                "hardwareButtonCount = " + HardwareButtonCount + "\n" +
                "hardwareHatCount = " + HardwareHatCount + "\n";
                return text;
            }

        }

        /// <summary>
        /// After each UpdateRecord, no other record shares the updated record's rewiredId or
        /// instanceGuid.
        /// </summary>
        private List<JoystickRecord> Records;

        public IdAllocator()
        {
            Records = new List<JoystickRecord>();
        }

        /// <summary>
        /// A null joystick is ignored. The first record that Matches under InstanceGuid, which
        /// includes any record with the same rewiredId, is overwritten with all current values.
        /// Otherwise a new record is appended. Either way, the rest of the list is then pruned of
        /// clashing records.
        /// </summary>
        public void UpdateRecord(JoystickEntry joystick)
        {
            if (joystick == null) return;

            int count = Records.Count;
            for (int index = 0; index < count; index++)
            {
                if (Records[index].Matches(joystick, IdentifierMatchKind.InstanceGuid))
                {
                    Records[index].RewiredId = joystick.rewiredId;
                    Records[index].InstanceGuid = joystick.instanceGuid;
                    Records[index].TypeGuid = joystick.hashGuid;
                    Records[index].LastInputManagerId = joystick.inputManagerId;
                    Records[index].HardwareAxisCount = joystick.hardwareAxisCount;
                    Records[index].HardwareButtonCount = joystick.ButtonCount;
                    Records[index].HardwareHatCount = joystick.HatCount;
                    // Passing the kept record's index lets the pruning remove stale duplicates
                    // without removing this record.
                    RemoveRecords(joystick.rewiredId, joystick.instanceGuid, index);
                    return;
                }
            }

            // No records found; create a new one
            JoystickRecord record = new JoystickRecord();
            record.RewiredId = joystick.rewiredId;
            record.InstanceGuid = joystick.instanceGuid;
            record.TypeGuid = joystick.hashGuid;
            record.LastInputManagerId = joystick.inputManagerId;
            record.HardwareAxisCount = joystick.hardwareAxisCount;
            record.HardwareButtonCount = joystick.ButtonCount;
            record.HardwareHatCount = joystick.HatCount;
            Records.Add(record);

            // The new record is last, so Count - 1 is the index to keep.
            RemoveRecords(joystick.rewiredId, joystick.instanceGuid, Records.Count - 1);
        }

        /// <summary>
        /// Stops at the first match. Under TypeGuid, several identical devices can match, and list
        /// order decides.
        /// </summary>
        public bool ContainsRecord(JoystickEntry joystick, IdentifierMatchKind matchKind)
        {
            int count = Records.Count;
            for (int index = 0; index < count; index++)
            {
                if (Records[index].Matches(joystick, matchKind))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first matching record, or null when none match, so callers must check for
        /// null.
        /// </summary>
        public JoystickRecord FindRecord(JoystickEntry joystick, IdentifierMatchKind matchKind)
        {
            int count = this.Records.Count;
            for (int index = 0; index < count; index++)
            {
                if (this.Records[index].Matches(joystick, matchKind))
                {
                    return this.Records[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Removes every record, other than the one at skipIndex, whose rewiredId or instanceGuid
        /// equals the given values.
        /// </summary>
        private void RemoveRecords(int rewiredId, Guid instanceGuid, int skipIndex)
        {
            // Iterating from the end means a removal only shifts indexes already visited, so
            // skipIndex still points at the kept record when the loop reaches it.
            for (int index = Records.Count - 1; index >= 0; index--)
            {
                if (index == skipIndex) continue;
                if (Records[index].RewiredId == rewiredId ||
                    Records[index].InstanceGuid == instanceGuid)
                {
                    Records.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Lists the record count, then each record's field dump under its position in the list.
        /// </summary>
        public override string ToString()
        {
            string text = "" +
            "Joystick records: " + Records.Count + "\n";
            for (int i = 0; i < Records.Count; i++)
            {
                text += "Record " + i + ":\n";
                text += Records[i].ToString() + "\n\n";

            }
            return text;
        }

    }

    private class DeviceTracker
    {

        /// <summary>
        /// Reused by every poll, so its settings apply to all reads.
        /// </summary>
        private NativeStructs.NativeDeviceInfo deviceInfo;
        private NativeStructs.NativeDeviceDescriptor deviceDescriptor;
        private NativeBuffer stateBuffer;
        private int lastValue;

        public DeviceTracker()
        {
            // Size is filled from the marshaled struct size for the native call. Attached, present
            // and interface devices are included; hidden ones are not.
            deviceInfo = new NativeStructs.NativeDeviceInfo()
            {
                Size = (uint)Marshal.SizeOf(typeof(NativeStructs.NativeDeviceInfo)),
                IncludeAttached = true,
                IncludePresent = true,
                IncludeHidden = false,
                IncludeInterfaces = true,
                Reserved = IntPtr.Zero
            };
            deviceDescriptor = NativeStructs.NativeDeviceDescriptor.Create();
            // The state buffer is sized from the descriptor and seeded with that size before any
            // read.
            stateBuffer = new NativeBuffer((int)deviceDescriptor.Size);
            stateBuffer.Write(deviceDescriptor.Size, 0);
        }

        /// <summary>
        /// A change is reported only when the read value differs from the stored one, which is then
        /// updated. Before any change or SetLastValue, the baseline is 0, so a first read of 0
        /// reports no change. Because a failed read yields 0, a failure after a non-zero value is
        /// reported as a change.
        /// </summary>
        public bool HasChanged()
        {
            int value = ReadRawState();
            if (value == lastValue) return false;
            lastValue = value;
            return true;
        }

        /// <summary>
        /// Sets the baseline the next HasChanged compares against, for example to suppress a change
        /// report for a value the caller already knows.
        /// </summary>
        public void SetLastValue(int value)
        {
            lastValue = value;
        }

        /// <summary>
        /// Any exception from the native read is swallowed and returned as 0, which is
        /// indistinguishable from a genuine 0 reading.
        /// </summary>
        private int ReadRawState()
        {
            try
            {
                int value = ControllerMapLoader.ReadDeviceState(ref deviceInfo, stateBuffer);
                return value;
            }
            catch
            {
                return 0;
            }
        }

    }
}
