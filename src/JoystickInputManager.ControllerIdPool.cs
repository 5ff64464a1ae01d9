/*
 * Keeps a pool of joystick identity records (Rewired id, instance GUID, type GUID, last input
 * manager id and hardware axis, button and hat counts), so that a device seen again can be matched
 * to an earlier record. AddOrUpdate writes a joystick into the pool and then prunes records that
 * share its id or instance GUID. Find looks up a record using one of two matching passes.
 * Alongside the pool are a pairing of joystick and device instance, a tracker that reports when a
 * natively read device count changes, and a device kind enumeration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {

    private partial class ControllerIdPool {

        /// <summary>
        /// Ignores null. Otherwise it overwrites the first record that matches by instance GUID, or
        /// appends a new record. Either way, RemoveMatching then leaves that record as the only one
        /// with this Rewired id or instance GUID.
        /// </summary>
        public void AddOrUpdate(JoystickDevice joystick) {
            if (joystick == null) return;

            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                // Matches accepts a record that has the same Rewired id before it checks anything
                // else, so a record with the same id is overwritten here even if its hardware
                // counts or GUID differ.
                if (!entries[i].Matches(joystick, AssignmentPass.ByInstanceGuid)) continue;

                entries[i].rewiredId = joystick.rewiredId;
                entries[i].instanceGuid = joystick.instanceGuid;
                entries[i].typeIdentifierGuid = joystick.hashGuid;
                entries[i].lastInputManagerId = joystick.inputManagerId;
                entries[i].hardwareAxisCount = joystick.HardwareAxisCount;
                entries[i].hardwareButtonCount = joystick.HardwareButtonCount;
                entries[i].hardwareHatCount = joystick.HardwareHatCount;
                RemoveMatching(joystick.rewiredId, joystick.instanceGuid, i);
                return;
            }

            // Example: the pool holds a record with id 3 and GUID G1. A joystick with id 5, GUID
            // G1 and a different axis count fails Matches, so a new record is appended.
            // RemoveMatching then deletes the id 3 record because it shares G1.
            InputSnapshot record = new InputSnapshot();
            record.rewiredId = joystick.rewiredId;
            record.instanceGuid = joystick.instanceGuid;
            record.typeIdentifierGuid = joystick.hashGuid;
            record.lastInputManagerId = joystick.inputManagerId;
            record.hardwareAxisCount = joystick.HardwareAxisCount;
            record.hardwareButtonCount = joystick.HardwareButtonCount;
            record.hardwareHatCount = joystick.HardwareHatCount;
            entries.Add(record);
            RemoveMatching(joystick.rewiredId, joystick.instanceGuid, entries.Count - 1);
        }

        /// <summary>
        /// Returns the first matching record in list order, or null if none matches. The pass only
        /// chooses which GUID is compared once the id check and the count checks have been passed.
        /// </summary>
        public InputSnapshot Find(JoystickDevice joystick, AssignmentPass pass) {
            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                if (entries[i].Matches(joystick, pass)) {
                    return entries[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Walks backward so that RemoveAt never shifts an index still to be visited. Any removal
        /// below keepIndex happens after the kept record has been passed, so that record is never
        /// affected.
        /// </summary>
        private void RemoveMatching(int rewiredId, Guid instanceGuid, int keepIndex) {
            for (int i = entries.Count - 1; i >= 0; i--) {
                if (i == keepIndex) continue;
                if (entries[i].rewiredId == rewiredId || entries[i].instanceGuid == instanceGuid) {
                    entries.RemoveAt(i);
                }
            }
        }

        public override string ToString() {
            string result = "";
            result = result + "Joystick records: " + entries.Count + "\n";
            for (int i = 0; i < entries.Count; i++) {
                result = result + "Record " + i + ":\n";
                result = result + entries[i].ToString() + "\n\n";
            }
            return result;
        }

        public class InputSnapshot {
            public int rewiredId;
            public Guid instanceGuid;
            public Guid typeIdentifierGuid;
            public int lastInputManagerId;
            public int hardwareAxisCount;
            public int hardwareButtonCount;
            public int hardwareHatCount;

            /// <summary>
            /// An equal Rewired id matches on its own. Otherwise all three hardware counts must be
            /// equal. Then the pass compares either instance GUIDs or this record's type GUID
            /// against the joystick's hashGuid. Any other pass value gives false.
            /// </summary>
            public bool Matches(JoystickDevice joystick, AssignmentPass pass) {
                if (joystick.rewiredId == rewiredId) return true;
                if (hardwareAxisCount != joystick.HardwareAxisCount) return false;
                if (hardwareButtonCount != joystick.HardwareButtonCount) return false;
                if (hardwareHatCount != joystick.HardwareHatCount) return false;

                switch (pass) {
                    case AssignmentPass.ByInstanceGuid:
                        return instanceGuid == joystick.instanceGuid;
                    case AssignmentPass.ByTypeGuid:
                        return typeIdentifierGuid == joystick.hashGuid;
                    default:
                        return false;
                }
            }

            public override string ToString() {
                string result = "";
                result = result + "rewiredId = " + rewiredId + "\n";
                result = result + "instanceGuid = " + instanceGuid + "\n";
                result = result + "typeIdentifierGuid = " + typeIdentifierGuid + "\n";
                result = result + "lastInputManagerId = " + lastInputManagerId + "\n";
                result = result + "hardwareAxisCount = " + hardwareAxisCount + "\n";
                result = result + "hardwareButtonCount = " + hardwareButtonCount + "\n";
                result = result + "hardwareHatCount = " + hardwareHatCount + "\n";
                return result;
            }
        }

        public enum AssignmentPass : int {
            ByInstanceGuid = 0,
            ByTypeGuid = 1,
        }
    }

    private class ControllerBatch {
        public JoystickDevice Joystick;
        public DeviceInstanceInfo DeviceInstance;

        public bool IsLinked {
            get {
                return Joystick != null && DeviceInstance != null;
            }
        }

        public ControllerBatch(JoystickDevice joystick, DeviceInstanceInfo deviceInstance) {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// A null list gives an empty list. Only batches with both a joystick and a device instance
        /// contribute, and they keep their order.
        /// </summary>
        public static List<DeviceInstanceInfo> GetDeviceInstances(List<ControllerBatch> batches) {
            if (batches == null) {
                return new List<DeviceInstanceInfo>();
            }
            List<DeviceInstanceInfo> result = new List<DeviceInstanceInfo>();
            for (int i = 0; i < batches.Count; i++) {
                if (batches[i].IsLinked) {
                    result.Add(batches[i].DeviceInstance);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Detects changes in the count returned by CapabilityCatalog.GetDeviceCount, comparing each
    /// read with the value remembered from the previous change.
    /// </summary>
    private class DeviceStateTracker {
        private NativeInterop.NativeStateHeader stateHeader;
        private NativeInterop.NativeStateFactory stateFactory;
        private NativeBuffer buffer;
        private int lastValue;

        public DeviceStateTracker() {
            stateHeader = new NativeInterop.NativeStateHeader() {
                size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
                returnAuthenticated = true,
                returnRemembered = true,
                returnUnknown = false,
                returnConnected = true,
                handle = IntPtr.Zero
            };
            // The buffer is sized from the factory's size, and that same size value is written at
            // offset 0 before any query uses the buffer.
            stateFactory = NativeInterop.NativeStateFactory.Create();
            buffer = new NativeBuffer((int)stateFactory.size);
            buffer.Write(stateFactory.size, 0);
        }

        /// <summary>
        /// Example: lastValue is 2 and the read gives 3, so this returns true and stores 3. The
        /// next read of 3 returns false. On first use lastValue is 0, so a nonzero count reports a
        /// change.
        /// </summary>
        public bool HasChanged() {
            int value = ReadStateValue();
            if (value == lastValue) return false;
            lastValue = value;
            return true;
        }

        /// <summary>
        /// Lets the caller set the baseline, so the next HasChanged compares against this value and
        /// not against the last count read.
        /// </summary>
        public void SetLastValue(int value) {
            lastValue = value;
        }

        /// <summary>
        /// Any exception is turned into a count of 0. A failed read therefore looks like zero
        /// devices, and HasChanged reports it as a change if the previous value was nonzero.
        /// </summary>
        private int ReadStateValue() {
            int value;
            try {
                value = CapabilityCatalog.GetDeviceCount(ref stateHeader, buffer);
            } catch {
                value = 0;
            }
            return value;
        }
    }

    private enum DeviceKind : int {
        Device = 17,
        Mouse = 18,
        Keyboard = 19,
        Joystick = 20,
        Gamepad = 21,
        Driving = 22,
        Flight = 23,
        FirstPerson = 24,
        ControlDevice = 25,
        ScreenPointer = 26,
        Remote = 27,
        Supplemental = 28,
    }
}
