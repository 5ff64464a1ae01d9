/*
 * Holds helper types for the DirectInput platform manager: a poller that reports changes in a
 * queried device count, a holder pairing a joystick with its device instance, and the record list
 * of an assignment mode that matches joysticks by Rewired id, input counts and either instance or
 * type GUID. The poller keeps the last count it saw, so each HasChanged call both compares and
 * updates it, while SetLastValue only seeds it. Records can be tested, enumerated, listed as text,
 * or pruned of others that share a kept record's id or instance GUID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IDirectInputPlatform {

    /// <summary>
    /// Polls a count through DeviceInfoFactory and reports whether it differs from the previous
    /// poll.
    /// </summary>
    private class DeviceIdAllocator {

        private NativeInterop.RawInputDeviceInfo XInputState;
        private NativeInterop.RawInputDeviceInfoFactory XInputGamepadExStruct;
        private Rewired.Utils.Classes.Data.NativeBuffer NativeBuffer;
        private int _packetNumber;

        public DeviceIdAllocator() {
            // Size is set to the marshalled size of the struct, and the flags ask for
            // authenticated, remembered and connected entries but not unknown ones.
            XInputState = new NativeInterop.RawInputDeviceInfo {
                Size = (uint)Marshal.SizeOf(typeof(NativeInterop.RawInputDeviceInfo)),
                returnAuthenticated = true,
                returnRemembered = true,
                returnUnknown = false,
                returnConnected = true,
                handle = global::System.IntPtr.Zero
            };
            XInputGamepadExStruct = NativeInterop.RawInputDeviceInfoFactory.CreateDefaultHeader();
            // The buffer is sized to the header's Size, and that same value is written at offset
            // 0, so the buffer begins with its own size.
            NativeBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)XInputGamepadExStruct.Size);
            NativeBuffer.Write(XInputGamepadExStruct.Size, 0);
        }

        /// <summary>
        /// A change is reported once: with 2 stored and a query returning 3, this returns true and
        /// stores 3, and a next query returning 3 gives false. The stored value starts at 0, so
        /// without SetLastValue a first nonzero count reports a change.
        /// </summary>
        public bool HasChanged() {
            var state = GetState();
            var result = state != _packetNumber;
            _packetNumber = state;
            return result;
        }

        /// <summary>
        /// Seeds the stored count so the next HasChanged compares against this value.
        /// </summary>
        public void SetLastValue(int state) {
            _packetNumber = state;
        }

        private int GetState() {
            // Any exception from the query is swallowed and reads as a count of 0, which
            // HasChanged then treats like any other count.
            try {
                int result = DeviceInfoFactory.GetDeviceCount(ref XInputState, NativeBuffer);
                return result;
            } catch {
                return 0;
            }
        }
    }
    private enum DeviceKind {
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

    /// <summary>
    /// Wrapper for <see cref="DirectDevice"/>
    /// </summary>
    private class JoystickHolder {
        public DirectDevice Handle;

        public JoystickHolder(DirectDevice sdxJoystick) {
            Handle = sdxJoystick;
        }
    }
    private class ControllerInfo {
        public JoystickDevice Joystick;
        public DeviceInstance DeviceInstance;
        /// <summary>
        /// An entry is usable only when both references are set, and ExtractDeviceInstances uses
        /// this to skip partial entries.
        /// </summary>
        public bool IsValid { get { return Joystick != null && DeviceInstance != null; } }

        public ControllerInfo(JoystickDevice joystick, DeviceInstance deviceInstance) {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// Returns a new list even for null input, keeping input order and dropping entries that
        /// are not valid.
        /// </summary>
        public static List<DeviceInstance> ExtractDeviceInstances(List<ControllerInfo> sdxJoysticks) {
            if(sdxJoysticks == null) return new List<DeviceInstance>();
            List<DeviceInstance> hardwareModels = new List<DeviceInstance>();
            for(int i = 0; i < sdxJoysticks.Count; i++) {
                if(!sdxJoysticks[i].IsValid) continue;
                hardwareModels.Add(sdxJoysticks[i].DeviceInstance);
            }
            return hardwareModels;
        }
    }
    private partial class DeviceAssignmentMode {

        /// <summary>
        /// Returns true if any record matches the joystick
        /// </summary>
        public bool HasMatchingRecord(JoystickDevice joystick, MatchMode mode) {
            for(int i = 0, L = entries.Count; i < L; i++) if(entries[i].Matches(joystick, mode)) return true;
            return false;
        }
        public IEnumerable<InputRecord> EnumerateMatchingRecords(JoystickDevice joystick, MatchMode mode) {
            for(int i = 0, L = entries.Count; i < L; i++) {
                if(entries[i].Matches(joystick, mode)) yield return entries[i];
            }
        }

        private void RemoveConflictingRecords(int rewiredId, Guid instanceGuid, int keepIndex) {
            // Walks backwards so RemoveAt only shifts entries already visited; every removal
            // before reaching keepIndex lies above it, so keepIndex still names the same record
            // when it is skipped. A keepIndex outside the list removes every record that shares
            // the id or the GUID.
            for(int i = entries.Count - 1; i >= 0; i--) {
                if(i == keepIndex) continue;
                if(entries[i].RewiredId == rewiredId || entries[i].InstanceGuid == instanceGuid) {
                    entries.RemoveAt(i);
                }
            }
        }

        public override string ToString() {
            string text = "";
            string previous = text;
            // The text is a header with the record count, then each record numbered from 0, with
            // blank lines between records.
            text = previous + "Joystick records: " + entries.Count + "\n";
            for(int i = 0; i < entries.Count; i++) {
                previous = text;
                text = previous + "Record " + i + ":\n" + entries[i].ToString() + "\n\n";
            }
            return text;
        }

        public class InputRecord {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// Returns true if <see cref="JoystickDevice"/> matches this record
            /// </summary>
            public bool Matches(JoystickDevice joystick, MatchMode mode) {
                // A matching Rewired id accepts the record before any count or GUID check, so the
                // mode does not matter in that case.
                if(joystick.rewiredId == RewiredId) return true;
                // Otherwise the axis, button and hat counts must all equal the joystick's, and any
                // mismatch rejects before the GUID comparison.
                if(HardwareAxisCount != joystick.BaseAxisCount) return false;
                if(HardwareButtonCount != joystick.BaseButtonCount) return false;
                if(HardwareHatCount != joystick.HatCount) return false;
                if(mode == MatchMode.ByInstanceGuid) {
                    return (InstanceGuid == joystick.instanceGuid);
                }
                if(mode == MatchMode.ByTypeIdentifier) {
                    return (TypeIdentifierGuid == joystick.StableGuid);
                }
                // Only the two defined MatchMode values are handled; any other value cast to
                // MatchMode throws, though only after the counts have matched.
                throw new ArgumentOutOfRangeException("mode");
            }

            public override string ToString() {
                string s = "";
                s = s + "rewiredId = " + RewiredId + "\n";
                s = s + "instanceGuid = " + InstanceGuid + "\n";
                s = s + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                s = s + "lastInputManagerId = " + LastInputManagerId + "\n";
                s = s + "hardwareAxisCount = " + HardwareAxisCount + "\n";
                s = s + "hardwareButtonCount = " + HardwareButtonCount + "\n";
                s = s + "hardwareHatCount = " + HardwareHatCount + "\n";
                return s;
            }
        }
        public enum MatchMode {
            ByInstanceGuid = 0,
            ByTypeIdentifier = 1,
        }
    }
}
