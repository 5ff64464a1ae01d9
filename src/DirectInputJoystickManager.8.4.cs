/*
 * Helper types for a DirectInput joystick manager. DeviceState keeps the pendingEvents list of
 * BufferedEvent snapshots, each holding a device's Rewired id, its two guids, the last input
 * manager id and its axis, button and hat counts. Upsert refreshes or adds a snapshot and then
 * prunes any other entry that shares its id or instance guid, so Contains and Find can look a
 * device up by instance guid or type guid. JoystickDevice pairs a handler with its native device.
 * DeviceDetector polls a native device query and reports when the returned value differs from the
 * last one.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IHidInputHost {

    private partial class DeviceState {

        /// <summary>
        /// Copies a device's identity and control layout so a device seen again later can be
        /// recognised by comparison.
        /// </summary>
        public class BufferedEvent {

            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal rewiredId matches at once, whatever the counts or guids. Otherwise the
            /// axis, button and hat counts must all be equal before any guid is compared. For
            /// example, a snapshot with id 3 and a device with id 5 and the same counts match under
            /// ByInstanceGuid only if their instance guids are equal.
            /// </summary>
            public bool Matches(HardwareJoystickHandler device, MatchMode identifierType) {
                if(device.rewiredId == RewiredId) return true;
                if(HardwareAxisCount != device.rawAxisCount) return false;
                if(HardwareButtonCount != device.ButtonCount) return false;
                if(HardwareHatCount != device.HatCount) return false;

                // Verify an identifying characteristic matches

                if(identifierType == MatchMode.ByInstanceGuid) {
                    return InstanceGuid == device.instanceGuid;
                } else if(identifierType == MatchMode.ByTypeGuid) {
                    // The type guid is compared against the device's contentHash, the same value
                    // Upsert stores into TypeIdentifierGuid.
                    return TypeIdentifierGuid == device.contentHash;
                } else {
                    // Any other value throws, including an integer cast to MatchMode that is not
                    // defined.
                    throw new ArgumentOutOfRangeException("identifierType");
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

        public enum MatchMode {
            ByInstanceGuid = 0,
            ByTypeGuid = 1,
        }

        /// <summary>
        /// A null record is ignored. Matching by instance guid also accepts an equal rewiredId, so
        /// a device that comes back with a new instance guid but the same id overwrites its old
        /// entry.
        /// </summary>
        public void Upsert(HardwareJoystickHandler record) {
            if(record == null) return;

            // Look for an existing record matching the instance guid
            int c = pendingEvents.Count;
            for(int i = 0; i < c; i++) {
                if(!pendingEvents[i].Matches(record, MatchMode.ByInstanceGuid)) continue;
                pendingEvents[i].RewiredId = record.rewiredId;
                pendingEvents[i].InstanceGuid = record.instanceGuid;
                pendingEvents[i].TypeIdentifierGuid = record.contentHash;
                pendingEvents[i].LastInputManagerId = record.inputManagerId;
                pendingEvents[i].HardwareAxisCount = record.rawAxisCount;
                pendingEvents[i].HardwareButtonCount = record.ButtonCount;
                pendingEvents[i].HardwareHatCount = record.HatCount;
                // The refreshed entry at i is kept, and any other entry with the same id or
                // instance guid is dropped, which leaves at most one entry per device.
                RemoveOthers(record.rewiredId, record.instanceGuid, i);
                return;
            }

            // Device doesn't exist in the list, so add it
            BufferedEvent r = new BufferedEvent();
            r.RewiredId = record.rewiredId;
            r.InstanceGuid = record.instanceGuid;
            r.TypeIdentifierGuid = record.contentHash;
            r.LastInputManagerId = record.inputManagerId;
            r.HardwareAxisCount = record.rawAxisCount;
            r.HardwareButtonCount = record.ButtonCount;
            r.HardwareHatCount = record.HatCount;
            pendingEvents.Add(r);
            // The new entry is the last one in the list, so its index is passed as the one to
            // keep.
            RemoveOthers(record.rewiredId, record.instanceGuid, pendingEvents.Count - 1);
        }

        /// <summary>
        /// Checks if a device has a matching record.
        /// </summary>
        public bool Contains(HardwareJoystickHandler device, MatchMode identifierType) {
            int c = pendingEvents.Count;
            for(int i = 0; i < c; i++) {
                if(pendingEvents[i].Matches(device, identifierType)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first matching entry in list order, or null if none matches. The returned
        /// object is the stored instance, not a copy.
        /// </summary>
        public BufferedEvent Find(HardwareJoystickHandler device, MatchMode identifierType) {
            int c = pendingEvents.Count;
            for(int i = 0; i < c; i++) {
                if(pendingEvents[i].Matches(device, identifierType)) return pendingEvents[i];
            }
            return null;
        }

        /// <summary>
        /// The loop runs from the end, so RemoveAt never shifts an index that has not been visited
        /// yet. skipIndex also stays valid, because every removal made before reaching it is at a
        /// higher index.
        /// </summary>
        private void RemoveOthers(int rewiredId, Guid instanceGuid, int skipIndex) {
            // Remove other records that share the id or the instance guid
            for(int i = pendingEvents.Count - 1; i >= 0; i--) {
                if(i == skipIndex) continue;
                if(pendingEvents[i].RewiredId != rewiredId && pendingEvents[i].InstanceGuid != instanceGuid) continue;
                pendingEvents.RemoveAt(i);
            }
        }

        public override string ToString() {
            string s = "";
            s += "Joystick records: " + pendingEvents.Count + "\n";
            for(int i = 0; i < pendingEvents.Count; i++) {
                s += "Record " + i + ":\n";
                s += pendingEvents[i].ToString() + "\n\n";
            }
            return s;
        }
    }

    private class JoystickDevice {
        public HardwareJoystickHandler Joystick;
        public IDirectInputDevice DeviceInstance;

        /// <summary>
        /// Both parts must be non-null for the entry to count as usable.
        /// </summary>
        public bool hasData { get { return Joystick != null && DeviceInstance != null; } }

        public JoystickDevice(HardwareJoystickHandler joystick, IDirectInputDevice deviceInstance) {
            this.Joystick = joystick;
            this.DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// A null list yields an empty list. Entries missing either part are skipped rather than
        /// added as null.
        /// </summary>
        public static List<IDirectInputDevice> ExtractDeviceInstances(List<JoystickDevice> deviceList) {
            if(deviceList == null) return new List<IDirectInputDevice>();
            List<IDirectInputDevice> devices = new List<IDirectInputDevice>();
            for(int i = 0; i < deviceList.Count; i++) {
                if(deviceList[i].hasData) devices.Add(deviceList[i].DeviceInstance);
            }
            return devices;
        }
    }

    private class JoystickHolder {
        public HardwareJoystickSource Joystick;

        public JoystickHolder(HardwareJoystickSource sdxJoystick) {
            Joystick = sdxJoystick;
        }
    }

    private class DeviceDetector {

        private RawInput.RAWINPUTDEVICELIST nativeDeviceInfo;
        private RawInput.RID_DEVICE_INFO deviceInfo;
        private Rewired.Utils.Classes.Data.NativeBuffer stateBuffer;
        private int lastState;

        /// <summary>
        /// The query struct and the native buffer are built once here and reused on every poll.
        /// </summary>
        public DeviceDetector() {
            // Initialize memory for polling
            nativeDeviceInfo = new RawInput.RAWINPUTDEVICELIST() {
                cbSize = (uint)Marshal.SizeOf(typeof(RawInput.RAWINPUTDEVICELIST)),
                enabled = true,
                offline = true,
                keyboardPresent = false,
                gameControllersPresent = true,
                hDevice = IntPtr.Zero,
            };

            deviceInfo = RawInput.RID_DEVICE_INFO.Create();
            stateBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)deviceInfo.cbSize);
            // Stores the structure's size at the start of the buffer as its header, sized from the
            // same cbSize value.
            stateBuffer.Write(deviceInfo.cbSize, 0);
        }

        /// <summary>
        /// lastState starts at 0, so a first result of 0 reports no change. Callers can set a
        /// different baseline with SetLastState.
        /// </summary>
        public bool HasChanged() {
            int state = ReadState();
            if(state == lastState) return false;
            lastState = state;
            return true;
        }

        public void SetLastState(int state) {
            lastState = state;
        }

        private int ReadState() {
            int state;
            try {
                int result = NativeInputMethods.GetDeviceInfo(ref nativeDeviceInfo, stateBuffer);
                state = result;
            } catch {
                state = 0;
            }
            return state;
        }
    }

    private enum ControllerKind {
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
}

#pragma warning restore 1591
