/*
 * Holds private helper types for the joystick manager. A registry keeps remembered device records:
 * FilterRecords returns the records that Matches accepts for a joystick under an assignment mode,
 * and RemoveMatchingRecords deletes records that share a Rewired id or instance guid. Other
 * helpers pair joysticks with device instances and hold an input device. A notifier keeps the last
 * state id it read between calls, so HasStateChanged reports each change only once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IInputSource2 {

    #region Private Classes

    private enum DeviceHandle {
        Code17 = 17,
        Code18 = 18,
        Code19 = 19,
        Code20 = 20,
        Code21 = 21,
        Code22 = 22,
        Code23 = 23,
        Code24 = 24,
        Code25 = 25,
        Code26 = 26,
        Code27 = 27,
        Code28 = 28,
    }

    private partial class DeviceRegistry {

        public class DeviceEntry {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal Rewired id accepts at once, before any other check. Otherwise all three
            /// stored hardware fields must equal the joystick's values, and then the mode picks
            /// which guid decides the match.
            /// </summary>
            public bool Matches(JoystickDevice joystick, AssignmentMode by) {
                if(joystick.rewiredId == RewiredId) return true; // rewiredIds are equal
                if(HardwareAxisCount != joystick.vendorId) return false;
                if(HardwareButtonCount != joystick.ControllerButtonCount) return false;
                if(HardwareHatCount != joystick.ControllerHatCount) return false;
                switch(by) {
                    case AssignmentMode.InstanceGuid:
                        return InstanceGuid == joystick.instanceGuid;
                    case AssignmentMode.TypeIdentifier:
                        return TypeIdentifierGuid == joystick.hashGuid;
                    // Only the two AssignmentMode values are handled, so a value cast from any
                    // other integer throws.
                    default: throw new ArgumentOutOfRangeException("by");
                }
            }

            public override string ToString() {
                string s = "";
                s += "rewiredId = " + RewiredId + "\n";
                s += "instanceGuid = " + InstanceGuid + "\n";
                s += "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                s += "lastInputManagerId = " + LastInputManagerId + "\n";
                s += "hardwareAxisCount = " + HardwareAxisCount + "\n";
                s += "hardwareButtonCount = " + HardwareButtonCount + "\n";
                s += "hardwareHatCount = " + HardwareHatCount + "\n";
                return s;
            }
        }

        public enum AssignmentMode {
            InstanceGuid = 0,
            TypeIdentifier = 1,
        }

        /// <summary>
        /// Records are yielded lazily, so nothing is read until the caller enumerates, and
        /// Devices.Count is read once when enumeration begins.
        /// </summary>
        public IEnumerable<DeviceEntry> FilterRecords(JoystickDevice joystick, AssignmentMode mode) {
            int count = Devices.Count;
            for(int i = 0; i < count; i++) {
                var rec = Devices[i];
                if(rec.Matches(joystick, mode)) yield return rec;
            }
        }

        /// <summary>
        /// Walks backward so that RemoveAt only shifts records that were already visited. For the
        /// same reason ignoreIndex keeps pointing at the same record: with 5 records and
        /// ignoreIndex 2, removing index 4 or 3 leaves index 2 in place.
        /// </summary>
        private void RemoveMatchingRecords(int rewiredId, Guid joystickGuid, int ignoreIndex) {
            for(int i = Devices.Count - 1; i >= 0; i--) {
                if(i == ignoreIndex) continue;
                // A record is removed if either the id or the guid matches. Both do not need to
                // match.
                if(Devices[i].RewiredId == rewiredId || Devices[i].InstanceGuid == joystickGuid) {
                    Devices.RemoveAt(i);
                }
            }
        }

        public override string ToString() {
            string s = "";
            s += "Joystick records: " + Devices.Count + "\n";
            for(int i = 0; i < Devices.Count; i++) {
                s += "Record " + i + ":\n";
                s += Devices[i].ToString() + "\n\n";
            }
            return s;
        }
    }

    private class JoystickDeviceEntry {

        public JoystickDevice Joystick;
        public DeviceInstance Device;

        /// <summary>
        /// Only complete entries, with both a joystick and a device instance, are used by
        /// CollectDevices.
        /// </summary>
        public bool IsComplete { get { return Joystick != null && Device != null; } }

        public JoystickDeviceEntry(JoystickDevice joystick, DeviceInstance deviceInstance) {
            Joystick = joystick;
            Device = deviceInstance;
        }

        public static List<DeviceInstance> CollectDevices(List<JoystickDeviceEntry> entries) {
            // Null input gives a new empty list, not null, so callers can iterate the result
            // without a check.
            if(entries == null) return new List<DeviceInstance>();
            List<DeviceInstance> devices = new List<DeviceInstance>();
            for(int i = 0; i < entries.Count; i++) {
                if(entries[i].IsComplete) devices.Add(entries[i].Device);
            }
            return devices;
        }
    }

    private class JoystickHolder {

        public InputDevice Device;

        public JoystickHolder(InputDevice sdxJoystick) {
            Device = sdxJoystick;
        }
    }

    private class JoystickNotifier {

        private MMDeviceEnumerator.RawDeviceInfo RawState;
        private MMDeviceEnumerator.RawDeviceInfoFactory DeviceInfo;
        private NativeBuffer StateBuffer;
        private int LastStateId;

        public JoystickNotifier() {
            RawState = new MMDeviceEnumerator.RawDeviceInfo() {
                pUnkId = (uint)Marshal.SizeOf(typeof(MMDeviceEnumerator.RawDeviceInfo)),
                isInterfaceNull = true,
                result_hr = true,
                result = false,
                result_se = true,
                pInterface = IntPtr.Zero
            };
            DeviceInfo = MMDeviceEnumerator.RawDeviceInfoFactory.NullAudioMeterInfo();
            StateBuffer = new NativeBuffer((int)DeviceInfo.pUnkId);
            // Writes the pUnkId value from the factory info at offset 0 of the buffer, which was
            // sized from that same value.
            StateBuffer.Write(DeviceInfo.pUnkId, 0);
        }

        public bool HasStateChanged() {
            var hash = ReadStateId();
            // LastStateId starts at 0, so a first read that returns 0 reports no change.
            if(hash == LastStateId) return false;
            LastStateId = hash;
            return true;
        }

        /// <summary>
        /// Lets a caller restore an earlier id, so the next HasStateChanged compares against that
        /// id and not the last one read.
        /// </summary>
        public void ResetLastStateId(int prevHash) {
            LastStateId = prevHash;
        }

        private int ReadStateId() {
            try {
                int hash = ControllerLookup.GetPeakValuesHash(ref RawState, StateBuffer);
                return hash;
            } catch {
                return 0;
            }
        }
    }

    #endregion
}
