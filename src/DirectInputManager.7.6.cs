/*
 * Nested helper types for a DirectInput manager. A registry keeps device records, can prune
 * duplicates of one record and can dump its records as text. Each record decides whether a live
 * joystick matches it by id, control counts and a chosen GUID. A small pairing type links a
 * joystick to its device info. A notifier polls a native device-state value and reports when it
 * differs from the last one seen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput {

    private partial class DeviceMapRegistry {

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries not yet visited. It removes every
        /// entry sharing either the id or the instance GUID, except the one at skipIndex, which
        /// stays even if it matches; a skipIndex of -1 removes all matches.
        /// </summary>
        private void RemoveMatching(int rewiredId, Guid instanceGuid, int skipIndex) {
            for (int i = entries.Count - 1; i >= 0; i--) {
                if (i == skipIndex) continue;
                if (entries[i].RewiredId == rewiredId || entries[i].InstanceGuid == instanceGuid) {
                    entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Writes the record count, then each record numbered from 0, separated by a blank line.
        /// </summary>
        public override string ToString() {
            string str = "";
            str = str + "Joystick records: " + entries.Count + "\n";
            for (int i = 0; i < entries.Count; i++) {
                str = str + "Record " + i + ":\n";
                str = str + entries[i].ToString() + "\n\n";
            }
            return str;
        }

        public class DeviceEntry {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// A matching id wins at once, whatever the counts. Otherwise the axis, button and hat
            /// counts must all agree before any GUID is compared. For example, an entry with 6 axes
            /// never matches a device with 4, even with equal GUIDs. A mode outside the two defined
            /// values throws.
            /// </summary>
            public bool MatchesJoystick(DirectInputDevice i, DeviceSyncMode matchMode) {
                if (i.rewiredId == RewiredId) return true;
                if (HardwareAxisCount != i.sourceAxisCount) return false;
                if (HardwareButtonCount != i.ButtonCount) return false;
                if (HardwareHatCount != i.HatCount) return false;
                if (matchMode == DeviceSyncMode.ByInstanceGuid) return InstanceGuid == i.instanceGuid;
                if (matchMode == DeviceSyncMode.ByTypeGuid) {
                    return TypeIdentifierGuid == i.persistentGuidValue;
                }
                throw new ArgumentOutOfRangeException("matchMode");
            }

            public override string ToString() {
                string str = "";
                str = str + "rewiredId = " + RewiredId + "\n";
                str = str + "instanceGuid = " + InstanceGuid + "\n";
                str = str + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                str = str + "lastInputManagerId = " + LastInputManagerId + "\n";
                str = str + "hardwareAxisCount = " + HardwareAxisCount + "\n";
                str = str + "hardwareButtonCount = " + HardwareButtonCount + "\n";
                str = str + "hardwareHatCount = " + HardwareHatCount + "\n";
                return str;
            }
        }

        public enum DeviceSyncMode : int {
            ByInstanceGuid = 0,
            ByTypeGuid = 1
        }
    }

    private class JoystickEntry {
        public DirectInputDevice HeldJoystick;
        public DeviceInfo2 Instance;

        /// <summary>
        /// Both the joystick and its device info must be set for the entry to count.
        /// </summary>
        public bool IsReady { get { return HeldJoystick != null && Instance != null; } }

        public JoystickEntry(DirectInputDevice joystick, DeviceInfo2 deviceInstance) {
            this.HeldJoystick = joystick;
            this.Instance = deviceInstance;
        }

        /// <summary>
        /// A null list yields an empty list, and entries that are not ready are skipped, so the
        /// result can be shorter than the input.
        /// </summary>
        public static List<DeviceInfo2> CollectDeviceInstances(List<JoystickEntry> list) {
            if (list == null) return new List<DeviceInfo2>();
            var felix = new List<DeviceInfo2>();
            for (int i = 0; i < list.Count; i++) {
                if (!list[i].IsReady) continue;
                felix.Add(list[i].Instance);
            }
            return felix;
        }
    }

    private class ChangeNotifier {
        private NativeRawInputInterop.NativeDeviceInfo nativeInfo;
        private NativeRawInputInterop.NativeDeviceFactory nativeDescriptor;
        private NativeBuffer buffer;

        private int lastState;

        public ChangeNotifier() {
            // dwSize is taken from the marshalled size of the struct rather than written by hand.
            nativeInfo = new NativeRawInputInterop.NativeDeviceInfo() { dwSize = (uint)Marshal.SizeOf(typeof(NativeRawInputInterop.NativeDeviceInfo)), bIsWow64 = true, DeviceValid = true, DontInputRead = false, IsActive = true, hDevice = IntPtr.Zero };
            nativeDescriptor = NativeRawInputInterop.NativeDeviceFactory.Create();
            // The buffer is sized from the descriptor, and that same size is written at offset 0.
            buffer = new NativeBuffer((int)nativeDescriptor.dwSize);
            buffer.Write(nativeDescriptor.dwSize, 0);
        }

        /// <summary>
        /// Before any SetLastState call, the stored state is 0, so a first nonzero read reports a
        /// change. A true result stores the new value, so an identical next read returns false.
        /// </summary>
        public bool HasStateChanged() {
            int newData = ReadState();
            if (newData == lastState) return false;
            lastState = newData;
            return true;
        }

        public void SetLastState(int data) {
            lastState = data;
        }

        /// <summary>
        /// Any exception becomes 0, which is compared like a real value, so a failure after a
        /// nonzero state reports a change.
        /// </summary>
        private int ReadState() {
            try {
                int i = MappingLoader.GetDeviceState(ref nativeInfo, buffer);
                return i;
            } catch {
                return 0;
            }
        }
    }

    private enum DeviceCategory : int {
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
        Code28 = 28
    }
}
