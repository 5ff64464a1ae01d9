/*
 * Keeps the joystick-side bookkeeping for the input manager. ControllerRegistry holds
 * ControllerRecord entries and matches them against a BridgedJoystick either by instance or by
 * type identifier. DeviceChangeTracker polls a native device-state value and reports when it
 * differs from the last stored one. DeviceInfo pairs a joystick with its identity and can gather
 * the identities of complete pairs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputSource2 {

    private partial class ControllerRegistry {

        /// <summary>
        /// Returns the records which match the specified joystick in the specified assignment mode
        /// </summary>
        /// <param name="joystick">Joystick to match.</param>
        /// <param name="mode">How the identity of the joystick is compared.</param>
        public IEnumerable<ControllerRecord> GetMatchingRecords(BridgedJoystick joystick, AssignmentMode mode) {
            // Runs lazily, so nothing is evaluated until the caller enumerates. The count is read
            // once at that point, so records appended during enumeration are not visited.
            int count = Entries.Count;
            for (int r1 = 0; r1 < count; r1++) {
                if (Entries[r1].Matches(joystick, mode)) yield return Entries[r1];
            }
        }

        /// <summary>
        /// Removes all records with the specified Rewired id or instance guid, except the record at the specified index
        /// </summary>
        private void RemoveRecords(int rewiredId, Guid instanceGuid, int foundAtIndex) {
            // Walks backward so each RemoveAt only shifts entries already checked. That keeps r
            // comparable with foundAtIndex, which is an index from before any removal.
            for (int r = Entries.Count - 1; r >= 0; r--) {
                if (r == foundAtIndex) continue; // keep the original record
                // Removes the record if either identifier matches. With id 3 and guid G, records
                // (3, X) and (5, G) are removed and (5, X) is kept.
                if (Entries[r].RewiredId != rewiredId && Entries[r].InstanceGuid != instanceGuid) continue;
                Entries.RemoveAt(r);
            }
        }

        public override string ToString() {
            string retString = "";
            retString += "Joystick records: " + Entries.Count + "\n";
            for (int i = 0; i < Entries.Count; i++) {
                retString += "Record " + i + ":\n";
                retString += Entries[i].ToString() + "\n\n";
            }
            return retString;
        }

        /// <summary>
        /// Stores one known controller's identity together with the hardware element counts used by
        /// Matches.
        /// </summary>
        public class ControllerRecord {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal Rewired id matches at once, whatever the counts or mode. Otherwise the
            /// axis, button and hat counts must all be equal before the guid for the chosen mode is
            /// compared. For example, a record with 4 axes never matches a joystick with 6 axes by
            /// guid alone.
            /// </summary>
            public bool Matches(BridgedJoystick joystick, AssignmentMode queryType) {
                if (RewiredId == joystick.rewiredId) return true;
                if (HardwareAxisCount != joystick.BaseAxisCount) return false;
                if (HardwareButtonCount != joystick.BaseButtonCount) return false;
                if (HardwareHatCount != joystick.HatCount) return false;
                switch (queryType) {
                    case AssignmentMode.ByInstance: return InstanceGuid == joystick.instanceGuid;
                    case AssignmentMode.ByTypeIdentifier: return TypeIdentifierGuid == joystick.PersistentGuidHash;
                    // Any mode value other than the two defined members, such as
                    // (AssignmentMode)2, throws instead of returning false.
                    default: throw new NotImplementedException();
                }
            }

            public override string ToString() {
                string retString = "";
                retString += "rewiredId = " + RewiredId + "\n";
                retString += "instanceGuid = " + InstanceGuid + "\n";
                retString += "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                retString += "lastInputManagerId = " + LastInputManagerId + "\n";
                retString += "hardwareAxisCount = " + HardwareAxisCount + "\n";
                retString += "hardwareButtonCount = " + HardwareButtonCount + "\n";
                retString += "hardwareHatCount = " + HardwareHatCount + "\n";
                return retString;
            }
        }

        public enum AssignmentMode {
            ByInstance = 0,
            ByTypeIdentifier = 1,
        }
    }

    ///////////////////
    // INTERNAL TYPES
    ///////////////////

    private class DeviceChangeTracker {

        /// <summary>
        /// Passed by ref on every read, so the same struct instance is reused across queries.
        /// </summary>
        private NativeStructs.QueryParams nativeState;
        private NativeStructs.StateHeader stateInfo;
        private Rewired.Utils.Classes.Data.NativeBuffer buffer;
        private int lastValue;

        public DeviceChangeTracker() {
            this.nativeState = new NativeStructs.QueryParams() {
                cbSize = (uint)Marshal.SizeOf(typeof(NativeStructs.QueryParams)),
                flag1 = true,
                flag2 = true,
                flag3 = false,
                flag4 = true,
                data = IntPtr.Zero,
            };
            // The buffer is sized from the header's cbSize, and that size is written at offset 0
            // once here. Every later query reuses the buffer with that prefix in place.
            this.stateInfo = NativeStructs.StateHeader.Create();
            this.buffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)this.stateInfo.cbSize);
            this.buffer.Write(this.stateInfo.cbSize, 0);
        }

        /// <summary>
        /// Reads the current value and returns true if it has changed since the last call
        /// </summary>
        public bool HasChanged() {
            // Before any SetLastValue call the baseline is 0. A failed read also yields 0, so a
            // failure after a nonzero reading counts as a change and stores 0.
            int newValue = ReadCurrentValue();
            if(newValue == lastValue) {
                return false;
            }
            else {
                lastValue = newValue;
                return true;
            }
        }

        /// <summary>
        /// Sets the value that the next reading is compared against.
        /// </summary>
        /// <param name="newState">New value.</param>
        public void SetLastValue(int newState) {
            // Seeds the baseline without a read, so the next HasChanged reports a change only if
            // the native value differs from this one.
            lastValue = newState;
        }

        // Reads the current value through the native call; returns 0 on failure
        private int ReadCurrentValue() {
            // Any exception from the native call is swallowed and turned into 0.
            try {
                int value = NativeMethods.QueryDeviceState(ref this.nativeState, this.buffer);
                return value;
            }
            catch {
                return 0;
            }
        }
    }

    private class DeviceInfo {

        public BridgedJoystick Joystick;
        public JoystickIdentity DeviceInstance;

        /// <summary>
        /// Requires both references to be non-null.
        /// </summary>
        public bool IsComplete { get { return Joystick != null && DeviceInstance != null; } }

        public DeviceInfo(BridgedJoystick joystick, JoystickIdentity deviceInstance) {
            this.Joystick = joystick;
            this.DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// Returns a new list in input order on every call, including an empty one for null input,
        /// so callers can modify it freely.
        /// </summary>
        public static List<JoystickIdentity> ExtractDeviceInstances(List<DeviceInfo> list) {
            // Get a list of all device instances of the complete entries
            if(list == null) return new List<JoystickIdentity>();
            List<JoystickIdentity> retList = new List<JoystickIdentity>();
            for(int i = 0; i < list.Count; i++) {
                if(!list[i].IsComplete) continue;
                retList.Add(list[i].DeviceInstance);
            }
            return retList;
        }
    }

    /// <summary>
    /// Members carry explicit values 17 through 28, so casts between this enum and int use those
    /// numbers directly.
    /// </summary>
    private enum JoystickElementCode {
        Element17 = 17,
        Element18 = 18,
        Element19 = 19,
        Element20 = 20,
        Element21 = 21,
        Element22 = 22,
        Element23 = 23,
        Element24 = 24,
        Element25 = 25,
        Element26 = 26,
        Element27 = 27,
        Element28 = 28
    }
}
