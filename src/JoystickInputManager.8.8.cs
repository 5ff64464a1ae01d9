/*
 * Private helper types for the platform joystick driver. ControllerChangeTracker keeps a list of
 * assignment records and finds or prunes them, matching by Rewired ID or by hardware counts plus
 * an instance or type GUID. ConnectedJoystick pairs a joystick with its device info. IdPool polls
 * a native device-state value and reports when it changes from the last value it saw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

// Platform input device driver
internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {

    #region Private Types

    private partial class ControllerChangeTracker {

        /// <summary>
        /// Returns the first record in list order that matches, or null when none does or the list
        /// is empty. A record with the same Rewired ID matches under either kind, but an earlier
        /// GUID match still wins over a later ID match.
        /// </summary>
        public ControllerAssignment FindRecord(JoystickDevice joystick, ChangeKind matchType) {
            for(int i = 0, count = entries.Count; i < count; i++) {
                if(entries[i].Matches(joystick, matchType)) return entries[i];
            }
            return null;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries not yet visited. A record is removed
        /// if it shares either the ID or the instance GUID, unless it sits at exceptIndex. For
        /// example, with IDs 3, 5, 3, rewiredId 3 and exceptIndex 2, only index 0 is removed. An
        /// exceptIndex of -1 spares none.
        /// </summary>
        private void RemoveRecords(int rewiredId, Guid instanceGuid, int exceptIndex) {
            for(int i = entries.Count - 1; i >= 0; i--) {
                if(i == exceptIndex) continue;
                if(entries[i].RewiredId == rewiredId || entries[i].InstanceGuid == instanceGuid) entries.RemoveAt(i);
            }
        }

        /// <summary>
        /// Builds a multi-line dump: first a count line, then each record under a numbered heading,
        /// separated by blank lines.
        /// </summary>
        public override string ToString() {
            string s = "";
            s += "Joystick records: " + entries.Count + "\n";
            for(int i = 0; i < entries.Count; i++) {
                s += "Record " + i + ":\n";
                s += entries[i].ToString() + "\n\n";
            }
            return s;
        }

        /// <summary>
        /// Stores the identity and hardware counts of an assigned joystick, so that a later device
        /// can be matched back to it.
        /// </summary>
        public class ControllerAssignment {

            /// <summary>
            /// The globally unique Rewired ID for this joystick.
            /// </summary>
            public int RewiredId;

            /// <summary>
            /// Instance GUID of the device.
            /// </summary>
            public Guid InstanceGuid;

            /// <summary>
            /// The type identifier GUID of the device. This guid is not guaranteed to be unique.
            /// </summary>
            public Guid TypeIdentifierGuid;

            /// <summary>
            /// The last Input Manager ID of the device.
            /// </summary>
            public int LastInputManagerId;

            /// <summary>
            /// The number of hardware axes.
            /// </summary>
            public int HardwareAxisCount;

            /// <summary>
            /// The number of hardware buttons.
            /// </summary>
            public int HardwareButtonCount;

            /// <summary>
            /// The number of hardware hats (POVs).
            /// </summary>
            public int HardwareHatCount;

            /// <summary>
            /// An equal Rewired ID matches at once, before any count or GUID check.
            /// </summary>
            public bool Matches(JoystickDevice joystick, ChangeKind matchType) {
                if(joystick.rewiredId == RewiredId) return true; // exact rewired id match

                // Compare hardware info counts
                if(HardwareAxisCount != joystick.HardwareAxisCount) return false;
                if(HardwareButtonCount != joystick.ButtonCount) return false;
                if(HardwareHatCount != joystick.HardwareHatCount) return false;

                // Do GUID matching
                if(matchType == ChangeKind.ByInstanceGuid) return this.InstanceGuid == joystick.instanceGuid;
                // The type GUID is compared against the joystick's hashedGuid.
                if(matchType == ChangeKind.ByTypeGuid) return this.TypeIdentifierGuid == joystick.hashedGuid;
                throw new NotImplementedException(); // never happens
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

        /// <summary>
        /// Chooses which GUID Matches compares once the hardware counts agree.
        /// </summary>
        public enum ChangeKind : int {
            ByInstanceGuid = 0,
            ByTypeGuid = 1,
        }
    }

    private class ConnectedJoystick {
        public JoystickDevice Joystick;
        public DeviceInfo DeviceInstance;

        /// <summary>
        /// True only when both the joystick and its device info are set.
        /// </summary>
        public bool IsValid {
            get { return Joystick != null && DeviceInstance != null; }
        }

        public ConnectedJoystick(JoystickDevice joystick, DeviceInfo deviceInstance) {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// A null list gives an empty list. Entries that are not valid are skipped, so the result
        /// can be shorter than the input.
        /// </summary>
        public static List<DeviceInfo> GetDeviceInstances(List<ConnectedJoystick> joysticks) {
            if(joysticks == null) return new List<DeviceInfo>();
            List<DeviceInfo> result = new List<DeviceInfo>();
            for(int i = 0; i < joysticks.Count; i++) {
                if(joysticks[i].IsValid) result.Add(joysticks[i].DeviceInstance);
            }
            return result;
        }
    }

    /// <summary>
    /// Keeps the native structs and buffer needed to query device state, plus the last state value,
    /// so that changes can be detected between polls.
    /// </summary>
    private class IdPool {
        private NativeInterop.NativeInputInfo inputInfo;
        private NativeInterop.NativeDeviceInfo deviceInfo;
        private NativeBuffer stateBuffer;
        private int lastState;

        public IdPool() {
            // structSize is filled from the marshalled size of the struct.
            inputInfo = new NativeInterop.NativeInputInfo() {
                structSize = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeInputInfo)),
                optionA = true,
                optionB = true,
                optionC = false,
                optionD = true,
                userData = IntPtr.Zero
            };
            deviceInfo = NativeInterop.NativeDeviceInfo.Create();
            // The buffer is sized to the device struct, and its first field is written with that
            // same size.
            stateBuffer = new NativeBuffer((int)deviceInfo.structSize);
            stateBuffer.Write(deviceInfo.structSize, 0);
        }

        /// <summary>
        /// Returns true and stores the new value only when it differs from lastState. Because
        /// lastState starts at 0, a read of 0 on the first call reports no change.
        /// </summary>
        public bool HasStateChanged() {
            int state = ReadState();
            if(state == lastState) return false;
            lastState = state;
            return true;
        }

        /// <summary>
        /// Lets the caller seed the baseline, so the next HasStateChanged compares against this
        /// value.
        /// </summary>
        public void SetLastState(int state) {
            lastState = state;
        }

        /// <summary>
        /// Any exception from the native call reads as state 0, which counts as no change whenever
        /// lastState is also 0.
        /// </summary>
        private int ReadState() {
            try {
                int state = MapLoader.GetDeviceState(ref inputInfo, stateBuffer);
                return state;
            } catch {
                return 0;
            }
        }
    }

    /// <summary>
    /// Values run from 17 to 28, and each name carries its own number.
    /// </summary>
    private enum ControllerKind : int {
        RawCode17 = 17,
        RawCode18 = 18,
        RawCode19 = 19,
        RawCode20 = 20,
        RawCode21 = 21,
        RawCode22 = 22,
        RawCode23 = 23,
        RawCode24 = 24,
        RawCode25 = 25,
        RawCode26 = 26,
        RawCode27 = 27,
        RawCode28 = 28,
    }

    #endregion
}
